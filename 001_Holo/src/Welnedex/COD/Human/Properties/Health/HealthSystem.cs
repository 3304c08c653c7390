/*
 * Reads a user's health value from the users table.
 */
using Ion.Storage;
using System.Data;
using Holo.Virtual.Users;
using Holo.Managers;
using Holo;

namespace Welnedex.COD.Human.Properties.Health
{
    public class HealthSystem
    {
        virtualUser U;
        public void TakeAwayHealth(int Amount)
        {
            using (DatabaseClient HealthClient = Eucalypt.dbManager.GetClient())
            {
                DataRow Health = HealthClient.getRow("SELECT * FROM users WHERE id = '" + U.userID + "'");
                int HealthCore = (int)Health["health"];
            }
        }

        /// <summary>
        /// Returns the health column for the given user id. The direct (int) cast unboxes the
        /// value, so it succeeds only when the column comes back as a 32-bit integer.
        /// </summary>
        public int GetHealth(int ID)
        {
            using (DatabaseClient HealthClient = Eucalypt.dbManager.GetClient())
            {
                DataRow Health = HealthClient.getRow("SELECT health FROM users WHERE id = '" + ID + "'");

                return (int)Health["health"];

            }
        }
    }
}
