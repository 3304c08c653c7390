using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Holo.Tests
{
    /// <summary>
    /// A fresh database from holo.sql and the server started on a free loopback port, through the
    /// same start as Main.
    /// </summary>
    public class ServerFixture
    {
        public static string ConnectionString;
        public static int Port;
        private static int lastName;

        public ServerFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "001_Holo", "holo.sql")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string[] settings = File.ReadAllLines(Path.Combine(dir, "001_Holo", "holo.conf"))
                .Select(l => l.StartsWith("db.name=") ? "db.name=holo_test" : l.StartsWith("game.port=") ? "game.port=0" : l)
                .Select(l => l.StartsWith("statuses.wave.duration=") ? "statuses.wave.duration=1" : l).ToArray();
            Func<string, string> get = key => settings.First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder { Server = get("db.host"), Port = uint.Parse(get("db.port")), UserID = get("db.username"), Password = get("db.password"), SslMode = MySqlSslMode.Disabled };
            using (MySqlConnection connection = new MySqlConnection(builder.ConnectionString))
            {
                connection.Open();
                new MySqlCommand("DROP DATABASE IF EXISTS holo_test; CREATE DATABASE holo_test;", connection).ExecuteNonQuery();
            }
            builder.Database = "holo_test";
            ConnectionString = builder.ConnectionString;
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                new MySqlScript(connection, File.ReadAllText(Path.Combine(dir, "001_Holo", "holo.sql"))).Execute();
            }

            string path = Path.Combine(Path.GetTempPath(), "holo_test.conf");
            File.WriteAllLines(path, settings);
            Eucalypt.Boot(path);
            Port = Socketservers.gameSocketServer.Port;
        }

        public static string NewName(string prefix)
        {
            return prefix + Interlocked.Increment(ref lastName);
        }

        /// <summary>
        /// Waits up to 5 s for what the server does on its own threads.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public static void Exec(string sql, params object[] values)
        {
            Scalar(sql, values);
        }
        /// <summary>
        /// Runs the SQL with @0, @1... as the values; the first column of the first row.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@" + i, values[i]);
                return command.ExecuteScalar();
            }
        }
        public static int Int(string sql, params object[] values)
        {
            object value = Scalar(sql, values);
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// A new guest room of the owner, on model a; its id.
        /// </summary>
        public static int NewRoom(string owner, int state = 0, string password = "")
        {
            Exec("INSERT INTO rooms(name,owner,model,state,password) VALUES (@0,@1,'a',@2,@3)", NewName("room"), owner, state, password);
            return Int("SELECT MAX(id) FROM rooms");
        }

        /// <summary>
        /// A new public room of its own, on the lobby's model; its id.
        /// </summary>
        public static int NewPublicRoom()
        {
            Exec("INSERT INTO rooms(name,model,publicroom) VALUES (@0,'newbie_lobby',1)", NewName("lobby"));
            return Int("SELECT MAX(id) FROM rooms");
        }

        /// <summary>
        /// A new item in the user's hand; its id.
        /// </summary>
        public static int Give(int userID, int templateID, string var = "")
        {
            Exec("INSERT INTO furniture(tid,ownerid,var) VALUES (@0,@1,@2)", templateID, userID, var);
            return Int("SELECT MAX(id) FROM furniture");
        }

        /// <summary>
        /// A new user row, and a connection that has had its hello.
        /// </summary>
        public static TestClient Connect(string prefix, int rank = 1, int credits = 100)
        {
            TestClient client = new TestClient();
            client.Name = NewName(prefix);
            Exec("INSERT INTO users(name,ticket_sso,figure,mission,`rank`,credits,lastvisit) VALUES (@0,@1,'hd-180-1','hi',@2,@3,'today')", client.Name, "ticket-" + client.Name, rank, credits);
            client.ID = Int("SELECT id FROM users WHERE name = @0", client.Name);
            client.Receive(0);
            return client;
        }
        /// <summary>
        /// A new user, logged in through SSO.
        /// </summary>
        public static TestClient Login(string prefix, int rank = 1, int credits = 100)
        {
            TestClient client = Connect(prefix, rank, credits);
            client.Send(204, TestClient.Str("ticket-" + client.Name));
            client.Receive(3);
            return client;
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>
    /// Plays the game client: sends frames and reads the replies.
    /// </summary>
    public class TestClient : IDisposable
    {
        public string Name;
        public int ID;
        private TcpClient client = new TcpClient();
        private StringBuilder buffer = new StringBuilder();
        private byte[] chunk = new byte[8192];

        public TestClient()
        {
            client.Connect("127.0.0.1", ServerFixture.Port);
        }

        public static string Wired(params int[] values)
        {
            return string.Concat(values.Select(v => Encoding.encodeVL64(v)));
        }
        public static string Str(string value)
        {
            return Encoding.encodeB64(value.Length) + value;
        }

        public void Send(int header, string body = "")
        {
            string message = Encoding.encodeB64(header) + body;
            byte[] data = System.Text.Encoding.Default.GetBytes("@" + Encoding.encodeB64(message.Length) + message);
            client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// The next frame, or null when none comes in time; throws when the server closes.
        /// </summary>
        public string Next(int timeout = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (true)
            {
                string text = buffer.ToString();
                int split = text.IndexOf((char)1);
                if (split >= 0)
                {
                    buffer.Remove(0, split + 1);
                    return text.Substring(0, split);
                }
                int left = (int)(end - DateTime.Now).TotalMilliseconds;
                if (left <= 0)
                    return null;
                client.Client.ReceiveTimeout = left;
                int read;
                try { read = client.GetStream().Read(chunk, 0, chunk.Length); }
                catch (IOException) { return null; }
                if (read == 0)
                    throw new EndOfStreamException("closed by the server");
                buffer.Append(System.Text.Encoding.Default.GetString(chunk, 0, read));
            }
        }

        /// <summary>
        /// The content of the next message with this header; others are skipped. Fails when none comes.
        /// </summary>
        public string Receive(int header, int timeout = 5000)
        {
            string content = TryReceive(header, timeout);
            Assert.True(content != null, "no message " + header);
            return content;
        }
        public string TryReceive(int header, int timeout = 1500)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < end)
            {
                string frame = Next((int)Math.Max(1, (end - DateTime.Now).TotalMilliseconds));
                if (frame != null && Encoding.decodeB64(frame.Substring(0, 2)) == header)
                    return frame.Substring(2);
            }
            return null;
        }

        /// <summary>
        /// True when the server closes the connection in time.
        /// </summary>
        public bool Closed(int timeout)
        {
            try
            {
                while (Next(timeout) != null) { }
                return false;
            }
            catch (EndOfStreamException) { return true; }
        }

        /// <summary>
        /// Into a room the plain way: room_directory, (TRYFLAT and GOTOFLAT,) heightmap, users,
        /// objects, then the first statuses.
        /// </summary>
        public void Enter(int roomID, bool isPublic = false)
        {
            Send(2, (isPublic ? "A" : "@") + Wired(roomID));
            if (!isPublic)
            {
                Receive(19);
                Send(57);
                Receive(41);
                Send(59);
            }
            Receive(69);
            Send(60);
            Receive(470);
            Send(61);
            Send(62);
            Send(64);
            Receive(34);
        }

        /// <summary>
        /// Waits until the server has handled everything sent before.
        /// </summary>
        public void Sync()
        {
            Send(315, Wired(0));
            Receive(354);
        }

        /// <summary>
        /// Closes with a reset instead of a goodbye.
        /// </summary>
        public void Reset()
        {
            client.Client.LingerState = new LingerOption(true, 0);
            client.Client.Close();
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
