namespace RalvoZo.Data {
    public enum PortsEventType {
        Insert,
        Update,
        Delete,
        /// <summary>
        /// Arrival, Removal and Network report a change of Available only, without a separate
        /// Update.
        /// </summary>
        Arrival,
        Removal,
        Network
    }
}
