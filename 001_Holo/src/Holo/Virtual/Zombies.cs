/*
 * Drives one bot as a zombie. GetZombie names it, loads it, moves it one square along the
 * pathfinder's route and then checks the database for its kill flag. Names come from random
 * numbers kept in ZombiesName, so this object does not reuse a name. Movement updates the room's
 * occupancy grid sqUNIT by freeing the old square and taking the new one. mBot, Room and
 * IPathfinder must be set before GetZombie is called.
 */
#region

using System;
using System.Collections.Generic;

using Holo.Managers;
using Holo.Virtual.Rooms;
using Holo.Virtual.Rooms.Bots;
using Holo.Virtual.Rooms.Pathfinding;
using Holo.Virtual.Users;

using Ion.Storage;

#endregion

namespace Holo.Virtual
{
    public class Zombies
    {
        private virtualBot mBot;
        private int rndNumber;
        private virtualRoom Room;
        private virtualRoomUser roomUser;
        /// <summary>
        /// Numbers already used in zombie names. Random.Next(1, 9999) excludes 9999, so names run
        /// from Zombie 1 to Zombie 9998.
        /// </summary>
        public List<int> ZombiesName = new List<int>();
        public List<int> ZombieMove = new List<int>();
        private bool Kill;
        private int zID;
        private IHIPathfinder IPathfinder;
        private string[] Replies;
        private FuseMessage MRequest;

        public string Reply
        {
            // Each read draws again from a Random seeded with the current millisecond. Reads in
            // the same millisecond give the same reply, and the two reads in GetZombie can differ.
            get { return Replies[new Random(DateTime.Now.Millisecond).Next(0, Replies.Length)]; }
        }

        public void GetZombie()
        {
            // The bot's name and mission are set before ZombieLoad and the path step run, and
            // these read the bot's fields.
            SetZombieFunctions();
            mBot.ZombieLoad();
            ZombieCords();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                // Kill
                Kill = dbClient.findsResult("SELECT `kill` FROM bots WHERE id ='" + zID + "' AND `kill` = '1'");

                if (Kill && this.Reply == "ARGHHHHHH")
                {
                    // Clears every bot in the room, not only this zombie.
                    Room._Bots.Clear();
                }
                else
                {
                    Kill = Convert.ToBoolean(0) + this.Reply == "GRRRRRRRRRRRR";
                }
            }
        }

        public void SetZombieFunctions()
        {
            // When the first number is already taken, numbers are drawn until a free one comes up.
            Random Random = new Random();
            mBot.Figure = "";
            mBot.Mission = "Zombie";
            int rNumber = Random.Next(1, 9999);
            if (!ZombiesName.Contains(rNumber))
            {
                mBot.Name = "Zombie " + rNumber;
                ZombiesName.Add(rNumber);
            }
            else
            {
                int nrNumber = Random.Next(1, 9999);
                while (ZombiesName.Contains(nrNumber))
                    nrNumber = Random.Next(1, 9999);
                mBot.Name = "Zombie " + nrNumber;
                ZombiesName.Add(nrNumber);
            }
            mBot.noShoutingMessage = "";
            mBot.Refresh();
            mBot.ZombieFunctions();
        }

        private void ZombieCords()
        {
            int[] maxXiMaxY = new[]
                                  {
                                      Room.sqUNIT.GetLength(0),
                                      Room.sqUNIT.GetLength(1)
                                  };

            int maxX = maxXiMaxY[0];
            int maxY = maxXiMaxY[1];
            int nextX = maxXiMaxY[0];
            int nextY = maxXiMaxY[1];
            // Positions are cast to byte for the pathfinder. The returned array holds the next
            // square as x, then y.
            int[] nextCoord = IPathfinder.Path((byte) mBot.X,
                                               (byte) mBot.Y, (byte) mBot.goalX, (byte) mBot.goalY, Room.sqUNIT);
            int xCoord = nextCoord[0];
            int yCoord = nextCoord[1];
            string now = Room.sqSTATE[xCoord, yCoord];
            Room.sqUNIT[mBot.X, mBot.Y] = false;
            Room.sqUNIT[xCoord, yCoord] = true;
            // Z1 and Z2 receive the rotation toward the next square, then the bot steps onto it.
            mBot.Z1 = Rotation.Calculate(mBot.X, mBot.Y, xCoord, yCoord);
            mBot.Z2 = mBot.Z1;
            mBot.X = xCoord;
            mBot.Y = yCoord;

            if (mBot.freeRoam)
            {
                Room._Bots.Contains(mBot.freeRoam);
                bool isFrozen = mBot.Mission.Equals("Zombie [Frozen]");
            }
            else
            {
                // Stores the sum of the coordinates, so a step to (3,4) adds 7, the same entry as
                // a step to (5,2).
                this.ZombieMove.Add(xCoord + yCoord);
            }
        }
    }
}
