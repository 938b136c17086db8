namespace RalvoZo.Data {
    public enum WorkerType {
        PortWorker, MODBUS = PortWorker,
        Database, DATABASE = Database
    }
}
