namespace RalvoZo.Data {
    public enum WorkerType {
        /// <summary>
        /// PortWorker is 0, the value of a WorkerType field never assigned.
        /// </summary>
        PortWorker,
        Database
    }
}
