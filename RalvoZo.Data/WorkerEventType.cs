namespace RalvoZo.Data {
    /// <summary>
    /// Worker and task events; the names of one row are aliases of one value.
    /// </summary>
    public enum WorkerEventType {
        unknownEvent, wetNone = unknownEvent,
        Init, Started = Init, WORKER_START = Init,
        Stop, Stopped = Stop,
        Pause,
        Resume,
        Exception,
        StateChange,
        Unregister, WORKER_STOP = Unregister,
        Queued, processing = Queued, wetQueryTimestamp = Queued,
        ReadStart, dataEvent = ReadStart, wetReadData = ReadStart, WORKER_TASK_SAVE_SUCCESS = ReadStart,
        ReadEnd, readErrorEvent = ReadEnd, wetError = ReadEnd,
        ReadError, retryQueue = ReadError, wetQueryRetry = ReadError, wetQueryTimeout = ReadError, WORKER_TASK_READ_ERROR = ReadError,
        Saved, TaskReceived = Saved,
        SaveStart, DataSent = SaveStart,
        SaveEnd, DataNotSent = SaveEnd
    }
}
