/*
 * Finds the next step from a start tile toward a target tile on a room grid using an A* search.
 * ApplyCollisionMap installs the walkability and height grids. Path builds fresh
 * IHIPathfinderValues on every call and expands nodes from a 1-based binary min-heap ordered by F
 * = G + H. It returns only the first tile after the start, as {x, y}, or an empty array. Add opens
 * or improves neighbours, and Move pops and closes the cheapest open node.
 */
using System;
using Holo.Virtual.Rooms;

namespace Holo.Virtual.Rooms.Pathfinding
{
    public class IHIPathfinder
    {
        byte[,] CollisionMap;
        float[,] Height;

        public IHIPathfinder() { }
        /// <summary>
        /// The swap takes the lock on the current map, so it waits for any Path call already
        /// holding that lock. On the first call there is no map to lock yet.
        /// </summary>
        public void ApplyCollisionMap(byte[,] Map, float[,] Height)
        {
            if (CollisionMap != null)
            {
                lock (this.CollisionMap)
                {
                    this.CollisionMap = Map;
                    this.Height = Height;
                }
            }
            else
            {
                this.CollisionMap = Map;
                this.Height = Height;
            }
        }
        public int[] Path(byte StartX, byte StartY, byte EndX, byte EndY, bool[,] UnitMap)
        {
            lock (this.CollisionMap)
            {
                IHIPathfinderValues Values = new IHIPathfinderValues(CollisionMap, Height, UnitMap);

                if (EndX >= CollisionMap.GetLength(0) || EndY >= CollisionMap.GetLength(1) || CollisionMap[EndX, EndY] == 0 || (StartX == EndX && StartY == EndY))
                    return new int[0];
                if (StartX > CollisionMap.GetUpperBound(0) || StartY > CollisionMap.GetUpperBound(1))
                    return new int[0];


                Values.LastID++;
                Values.Count++;
                Values.BinaryHeap[Values.Count] = Values.LastID;
                Values.X[Values.LastID] = StartX;
                Values.Y[Values.LastID] = StartY;
                // H is the unscaled Manhattan distance, while steps cost 10 or 14. Going from
                // (0,0) to (3,4), the start node gets H 7.
                Values.H[Values.LastID] = (ushort)GetH(StartX, StartY, EndX, EndY);
                Values.Parent[Values.LastID] = 0;
                Values.G[Values.LastID] = 0;
                Values.F[Values.LastID] = (ushort)(Values.G[Values.LastID] + Values.H[Values.LastID]);

                while (Values.Count != 0)
                {
                    // Location is read before Move replaces the heap root, so the Add calls below
                    // expand the node that was just popped.
                    Values.Location = Values.BinaryHeap[1];
                    if (Values.X[Values.Location] == EndX && Values.Y[Values.Location] == EndY)
                        break;

                    Move(Values);
                    Add(-1, 0, EndX, EndY, Values);
                    Add(0, -1, EndX, EndY, Values);
                    Add(1, 0, EndX, EndY, Values);
                    Add(0, 1, EndX, EndY, Values);
                    Add(-1, -1, EndX, EndY, Values);
                    Add(-1, 1, EndX, EndY, Values);
                    Add(1, -1, EndX, EndY, Values);
                    Add(1, 1, EndX, EndY, Values);
                }

                // An empty heap means every reachable tile was closed without reaching the target.
                // Reaching the target exits the loop with it still in the heap.
                if (Values.Count == 0)
                {
                    return new int[0];
                }
                else
                {
                    // Climbs back from the target to the node whose parent is the start. For the
                    // route start, A, B, target this returns A, and a target right next to the
                    // start is returned itself.
                    while (Values.X[Values.Parent[Values.Location]] != StartX || Values.Y[Values.Parent[Values.Location]] != StartY)
                        Values.Location = Values.Parent[Values.Location];
                    return new int[2] { Values.X[Values.Location], Values.Y[Values.Location] };
                }
            }
        }

