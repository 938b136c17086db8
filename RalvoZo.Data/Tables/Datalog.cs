/*
 * Writes rows to the Datalog table through a single command prepared once in the constructor and
 * reused on every call. Insert binds six positional values and returns the row id that the
 * appended SELECT last_insert_rowid() yields.
 */
using System;
using System.Data.Common;

namespace RalvoZo.Data.Tables { 
    public class Datalog {
        private Database _conn = null;
        private DbCommand _insert = null;

        public Datalog (Database db) {
            _conn = db;
            if (_conn != null) {
                _insert = _conn.getCommand();
                if (_insert != null) {
                    // Parameter positions follow this column order, which differs from the Insert
                    // argument order.
                    _insert.CommandText = "INSERT INTO Datalog (Date,DeviceId,Address,Type,Payload,CommPortId) " +
                                          "VALUES (?,?,?,?,?,?); " +
                                          "SELECT last_insert_rowid();";
                    
                    DbParameter[] paramArray = new DbParameter[6];
                    for (int i = 0; i < paramArray.Length; i++){
                        paramArray[i] = _insert.CreateParameter();
                    }
                    _insert.Parameters.AddRange(paramArray);
                    _insert.Prepare();
                }
            }
        }
        
        public uint Insert(DateTime date, uint device, string address, int type, uint portId, string payload) {
            uint lastId = 0;
            // An empty address, or a command that could not be created, skips the write and yields
            // 0.
            if ((_insert != null) && (!String.IsNullOrEmpty(address))){
                if (_conn.isClosed) _conn.Open();
                
                _insert.Parameters[0].Value = date.ToString("yyyy-MM-dd HH:mm:ss");
                _insert.Parameters[1].Value = device;
                _insert.Parameters[2].Value = address;
                _insert.Parameters[3].Value = type;
                _insert.Parameters[4].Value = payload;
                // portId is a middle argument of Insert but binds to the last placeholder,
                // matching CommPortId's place in the column list.
                _insert.Parameters[5].Value = portId;
                
                lastId = Convert.ToUInt32(_insert.ExecuteScalar());
            }
            return lastId;
        }
    }
}
