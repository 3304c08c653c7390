using System;
using System.IO;
using System.Threading;
using Ion.Storage;
using Holo.Socketservers;

namespace Holo
{
    /// <summary>
    /// The server's start: settings, database and the game socket.
    /// </summary>
    public static class Eucalypt
    {
        public static DatabaseManager dbManager;
        public static EucalyptConfig Config;

        public static void Main(string[] args)
        {
            Boot(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "holo.conf"));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Reads the settings file, opens the database and starts listening; returns once the socket listens.
        /// </summary>
        public static void Boot(string settingsPath)
        {
            Config = new EucalyptConfig(settingsPath);
            dbManager = new DatabaseManager(Config.GetString("db.host"), Config.TryParseInt32("db.port"), Config.GetString("db.username"), Config.GetString("db.password"), Config.GetString("db.name"));
            Out.WriteLine("Database " + Config.GetString("db.name") + " on " + Config.GetString("db.host") + " ready.");
            gameSocketServer.Init(Config.GetString("game.host"), Config.TryParseInt32("game.port"));
            Out.WriteLine("Game socket listening on " + Config.GetString("game.host") + ":" + gameSocketServer.Port + ".");
        }
    }
}
