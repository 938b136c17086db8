namespace RalvoZo.Data {
    public enum PortsEventType {
        Insert, PORT_ADDED = Insert,
        Update, PORT_UPDATED = Update,
        Delete, PORT_DELETED = Delete,
        Arrival, PORT_AVAILABLE = Arrival,
        Removal, PORT_UNAVAILABLE = Removal,
        Network, PORT_STATUS_CHANGE = Network
    }
}
