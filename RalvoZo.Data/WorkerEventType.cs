namespace RalvoZo.Data {
    /// <summary>
    /// Worker and task events; BaseWorker raises each on the event of the same name (Init on
    /// OnStart); None and Unregister reach no worker event.
    /// </summary>
    public enum WorkerEventType {
        None,
        Init,
        Stop,
        Pause,
        Resume,
        Error,
        StateChange,
        Unregister,
        ReadRequest,
        ReadResponse,
        ReadError,
        ReadRetry,
        SaveRequest,
        SaveSuccess,
        SaveError
    }
}
