/*
 * Reads the intervention setting for User from sniperattachments, using a bound @userid parameter,
 * and stores it on the Sniper object. When the value is 1 it sends User a fixed message. User and
 * Sniper must both be assigned before SetupQuickScope is called.
 */
using Holo.Source.Weapons;
using Holo.Virtual.Users;
using Holo.Managers;
using Ion.Storage;
using System.Data;

namespace Holo.Source.Plugins
{
    public class SettingsQuickscope
    {
        public int Quickscopeing = 0;
        public int Miniscule;
        public Snipers Sniper;
        public virtualUser User;

        public void SetupQuickScope()
        {
            using (DatabaseClient ConfigurationClient = Eucalypt.dbManager.GetClient())
            {
                ConfigurationClient.AddParamWithValue("userid", User.userID);
                DataRow ConfigurationRow = ConfigurationClient.getRow("SELECT intervention FROM sniperattachments WHERE id = @userid");
                Sniper.Intervention = (int)ConfigurationRow["intervention"];
                if (Sniper.Intervention == 1)
                {
                    User.sendData("BKAre you dumb? Don't be smart use a intervention >;]");
                }
            }
        }
    }
}
