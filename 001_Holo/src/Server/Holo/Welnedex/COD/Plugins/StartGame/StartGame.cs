using System;
using System.Collections.Generic;
using System.Linq;
using Holo.Virtual.Users;
using Holo.Managers;
using Holo;
using Ion.Storage;
using System.Data;

namespace Server.Holo.Welnedex.COD.Plugins.StartGame
{
    /// <summary>
    /// Loads the map row and time setting for game gID. Both queries are built from gID, so gID
    /// must be set before StartGameMain.
    /// </summary>
    public class StartGame
    {
        internal int ETime = 0; //Ending Time 0 if game isn't going, time if it is ending.
        internal int STime;
        internal int gID;

        public List<int> Lobby = new List<int>(); //Lobby that has other users in same game.

        int Open; //Opening

        virtualUser User;

        public void StartGameMain(ref DatabaseClient MapClient)
        {
            // The Open value joins the lobby only while ETime is 0, that is, while no ending time
            // is set.
            if (ETime == 0)
            {
                Lobby.Add(Open);
                
            }
            // The map returned here is not stored; SetGameTime keeps the stored time in STime.
            GetMap();
            SetGameTime();
            
        }

        public string GetMap()
        {
            using (DatabaseClient MapClient = Eucalypt.dbManager.GetClient())
            {
                DataRow Map = MapClient.getRow("SELECT * FROM maps WHERE id ='" + gID +"'");
                string soloMap = Map["name"].ToString(); //The map's name

                return soloMap;
            }
        }

        public string SetGameTime()
        {
            using (DatabaseClient GameClient = Eucalypt.dbManager.GetClient())
            {
                string sendTime = GameClient.getString("SELECT time FROM gamesettings WHERE id ='" + gID + "'");

                if (STime.ToString().Contains(sendTime))
                    return STime.ToString();
                else
                {
                    STime = Convert.ToInt32(sendTime);
                    return STime.ToString();
                }
            }

           
        }
    }
}
