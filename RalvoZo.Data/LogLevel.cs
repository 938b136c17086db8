namespace RalvoZo.Data {
    public enum LogLevel {
        /// <summary>
        /// Ordered by severity: Critical is 0 and Debug is 4, so a lower value is more severe.
        /// </summary>
        Critical,
        Error,
        Warning,
        Info,
        Debug
    }
}
