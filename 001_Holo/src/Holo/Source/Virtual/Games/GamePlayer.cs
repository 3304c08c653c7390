using System;
using Holo.Virtual.Users;

namespace Holo.Source.Virtual.Games
{
    /// <summary>
    /// A user in a game, with the id the game gives the user.
    /// </summary>
    public class GamePlayer
    {
        public BattleballGame Game;
        public virtualUser User;
        public int roomUID;
        public int teamID;

        public GamePlayer(BattleballGame Game, virtualUser User, int roomUID, int teamID)
        {
            this.Game = Game;
            this.User = User;
            this.roomUID = roomUID;
            this.teamID = teamID;
        }
    }
}
