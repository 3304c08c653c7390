/*
 * A lobby game with two team lists, an owner and a started flag, where players get per-game ids
 * from a counter. AddPlayer and RemovePlayer change the teams under a lock on the Teams array,
 * then send the whole game to all players through sendGame and ToFuseString. Removing the last
 * player tells GameManager to drop the game. Players returns a copy, so the send loops work on a
 * list that cannot change under them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Holo.Virtual.Users;

namespace Holo.Source.Virtual.Games
{
    /// <summary>
    /// A game in the lobby: its owner, two teams of players, and whether it has started.
    /// </summary>
    public class BattleballGame
    {
        public int ID;
        public int levelID;
        public int gameType;
        public bool allowSpectators;
        public bool Started;
        public GamePlayer Owner;
        /// <summary>
        /// The index into this array is the team id; with two lists, only 0 and 1 are valid, which
        /// GameManager.AddUserToGame checks.
        /// </summary>
        public List<GamePlayer>[] Teams = { new List<GamePlayer>(), new List<GamePlayer>() };
        /// <summary>
        /// Incremented under the lock, so the first player gets 1; ids are not reused after a
        /// player leaves, so a roomUID names one player for the whole game.
        /// </summary>
        private int lastRoomUID;

        public BattleballGame(int ID, int levelID, int gameType, bool allowSpectators)
        {
            this.ID = ID;
            this.levelID = levelID;
            this.gameType = gameType;
            this.allowSpectators = allowSpectators;
        }

        public List<GamePlayer> Players
        {
            get
            {
                // The copy is built under the lock, in team order: team 0's players first, then
                // team 1's.
                List<GamePlayer> Players = new List<GamePlayer>();
                lock (Teams)
                    foreach (List<GamePlayer> Team in Teams)
                        Players.AddRange(Team);
                return Players;
            }
        }

        /// <summary>
        /// The user joins the team; every player is sent the game (417).
        /// </summary>
        public GamePlayer AddPlayer(virtualUser User, int teamID)
        {
            GamePlayer Player;
            lock (Teams)
            {
                Player = new GamePlayer(this, User, ++lastRoomUID, teamID);
                Teams[teamID].Add(Player);
            }
            User.GamePlayer = Player;
            // Only the first player becomes owner here; later owners are set by RemovePlayer.
            if (Owner == null)
                Owner = Player;
            sendGame();
            return Player;
        }

        /// <summary>
        /// Reason 1 is a kick, -1 leaving. The player is told (419); a game without players ends,
        /// and one whose owner left gets the next player as owner.
        /// </summary>
        public void RemovePlayer(int roomUID, int reason)
        {
            GamePlayer Removed = null;
            lock (Teams)
                foreach (List<GamePlayer> Team in Teams)
                    foreach (GamePlayer Player in Team.ToArray())
                        if (Player.roomUID == roomUID && Team.Remove(Player))
                            Removed = Player;
            // An unknown roomUID changes nothing and sends nothing.
            if (Removed == null)
                return;
            // Clearing GamePlayer lets the user create or join another game, which GameManager
            // refuses while it is set.
            Removed.User.GamePlayer = null;
            FuseBuilder Message = new FuseBuilder(419);
            Message.AppendWired(reason);
            Removed.User.Client.SendMessage(Message);

            // The snapshot is taken after the removal. For example, if the owner leaves team 0
            // empty and team 1 holds B, then Players[0] is B and B becomes owner.
            List<GamePlayer> Players = this.Players;
            if (Players.Count == 0)
            {
                // Nobody is left, so no game update is sent, only the removal from the lobby.
                GameManager.RemoveGame(ID);
                return;
            }
            if (Owner == Removed)
                Owner = Players[0];
            sendGame();
        }

        public void StartGame()
        {
            // A second start does nothing, so message 418 goes out once.
            if (Started)
                return;
            Started = true;
            FuseBuilder Message = new FuseBuilder(418);
            Message.AppendWired(ID);
            SendMessage(Message);
        }

        public void SendMessage(FuseBuilder Message)
        {
            foreach (GamePlayer Player in Players)
                Player.User.Client.SendMessage(Message);
        }

        private void sendGame()
        {
            FuseBuilder Message = new FuseBuilder(417);
            Message.Append(ToFuseString());
            SendMessage(Message);
        }

        /// <summary>
        /// Id, level, type, spectators, owner, then each team: its count and each player's id and name.
        /// </summary>
        public string ToFuseString()
        {
            // Owner is set by the first AddPlayer, before the first sendGame. Numbers are
            // VL64-encoded and strings are ended with char 2.
            StringBuilder Game = new StringBuilder(Encoding.encodeVL64(ID) + Encoding.encodeVL64(levelID) + Encoding.encodeVL64(gameType) + Encoding.encodeVL64(allowSpectators ? 1 : 0) + Owner.User._Username + Convert.ToChar(2));
            Game.Append(Encoding.encodeVL64(Teams.Length));
            lock (Teams)
            {
                foreach (List<GamePlayer> Team in Teams)
                {
                    Game.Append(Encoding.encodeVL64(Team.Count));
                    foreach (GamePlayer Player in Team)
                        Game.Append(Encoding.encodeVL64(Player.roomUID) + Player.User._Username + Convert.ToChar(2));
                }
            }
            return Game.ToString();
        }
    }
}
