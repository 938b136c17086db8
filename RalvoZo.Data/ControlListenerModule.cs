namespace RalvoZo.Data {
    /// <summary>
    /// First segment of a control address; ControlListener.ParseRequest maps a name's index to
    /// its value, so the members stay plain and in order.
    /// </summary>
    public enum ControlListenerModule {
        DISABLED,
        SERVICE,
        SETTINGS,
        SYSTEM,
        PORTS,
        WORKER,
        LOGGER,
        DEVICE
    }
}
