using System;
using System.Data.Common;
using System.Data;

namespace RalvoZo.Data.Tables { 
    /// <summary>
    /// Reads the meters of a port and the child meters of a device, using prepared statements.
    /// </summary>
    public class HardDevices {
        private Database _conn = null;
        private DbCommand _fetchByPort = null;
        private DbCommand _fetchChildren = null;

        public HardDevices (Database db) {
            _conn = db;
            if (_conn != null) {

                _fetchByPort = _conn.getCommand();
                if (_fetchByPort != null) {

                    // Only the meters that the port polls; child meters hang from a parent.
                    _fetchByPort.CommandText = "SELECT Id, Type, Address FROM HardDevices WHERE CommPortId = ? AND ParentId IS NULL";
                    
                    _fetchByPort.Parameters.Add(_fetchByPort.CreateParameter());
                    _fetchByPort.Prepare();
                }

                _fetchChildren = _conn.getCommand();
                if (_fetchChildren != null) {

                    // Each child comes with its last History row; Energy, Cost and Date are NULL
                    // while it has none.
                    _fetchChildren.CommandText = "SELECT d.Id, d.Name, d.Type, d.Input, d.OffsetCount, d.OffsetEnergy, d.PulseKW, " +
                                                 "h.Energy, h.Cost, h.Date FROM HardDevices d " +
                                                 "LEFT JOIN History h ON h.Id = (SELECT MAX(Id) FROM History WHERE DeviceId = d.Id) " +
                                                 "WHERE d.ParentId = ?";
                    
                    _fetchChildren.Parameters.Add(_fetchChildren.CreateParameter());
                    _fetchChildren.Prepare();
                }
            }
        }

        /// <summary>
        /// Returns null, rather than an empty collection, when the port has no meters.
        /// </summary>
        public DataRowCollection SelectByPortId(uint portId){
            DataRowCollection rows = _Select(_fetchByPort, portId);
            return (rows != null && rows.Count > 0) ? rows : null;
        }

        /// <summary>
        /// Never null: a device without children gives an empty collection.
        /// </summary>
        public DataRowCollection SelectChildren(uint deviceId){
            DataRowCollection rows = _Select(_fetchChildren, deviceId);
            return rows ?? new DataTable().Rows;
        }

        private DataRowCollection _Select(DbCommand command, uint id){
            DataTable loader = new DataTable();
            if (command == null) return null;
            if (_conn.isClosed) _conn.Open();

            command.Parameters[0].Value = id;

            DbDataReader reader = command.ExecuteReader();
            loader.Load(reader);
            reader.Close();
            return loader.Rows;
        }
    }
}
