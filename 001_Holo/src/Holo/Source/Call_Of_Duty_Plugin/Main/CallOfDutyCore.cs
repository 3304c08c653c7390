/*
 * Gathers the objects one player uses in the game mode: health, XP, weapons, zombies, the user and
 * room user, and the BlackBird killstreak. Each is a public field paired with a method that
 * returns it, so callers may set the field directly and read it either way. Nothing here creates
 * these objects, so the fields start as null. The methods that read them need the right field set
 * first.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

using MySql.Data;
using MySql.Data.Types;
using MySql.Data.MySqlClient;

using Holo;
using Holo.Managers;
using Holo.Virtual;
using Holo.Virtual.Rooms;
using Holo.Virtual.Users;

using Holo.Source.Weapons;

namespace Holo.Source.Call_Of_Duty_Plugin.Main
{
    public class CallOfDutyCore
    {
        #region External Modes
        public Welnedex.COD.Human.Properties.Health.HealthSystem fHealth;
        public Welnedex.COD.Human.Properties.Health.HealthSystem Health()
        {
            return fHealth;
        }

        public Snipers fSniper;
        public Snipers Sniper()
        {
            return fSniper;
        }

        public Welnedex.COD.Human.Properties.XP.XP fXP;
        public Welnedex.COD.Human.Properties.XP.XP XP()
        {
            return fXP;
        }

        public Zombies fZombie;
        public Zombies Zombie()
        {
            return fZombie;
        }

        public virtualUser fUser;
        public virtualUser User()
        {
            return fUser;
        }

        public virtualRoomUser fRoomuser;
        public virtualRoomUser RoomUser()
        {
            return fRoomuser;
        }
        #endregion

        #region Killsteaks
        public Holo.Source.Call_Of_Duty_Plugin.KillStreaks.BlackBird.BlackBirdMainCore fBlackBird;
        public Holo.Source.Call_Of_Duty_Plugin.KillStreaks.BlackBird.BlackBirdMainCore BlackBird()
        {
            return fBlackBird;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Only the value 1 has a case. It reads RoomUser(), so fRoomuser must be set; any other
        /// value does nothing.
        /// </summary>
        public void CharKeysApply(int Character)
        {
            switch (Character)
            {
                case 1:
                    {
                        char c = '\x0001';
                        Char.IsDigit(c);
                        Character = this.RoomUser().goalY + 1;
                        break;
                    }
            }
        }

        /// <summary>
        /// Appends the BlackBird care package string to Builder, so fBlackBird and Builder must
        /// both be non-null.
        /// </summary>
        public void GetTeamCarePackage(string Colour, string Killstreak, int Kills, List<string> Builder)
        {
            Colour = "Green";
            Builder.Add(this.BlackBird().BlackBirdCarePackage);
        }
        #endregion
    }
}
