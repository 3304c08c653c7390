/*
 * A static registry of lobby games keyed by id, plus the lists of levels and high scores read from
 * the database, each rendered as an encoded string. Games are created here with ids from a counter
 * and registered before the creator is added as owner. Joining goes through AddUserToGame, which
 * checks the game's state and the team range before calling BattleballGame.AddPlayer. A game
 * removes itself through RemoveGame when its last player leaves. The dictionary is locked, and
 * readers work on copies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Holo.Virtual.Users;
using Ion.Storage;

namespace Holo.Source.Virtual.Games
{
    /// <summary>
    /// The game lobby: the games waiting or running, the levels and the hall of fame.
    /// </summary>
    public static class GameManager
    {
        private static Dictionary<int, BattleballGame> Games = new Dictionary<int, BattleballGame>();
        private static int lastGameID;

        private static List<BattleballGame> gameList
        {
            // A copy taken under the lock, so GetGames can loop without holding it.
            get { lock (Games) return new List<BattleballGame>(Games.Values); }
        }

        /// <summary>
        /// The waiting games, then the running ones: each a count, then id, name and player count (410).
        /// </summary>
        public static string GetGames()
        {
            StringBuilder Waiting = new StringBuilder(), Running = new StringBuilder();
            int waitingCount = 0, runningCount = 0;
            foreach (BattleballGame Game in gameList)
            {
                // Players.Count builds a fresh player list for each game; the owner's name is
                // ended with char 2.
                string Entry = Encoding.encodeVL64(Game.ID) + Game.Owner.User._Username + Convert.ToChar(2) + Encoding.encodeVL64(Game.Players.Count);
                if (Game.Started) { Running.Append(Entry); runningCount++; }
                else { Waiting.Append(Entry); waitingCount++; }
            }
            // For example, two waiting games and one running game give VL64(2), the two entries,
            // VL64(1) and the one entry; with no games, two zero counts are sent.
            return Encoding.encodeVL64(waitingCount) + Waiting + Encoding.encodeVL64(runningCount) + Running;
        }

        /// <summary>
        /// The count, then each level's id and name (409).
        /// </summary>
        public static string GetLevels()
        {
            StringBuilder Levels = new StringBuilder();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                DataTable Table = dbClient.ReadDataTable("SELECT id,name FROM games_levels ORDER BY id");
                Levels.Append(Encoding.encodeVL64(Table.Rows.Count));
                foreach (DataRow row in Table.Rows)
                    Levels.Append(Encoding.encodeVL64(Convert.ToInt32(row["id"])) + row["name"] + Convert.ToChar(2));
            }
            return Levels.ToString();
        }

        /// <summary>
        /// The level, the count, then the ten best names and scores (391).
        /// </summary>
        public static string GetHighscore(int levelID)
        {
            StringBuilder Scores = new StringBuilder(Encoding.encodeVL64(levelID));
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("levelid", levelID);
                // LIMIT 10 with score descending gives the highest scores first; the count below
                // is the number of rows actually found.
                DataTable Table = dbClient.ReadDataTable("SELECT username,score FROM games_highscores WHERE levelid = @levelid ORDER BY score DESC LIMIT 10");
                Scores.Append(Encoding.encodeVL64(Table.Rows.Count));
                foreach (DataRow row in Table.Rows)
                    Scores.Append(row["username"].ToString() + Convert.ToChar(2) + Encoding.encodeVL64(Convert.ToInt32(row["score"])));
            }
            return Scores.ToString();
        }

        /// <summary>
        /// A new waiting game, with its creator as owner in the first team.
        /// </summary>
        public static void CreateGame(virtualUser User, int levelID, int gameType, bool allowSpectators, int[] itemIDs)
        {
            // A user already in a game creates nothing.
            if (User.GamePlayer != null)
                return;
            BattleballGame Game;
            lock (Games)
            {
                // Ids start at 1 and are not reused after a game is removed.
                Game = new BattleballGame(++lastGameID, levelID, gameType, allowSpectators);
                Games.Add(Game.ID, Game);
            }
            // AddPlayer runs outside the registry lock; the creator joins team 0 and becomes
            // owner.
            Game.AddPlayer(User, 0);
        }

        public static BattleballGame GetGame(int gameID)
        {
            BattleballGame Game;
            lock (Games) return Games.TryGetValue(gameID, out Game) ? Game : null;
        }

        public static void AddUserToGame(virtualUser User, int gameID, int teamID)
        {
            BattleballGame Game = GetGame(gameID);
            // A started game cannot be joined, and the team id must index Teams, which means 0 or
            // 1.
            if (Game == null || Game.Started || User.GamePlayer != null || teamID < 0 || teamID >= Game.Teams.Length)
                return;
            Game.AddPlayer(User, teamID);
        }

        public static void RemoveGame(int gameID)
        {
            // Removing an id that is not present does nothing.
            lock (Games) Games.Remove(gameID);
        }
    }
}
