/*
 * Builds helper state for one pet. The constructor looks up the pet's owner in the pets table and
 * fetches that owner through userManager.getUser. It then records the owner's user ID, the owner's
 * room-user ID and the pet ID in Figures, in that order.
 */
using Holo.Managers;
using Holo.Virtual.Users;
using Holo.Virtual.Rooms;
using Holo.Virtual.Rooms.Pets;
using Ion.Storage;
using System.Data;

namespace Holo.Source.Plugins
{
    class HoundsFunctions
    {
        private virtualRoom Room;
        private virtualPet Pet;
        private int OwnerID;
        private int[] Figures;
        private virtualUser User;

        internal HoundsFunctions(int petID)
        {
            Pet = new virtualPet();
            Pet.ID = petID;
            Figures = new int[3];
            DataRow Owner;

            using (DatabaseClient client = Eucalypt.dbManager.GetClient())
            {
                Owner = client.getRow("SELECT ownerid FROM pets WHERE id = '" + petID + "'");
                User = userManager.getUser(System.Convert.ToInt32(Owner["ownerid"]));
                Figures[0] = User.userID;
                // Reading roomUser here requires the owner's user object to have a room user.
                Figures[1] = User.roomUser.userID;
                Figures[2] = Pet.ID;
            }

            OwnerID = System.Convert.ToInt32(Owner["ownerid"]);
        }
    }
}
