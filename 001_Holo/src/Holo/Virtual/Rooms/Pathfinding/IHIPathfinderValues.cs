using System;

namespace Holo.Virtual.Rooms.Pathfinding
{
    /// <summary>
    /// The working state of one IHIPathfinder.Path call: the open list as a binary heap (1-based)
    /// and, per node id, its tile, costs and parent. Each tile is added once, so the tile count
    /// bounds the nodes.
    /// </summary>
    public class IHIPathfinderValues
    {
        public ushort LastID;
        public ushort Count;
        public ushort Location;
        public ushort[] BinaryHeap;
        public byte[] X;
        public byte[] Y;
        public ushort[] H;
        public ushort[] G;
        public ushort[] F;
        public ushort[] Parent;
        /// <summary>
        /// 1 open, 2 closed.
        /// </summary>
        public byte[,] Tiles;
        public bool[,] UnitMap;
        public float[,] Z;

        public IHIPathfinderValues(byte[,] collisionMap, float[,] height, bool[,] unitMap)
        {
            int Nodes = collisionMap.Length + 2;
            BinaryHeap = new ushort[Nodes];
            X = new byte[Nodes];
            Y = new byte[Nodes];
            H = new ushort[Nodes];
            G = new ushort[Nodes];
            F = new ushort[Nodes];
            Parent = new ushort[Nodes];
            Tiles = new byte[collisionMap.GetLength(0), collisionMap.GetLength(1)];
            UnitMap = unitMap;
            Z = height;
        }
    }
}
