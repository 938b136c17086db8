/*
 * Writes rows to the CommandsDatalog table through one command that is built and prepared once in
 * the constructor, then reused for every insert. Insert fills five positional parameters and
 * returns the new row id produced by the trailing SELECT.
 */
using System;
using System.Data.Common;

namespace RalvoZo.Data.Tables { 
    public class CommandsDatalog {
        private Database _conn = null;
        private DbCommand _insert = null;

        public CommandsDatalog (Database db) {
            _conn = db;
            if (_conn != null) {
                _insert = _conn.getCommand();
                if (_insert != null) {
                    // Two statements run in one command: the INSERT, then SQLite's
                    // last_insert_rowid(), whose value ExecuteScalar returns; the ? placeholders
                    // are filled by position.
                    _insert.CommandText = "INSERT INTO CommandsDatalog (Date,DeviceType,CommPortId,Address,Payload) " +
                                          "VALUES (?,?,?,?,?); " +
                                          "SELECT last_insert_rowid();";
                    
                    DbParameter[] paramArray = new DbParameter[5];
                    for (int i = 0; i < paramArray.Length; i++){
                        paramArray[i] = _insert.CreateParameter();
                    }
                    _insert.Parameters.AddRange(paramArray);
                    _insert.Prepare();
                }
            }
        }

        public uint Insert(DateTime date, int type, uint portId, string address, string payload) {
            uint lastId = 0;
            // With no command or an empty address, nothing is written and 0 is returned, so 0
            // means no row.
            if ((_insert != null) && (!String.IsNullOrEmpty(address))){
                if (_conn.isClosed) _conn.Open();
                
                // The date is stored as text: year-month-day, then 24-hour time to whole seconds.
                _insert.Parameters[0].Value = date.ToString("yyyy-MM-dd HH:mm:ss");
                _insert.Parameters[1].Value = type;
                _insert.Parameters[2].Value = portId;
                _insert.Parameters[3].Value = address;
                _insert.Parameters[4].Value = payload;
                
                lastId = Convert.ToUInt32(_insert.ExecuteScalar());
            }
            return lastId;
        }
    }
}
