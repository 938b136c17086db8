/*
 * Writes one computed reading per call into the History table: device identity, pulse counters,
 * energy and cost. The insert command is created and prepared once in the constructor. Each Insert
 * reuses it with thirteen positional parameters, then returns the row id from last_insert_rowid(),
 * or 0 when the row was skipped.
 */
using System;
using System.Data.Common;

namespace RalvoZo.Data.Tables { 
    public class History {
        private Database _conn = null;
        private DbCommand _insert = null;

        public History (Database db) {
            _conn = db;
            if (_conn != null) {
                _insert = _conn.getCommand();
                if (_insert != null) {
                    // Placeholders bind in this column order, so the indexes assigned in Insert
                    // must stay aligned with it.
                    _insert.CommandText = "INSERT INTO History " +
                                          "(Date,DeviceId,DeviceName,Address,Type,LogicType,Input,PulseCount," +
                                          "OffsetCount,PulseKW,OffsetEnergy,Energy,Cost) " +
                                          "VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?); " +
                                          "SELECT last_insert_rowid();";
                    
                    DbParameter[] paramArray = new DbParameter[13];
                    for (int i = 0; i < paramArray.Length; i++){
                        paramArray[i] = _insert.CreateParameter();
                    }
                    _insert.Parameters.AddRange(paramArray);
                    _insert.Prepare();
                }
            }
        }
        
        public uint Insert(DateTime date, uint device, string name, string address, uint type, uint logicType, uint input, 
                           uint pulseCount, uint offsetCount, uint pulseKW, double offsetEnergy, double energy, double cost) {
            
            uint lastId = 0;
            // A row needs a nonzero device id and a non-empty address; otherwise nothing is
            // written and 0 is returned.
            if ((_insert != null) && (device > 0) && (!String.IsNullOrEmpty(address))){
                if (_conn.isClosed) _conn.Open();
                
                _insert.Parameters[0].Value = date.ToString("yyyy-MM-dd HH:mm:ss");
                _insert.Parameters[1].Value = device;
                _insert.Parameters[2].Value = name;
                _insert.Parameters[3].Value = address;
                _insert.Parameters[4].Value = type;
                _insert.Parameters[5].Value = logicType;
                _insert.Parameters[6].Value = input;
                _insert.Parameters[7].Value = pulseCount;
                _insert.Parameters[8].Value = offsetCount;
                _insert.Parameters[9].Value = pulseKW;
                // The last three values are doubles, while the earlier counts are unsigned
                // integers.
                _insert.Parameters[10].Value = offsetEnergy;
                _insert.Parameters[11].Value = energy;
                _insert.Parameters[12].Value = cost;

                // Convert.ToUInt32 turns the scalar returned by last_insert_rowid() into the
                // returned id.
                lastId = Convert.ToUInt32(_insert.ExecuteScalar());
            }
            return lastId;
        }
    }
}
