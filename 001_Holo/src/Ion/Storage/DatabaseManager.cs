using System;
using MySql.Data.MySqlClient;

namespace Ion.Storage
{
    /// <summary>
    /// Hands out database clients; the connector pools the connections.
    /// </summary>
    public class DatabaseManager
    {
        private string mConnectionString;

        public DatabaseManager(string host, int port, string username, string password, string database)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = host;
            builder.Port = (uint)port;
            builder.UserID = username;
            builder.Password = password;
            builder.Database = database;
            builder.SslMode = MySqlSslMode.Disabled;
            builder.CharacterSet = "utf8mb4";
            mConnectionString = builder.ConnectionString;
            // fail at start when the database can't be reached
            using (DatabaseClient dbClient = GetClient()) { }
        }

        public DatabaseClient GetClient()
        {
            return new DatabaseClient(mConnectionString);
        }
    }
}
