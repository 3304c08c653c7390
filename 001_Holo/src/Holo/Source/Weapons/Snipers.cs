/*
 * Loads a user's sniper attachment values and hands out the Intervention. GiveIntervention calls
 * statusManager.carryItem("300") and appends the ammo, reload and low-ammo values to Supply, plus
 * a 1 when QuickScope is set. It then calls AddAttachments to reload FMJ, Silencer and
 * Extended_Mags from the database. User and statusManager must be set first.
 */
using System;
using Holo.Virtual.Users;
using Holo.Managers;
using System.Data;
using System.Collections.Generic;
using Ion.Storage;

namespace Holo.Source.Weapons
{
    public class Snipers
    {
        public string[] SniperProperties;

        public virtualRoomUserStatusManager statusManager;
         private enum Sniper
        {
            Intervention,
            Barrett_50_Cal,
            WA2000,
            M21_EBR,
        }

         private enum SniperAttachments
         {
             FMJ,
             Extended_Mags,
             Silencer,
         }

        public int Extended_Mags = 1;
        public int Silencer = 2;
        public List<int> SniperRifles = new List<int>();
        public List<int> Supply = new List<int>();

        public virtualUser User;
        /// <summary>
        /// Returns the first of the fmj, silencer and mags values that is not 1, checked in that
        /// order, or 0 when all three are 1. For example, fmj 1, silencer 1 and mags 3 returns 3.
        /// The value itself is returned, not which attachment it came from.
        /// </summary>
        public int AddAttachments()
        {
            using (DatabaseClient SniperClient = Eucalypt.dbManager.GetClient())
            {
                DataRow SniperRow = SniperClient.getRow("SELECT * FROM sniperattachments WHERE id = '" + User.userID + "'");
                List<int> SniperAttachments = new List<int>();
                FMJ = (int)SniperRow["fmj"];
                Silencer = (int)SniperRow["silencer"];
                Extended_Mags = (int)SniperRow["mags"];
                if (FMJ != 1)
                {
                    SniperAttachments.Add(FMJ);
                }
                else
                    if (Silencer != 1)
                    {
                        SniperAttachments.Add(Silencer);
                    }
                    else
                        if (Extended_Mags != 1)
                        {
                            SniperAttachments.Add(Extended_Mags);
                        }
                        else
                        {
                            SniperAttachments.Add(0);
                        }
                return SniperAttachments[0];
            }
        }
        public int Intervention = 0;
        public int FMJ;

        int Reloading;
        int Ammo;
        int LowAmmo;
        bool QuickScope = false;

        public void GiveIntervention()
        {
            statusManager.carryItem("300");
            // Supply is only appended to, so each call adds three or four more entries.
            Supply.Add(Ammo);
            Supply.Add(Reloading);
            Supply.Add(LowAmmo);
            if (QuickScope == true)
            {
                Supply.Add(Convert.ToInt32(QuickScope));
            }
            AddAttachments();
        }
    }
}
