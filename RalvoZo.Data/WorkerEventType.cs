namespace RalvoZo.Data {
    /// <summary>
    /// Worker and task events; each is dispatched by BaseWorker to the event of the same name.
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
