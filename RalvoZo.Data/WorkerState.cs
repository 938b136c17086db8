namespace RalvoZo.Data {
    /// <summary>
    /// State of a worker. Each row is one value under the names that the workers use; the rows
    /// are laid out so that Mono's ToString, which the status window shows, gives the first name.
    /// </summary>
    public enum WorkerState {
        Created = 0,
        Started = 1,
        wsWorking = 2, Running = 2, processing = 2,
        Standby = 3, dialing = 3, wsIdling = 3,
        Paused = 4, paused = 4, wsPaused = 4,
        ConnectionError = 5, Error = 5, wsError = 5, error = 5,
        Stopped = 6, Stoped = 6
    }
}
