/*
 * Captures a player's user ID and current health at construction. The user comes from the given
 * CallOfDutyCore, and the health from its Health() helper's database lookup.
 */
using Welnedex.COD.Human.Properties.Health;
using Holo.Virtual.Users;
using Holo.Managers;
using Holo.Source.Call_Of_Duty_Plugin.Main;
using Server.Holo.Welnedex.COD.Main.Game.Objects;
using Server.Holo.Welnedex.COD.Account.Core;
using Holo.Virtual.Rooms;

namespace Welnedex.Call_Of_Duty_Plugin.UserProperties
{
    public class Human
    {
        int ID;
        int Health;
        int XP;
        public CallOfDutyCore Call_Of_Duty_Core;
        public Human(CallOfDutyCore Core)
        {
            this.Call_Of_Duty_Core = Core;
            ID = this.Call_Of_Duty_Core.User().userID;
            Health = Call_Of_Duty_Core.Health().GetHealth(ID);
        }
    }
}