        private int GetH(int X, int Y, int EndX, int EndY)
        {
            return Math.Abs(X - EndX) + Math.Abs(Y - EndY);
        }
        private void Add(sbyte iX, sbyte iY, byte EndX, byte EndY, IHIPathfinderValues Values)
        {
            // A step left from column 0 wraps the byte to 255, which the bounds check below
            // rejects on any grid narrower than 256.
            byte X = (byte)(Values.X[Values.Location] + iX);
            byte Y = (byte)(Values.Y[Values.Location] + iY);
            ushort Parent = Values.Location;

            if (X > CollisionMap.GetUpperBound(0) || Y > CollisionMap.GetUpperBound(1))
                return;
            // Tiles value 2 marks a closed node, set by Move. Value 1 marks an open node, set at
            // the end of this method.
            if (Values.Tiles[X, Y] == 2)
                return;

            // A tile with collision 0 is never entered. A tile with collision 2 is entered only
            // when it is the target.
            if (CollisionMap[X, Y] == 0 ||
                (CollisionMap[X, Y] == 2 && (X != EndX || Y != EndY)))
                return;

            if (Values.UnitMap[X, Y])
                return;

            float newZ = Values.Z[X, Y];
            //If the difference between the next tile Z and the current tile Z is higher than the value, it'll return.
            float oldZ = Values.Z[Values.X[Parent], Values.Y[Parent]];
            // A step may climb at most 1.2 and drop at most 3. From height 1.0, a tile at 2.5 is
            // refused and one at -1.5 is allowed.
            if (newZ > oldZ + 1.2 || newZ < oldZ - 3)
                return;

            // For a diagonal move, both straight tiles beside it must be neither 0 nor 2, so a
            // path cannot cut across a blocked corner.
            if (Parent > 0 && Values.X[Parent] != X && Values.Y[Parent] != Y)
            {
                if (CollisionMap[X, Values.Y[Parent]] == 0 ||
                    CollisionMap[X, Values.Y[Parent]] == 2)
                    return;
                if (CollisionMap[Values.X[Parent], Y] == 0 ||
                    CollisionMap[Values.X[Parent], Y] == 2)
                    return;
            }

            // A tile already open may be given the current node as a cheaper parent, with the
            // cheaper cost. Node IDs run up to LastID, past the heap's count.
            if (Values.Tiles[X, Y] == 1)
            {
                ushort i = 1;
                for (; i <= Values.LastID; i++)
                    if (Values.X[i] == X && Values.Y[i] == Y) break;

                // Straight steps cost 10 and diagonal steps 14. A parent with G 20 offers 30 or
                // 34, and the open node is re-parented only if that beats its current G.
                if (X == Values.X[Parent] || Y == Values.Y[Parent])
                {
                    if (10 + Values.G[Parent] < Values.G[i])
                    {
                        Values.Parent[i] = Parent;
                        Values.G[i] = (ushort)(10 + Values.G[Parent]);
                        Values.F[i] = (ushort)(Values.G[i] + Values.H[i]);
                    }
                }
                else
                {
                    if (14 + Values.G[Parent] < Values.G[i])
                    {
                        Values.Parent[i] = Parent;
                        Values.G[i] = (ushort)(14 + Values.G[Parent]);
                        Values.F[i] = (ushort)(Values.G[i] + Values.H[i]);
                    }
                }
            }
            else
            {
                Values.LastID++;
                Values.Count++;
                Values.BinaryHeap[Values.Count] = Values.LastID;
                Values.X[Values.LastID] = X;
                Values.Y[Values.LastID] = Y;
                Values.H[Values.LastID] = (ushort)GetH(X, Y, EndX, EndY);
                Values.Parent[Values.LastID] = Parent;
                if (X == Values.X[Parent] || Y == Values.Y[Parent])
                    Values.G[Values.LastID] = (ushort)(10 + Values.G[Parent]);
                else
                    Values.G[Values.LastID] = (ushort)(14 + Values.G[Parent]);
                Values.F[Values.LastID] = (ushort)(Values.G[Values.LastID] + Values.H[Values.LastID]);

                #region st
                {
                    // Sifts the new entry toward the root while its F is not greater than that of
                    // its parent at i/2, so entries with equal F move up.
                    ushort i = Values.Count;
                    while (i != 1)
                    {
                        if (Values.F[Values.BinaryHeap[i]] > Values.F[Values.BinaryHeap[i / 2]])
                            break;

                        ushort Tmp = Values.BinaryHeap[i / 2];
                        Values.BinaryHeap[i / 2] = Values.BinaryHeap[i];
                        Values.BinaryHeap[i] = Tmp;

                        i = (ushort)(i / 2);
                    }
                }
                #endregion

                Values.Tiles[X, Y] = 1;
            }
        }

        private static void Move(IHIPathfinderValues Values)
        {
            Values.Tiles[Values.X[Values.BinaryHeap[1]], Values.Y[Values.BinaryHeap[1]]] = 2;
            Values.BinaryHeap[1] = Values.BinaryHeap[Values.Count];
            Values.Count--;

            ushort i = 1;
            while (true)
            {
                ushort Old_i = i;

                // Moves the entry to the child at 2i or 2i+1 whose F is not greater than its own,
                // preferring the later child when both qualify. The loop stops once every child
                // has a greater F.
                if (2 * Old_i + 1 <= Values.Count)
                {
                    if (Values.F[Values.BinaryHeap[(int)Old_i]] >= Values.F[Values.BinaryHeap[2 * Old_i]])
                        i = (ushort)(2 * Old_i);
                    if (Values.F[Values.BinaryHeap[i]] >= Values.F[Values.BinaryHeap[2 * Old_i + 1]])
                        i = (ushort)(2 * Old_i + 1);
                }
                else if (2 * Old_i <= Values.Count)
                {
                    if (Values.F[Values.BinaryHeap[(int)Old_i]] >= Values.F[Values.BinaryHeap[2 * Old_i]])
                        i = (ushort)(2 * Old_i);
                }

                if (Old_i == i) break;

                ushort Tmp = Values.BinaryHeap[(int)Old_i];
                Values.BinaryHeap[Old_i] = Values.BinaryHeap[i];
                Values.BinaryHeap[i] = Tmp;
            }
        }
    }
}
