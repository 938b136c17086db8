/*
 * Wraps an ADO.NET connection picked by an enum, though only SQLITE builds one, and hands out
 * adapters and commands on it. Open, Close, isClosed and createTable all go through that stored
 * connection. createTable opens it when closed and leaves it open afterwards.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace RalvoZo.Data
{
    public class Database
    {
        public enum Type
        {
            MSQL,

            MSQL_COMPACT,

            SQLITE
        }

        private Type dbType;
        private DbConnection dbConn;

        public Database(Type dbType, string connectString)
        {
            if (!string.IsNullOrEmpty(connectString))
            {
                switch (dbType)
                {
                    case Type.SQLITE:
                        dbConn = new SQLiteConnection(connectString);
                        break;
                }

                // With an empty connection string neither field is set, so dbType keeps its
                // default MSQL and dbConn stays null.
                this.dbType = dbType;
            }
        }

        ~Database()
        {
        }

        public void Open()
        {
            dbConn.Open();
        }

        public void Close()
        {
            dbConn.Close();
        }

        public bool isClosed
        {
            get
            {
                return dbConn.State == ConnectionState.Closed;
            }
        }

        /// <summary>
        /// Returns null for an empty query or any type but SQLITE; the cast holds because only
        /// SQLITE creates a connection.
        /// </summary>
        public DbDataAdapter getAdapter(string sql)
        {
            DbDataAdapter adapter = null;

            if (!string.IsNullOrEmpty(sql))
            {
                switch (dbType)
                {
                    case Type.SQLITE:
                        adapter = new SQLiteDataAdapter(sql, (SQLiteConnection)dbConn);
                        break;
                }
            }

            return adapter;
        }

        public DbCommand getCommand()
        {
            if (dbConn != null)
                return dbConn.CreateCommand();

            return null;
        }

        public bool createTable(string name, string[] fields, bool dropIfExists)
        {
            if (isClosed)
                Open();

            // An empty name or field array returns false without running anything.
            if (!string.IsNullOrEmpty(name) && fields.Length > 0)
            {
                DbCommand comm = getCommand();

                comm.CommandText = string.Empty;

                if (dropIfExists)
                    comm.CommandText += string.Format("DROP TABLE IF EXISTS {0}; ", name);

                // Name and fields go in as raw text, e.g. "t" with {"id INTEGER", "v TEXT"} gives
                // CREATE TABLE IF NOT EXISTS t (id INTEGER, v TEXT); any DROP runs in the same
                // command.
                comm.CommandText += string.Format("CREATE TABLE IF NOT EXISTS {0} ({1});", name, string.Join(", ", fields));
                        
                comm.ExecuteNonQuery();
                comm.Dispose();
                return true;
            }

            return false;
        }
    }
}
