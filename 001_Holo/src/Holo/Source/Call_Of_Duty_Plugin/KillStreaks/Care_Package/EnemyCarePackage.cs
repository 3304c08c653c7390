/*
 * Declares an internal class whose only member is an empty public constructor.
 */
using Holo.Virtual.Rooms;
using Holo.Managers;
using Ion.Storage;
using Holo.Virtual.Rooms.Items;

namespace Holo.Source.Call_Of_Duty_Plugin.KillStreaks.Care_Package
{
    class EnemyCarePackage
    {
        public EnemyCarePackage()
        {

        }
    }
}
