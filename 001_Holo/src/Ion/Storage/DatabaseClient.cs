/*
 * Wraps one MySQL connection and a single command that every query method reuses by setting its
 * CommandText. The constructor opens the connection, so each instance is live until Dispose.
 * Parameters added to the shared command stay bound for all later queries on the same client. The
 * lower-case methods at the end only forward to the main readers.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace Ion.Storage
{
    /// <summary>
    /// One open connection. Parameters added with AddParamWithValue stay for every later query of
    /// this client; adding a name again replaces its value. NULL or no row reads as 0 or "".
    /// </summary>
    public class DatabaseClient : IDisposable
    {
        private MySqlConnection mConnection;
        /// <summary>
        /// The only command, so its Parameters collection builds up across every query made through
        /// this client.
        /// </summary>
        private MySqlCommand mCommand;

        public DatabaseClient(string connectionString)
        {
            mConnection = new MySqlConnection(connectionString);
            mConnection.Open();
            mCommand = mConnection.CreateCommand();
        }

        public void Dispose()
        {
            mCommand.Dispose();
            mConnection.Dispose();
        }

        public void AddParamWithValue(string name, object value)
        {
            // Any number of leading @ signs is trimmed and one is added back, so "userid" and
            // "@userid" name the same parameter.
            name = "@" + name.TrimStart('@');
            // The value is replaced rather than added a second time, which avoids a duplicate
            // parameter name on the shared command.
            if (mCommand.Parameters.Contains(name))
                mCommand.Parameters[name].Value = value;
            else
                mCommand.Parameters.AddWithValue(name, value);
        }

        public int ExecuteQuery(string query)
        {
            mCommand.CommandText = query;
            // Returns the number of rows affected.
            return mCommand.ExecuteNonQuery();
        }

        public bool Exists(string query)
        {
            mCommand.CommandText = query;
            using (MySqlDataReader reader = mCommand.ExecuteReader())
                return reader.HasRows;
        }

        public DataTable ReadDataTable(string query)
        {
            DataTable table = new DataTable();
            mCommand.CommandText = query;
            // The adapter runs the shared command, using whatever parameters are bound at that
            // moment.
            new MySqlDataAdapter(mCommand).Fill(table);
            return table;
        }

        /// <summary>
        /// null when no row matches.
        /// </summary>
        public DataRow ReadDataRow(string query)
        {
            DataTable table = ReadDataTable(query);
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        public DataColumn ReadDataColumn(string query)
        {
            // Returns the first column's schema object; its values are reached through the table
            // it belongs to.
            return ReadDataTable(query).Columns[0];
        }

        public string ReadString(string query)
        {
            mCommand.CommandText = query;
            object value = mCommand.ExecuteScalar();
            // ExecuteScalar gives null when there is no row and DBNull for a NULL value, and both
            // become "".
            return value == null || value is DBNull ? "" : value.ToString();
        }

        public int ReadInt32(string query)
        {
            mCommand.CommandText = query;
            object value = mCommand.ExecuteScalar();
            // No row or a NULL value gives 0.
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
        }

        // the names older code calls
        public int getInt(string query) { return ReadInt32(query); }
        public string getString(string query) { return ReadString(query); }
        public DataRow getRow(string query) { return ReadDataRow(query); }
        public DataTable getTable(string query) { return ReadDataTable(query); }
        public DataColumn getColumn(string query) { return ReadDataColumn(query); }
        public void runQuery(string query) { ExecuteQuery(query); }
        /// <summary>
        /// Returns a new DataSet that holds just the one table read.
        /// </summary>
        public DataSet getDataSet(string query)
        {
            DataSet set = new DataSet();
            set.Tables.Add(ReadDataTable(query));
            return set;
        }
    }
}
