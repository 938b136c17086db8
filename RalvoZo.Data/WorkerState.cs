namespace RalvoZo.Data {
    /// <summary>
    /// State of a worker; the status window shows its name.
    /// </summary>
    public enum WorkerState {
        Created,
        Started,
        Running,
        Standby,
        Paused,
        Error,
        Stopped
    }
}
