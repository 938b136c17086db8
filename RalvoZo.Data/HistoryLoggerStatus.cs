namespace RalvoZo.Data {
    public enum HistoryLoggerStatus {
        /// <summary>
        /// started is 0, so a status field never assigned reads as started.
        /// </summary>
        started,
        stopped,
        paused
    }
}
