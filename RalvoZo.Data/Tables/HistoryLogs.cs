/*
 * Manages the HistoryLogs table through four commands prepared once in the constructor and reused.
 * They insert a row, fetch a port's rows in a given status, set one row's status, and move all of
 * a port's rows from one status to another. Each method opens the connection first if it is
 * closed. Status values travel as the uint value of HistoryLoggerStatus, so the enum's numbers are
 * what the table stores and matches on.
 */
using System;
using System.Data.Common;
using System.Data;

namespace RalvoZo.Data.Tables { 
    public class HistoryLogs {
        private Database _conn = null;
        private DbCommand _insert = null;
        /// <summary>
        /// Each command below is created separately, so one that fails to be created only disables
        /// its own method.
        /// </summary>
        private DbCommand _fetchByStatus = null;
        private DbCommand _updateStatus = null;
        private DbCommand _updateStatusByPort = null;

        public HistoryLogs (Database db) {
            _conn = db;
            if (_conn != null) {

                _insert = _conn.getCommand();
                if (_insert != null) {

                    _insert.CommandText = "INSERT INTO HistoryLogs " +
                                          "(Date,DeviceId,CommPortId,Address,Type,Input,Interval,Status) " +
                                          "VALUES (?,?,?,?,?,?,?,?); " +
                                          "SELECT last_insert_rowid();";
                    
                    DbParameter[] paramArray = new DbParameter[8];
                    for (int i = 0; i < paramArray.Length; i++){
                        paramArray[i] = _insert.CreateParameter();
                    }
                    _insert.Parameters.AddRange(paramArray);
                    _insert.Prepare();
                }

                _fetchByStatus = _conn.getCommand();
                if (_fetchByStatus != null) {

                    // Both conditions must match; the first ? is the port id and the second the
                    // status number.
                    _fetchByStatus.CommandText = "SELECT * FROM HistoryLogs WHERE CommPortId = ? AND Status = ?";
                    
                    _fetchByStatus.Parameters.Add(_fetchByStatus.CreateParameter());
                    _fetchByStatus.Parameters.Add(_fetchByStatus.CreateParameter());
                    _fetchByStatus.Prepare();
                }

                _updateStatus = _conn.getCommand();
                if (_updateStatus != null) {

                    // The first ? is the new status and the second the row Id.
                    _updateStatus.CommandText = "UPDATE HistoryLogs SET Status = ? WHERE Id = ?";
                    
                    _updateStatus.Parameters.Add(_updateStatus.CreateParameter());
                    _updateStatus.Parameters.Add(_updateStatus.CreateParameter());
                    _updateStatus.Prepare();
                }

                _updateStatusByPort = _conn.getCommand();
                if (_updateStatusByPort != null) {

                    // Positions are new status, port id, then the status rows must currently have.
                    _updateStatusByPort.CommandText = "UPDATE HistoryLogs SET Status = ? WHERE CommPortId = ? AND Status = ?";
                    
                    _updateStatusByPort.Parameters.Add(_updateStatusByPort.CreateParameter());
                    _updateStatusByPort.Parameters.Add(_updateStatusByPort.CreateParameter());
                    _updateStatusByPort.Parameters.Add(_updateStatusByPort.CreateParameter());
                    _updateStatusByPort.Prepare();
                }
            }
        }
        
        public uint Insert(DateTime date, uint device, uint port, string address, uint type, uint input, 
                           uint interval, uint status) {
            
            uint lastId = 0;
            // A zero device id or empty address skips the insert and returns 0.
            if ((_insert != null) && (device > 0) && (!String.IsNullOrEmpty(address))){
                if (_conn.isClosed) _conn.Open();
                
                _insert.Parameters[0].Value = date.ToString("yyyy-MM-dd HH:mm:ss");
                _insert.Parameters[1].Value = device;
                _insert.Parameters[2].Value = port;
                _insert.Parameters[3].Value = address;
                _insert.Parameters[4].Value = type;
                _insert.Parameters[5].Value = input;
                _insert.Parameters[6].Value = interval;
                _insert.Parameters[7].Value = status;

                lastId = Convert.ToUInt32(_insert.ExecuteScalar());
            }
            return lastId;
        }

        /// <summary>
        /// Returns the matching rows, or null when the command is missing, portId is 0, or nothing
        /// matched, so callers must test for null rather than for an empty collection.
        /// </summary>
        public DataRowCollection SelectByStatus(uint portId, HistoryLoggerStatus status){
            DbDataReader reader = null;
            DataRowCollection rows = null;
            DataTable loader = new DataTable();
            
            if ((_fetchByStatus != null) && (portId > 0)){
                if (_conn.isClosed) _conn.Open();
                
                _fetchByStatus.Parameters[0].Value = portId;
                _fetchByStatus.Parameters[1].Value = (uint)status;
                
                reader = _fetchByStatus.ExecuteReader();
                // DataTable.Load reads the whole result into memory, which is why the reader can
                // be closed before the rows are returned.
                loader.Load(reader);
                reader.Close();

                // Rows come from a DataTable local to this call, so each call returns a fresh set.
                if (loader.Rows.Count > 0) rows = loader.Rows;
            }
            return rows;
        }

        public void UpdateStatus(uint id, HistoryLoggerStatus status){
            if (_updateStatus != null){
                if (_conn.isClosed) _conn.Open();
                
                // Values bind by index to the ? order in the SQL, with 0 as the new Status and 1
                // as the Id, so the assignment order in code does not matter.
                _updateStatus.Parameters[1].Value = id;
                _updateStatus.Parameters[0].Value = (uint)status;
                
                _updateStatus.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Unlike SelectByStatus, this method accepts portId 0.
        /// </summary>
        public void UpdateStatusByPortId(uint portId, HistoryLoggerStatus newStatus, HistoryLoggerStatus oldStatus) {
            if (_updateStatusByPort != null) {
                if (_conn.isClosed) _conn.Open();

                // Only rows currently at oldStatus change, so a single statement moves every
                // matching row of the port, for example from one state to another.
                _updateStatusByPort.Parameters[1].Value = portId;
                _updateStatusByPort.Parameters[2].Value = (uint)oldStatus;
                _updateStatusByPort.Parameters[0].Value = (uint)newStatus;

                _updateStatusByPort.ExecuteNonQuery();
            }
        }
    }
}
