/*
 * Holds one internal string field, BlackBirdCarePackage, and an empty constructor.
 */
using Holo.Virtual.Rooms;
using Ion.Storage;
using Holo.Virtual.Rooms.Items;
using Holo.Managers;

namespace Holo.Source.Call_Of_Duty_Plugin.KillStreaks.BlackBird
{
    public class BlackBirdMainCore
    {
        internal string BlackBirdCarePackage;
        public BlackBirdMainCore()
        {

        }
    }
}
