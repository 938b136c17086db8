namespace RalvoZo.Data {
    /// <summary>
    /// Second segment of a control address, mapped by index like ControlListenerModule.
    /// </summary>
    public enum ControlListenerAction {
        UNKNOWN,
        NONE,
        SERVICE_START,
        SERVICE_STOP,
        SERVICE_RESTART,
        SERVICE_STATUS,
        SET_SETTINGS,
        PORT_ADD,
        PORT_UPDATE,
        PORT_DELETE,
        WORKER_PAUSE,
        WORKER_RESUME,
        DEVICE_READ,
        DEVICE_RESET,
        DEVICE_COMMAND,
        LOGGER_START,
        LOGGER_STOP
    }
}
