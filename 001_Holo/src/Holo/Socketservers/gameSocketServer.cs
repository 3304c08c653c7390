/*
 * Listens for TCP connections and hands each accepted socket to a new GameClient under a numeric
 * id. Init opens the listener and starts the first asynchronous accept. Each callback takes an id
 * and then starts the next accept, so one accept is pending at a time. Ids live in a shared set
 * guarded by a lock, and freeConnection gives an id back for a later connection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Holo.Source.Virtual;

namespace Holo.Socketservers
{
    /// <summary>
    /// Accepts game connections and gives each a GameClient with the lowest free connection id.
    /// </summary>
    public static class gameSocketServer
    {
        private static TcpListener mListener;
        private static HashSet<uint> mUsedIDs = new HashSet<uint>();

        /// <summary>
        /// Reads the bound endpoint, so after Init with port 0 it gives the port actually chosen;
        /// before Init mListener is null.
        /// </summary>
        public static int Port { get { return ((IPEndPoint)mListener.LocalEndpoint).Port; } }

        /// <summary>
        /// Port 0 takes any free port.
        /// </summary>
        public static void Init(string host, int port)
        {
            mListener = new TcpListener(IPAddress.Parse(host), port);
            mListener.Start();
            mListener.BeginAcceptSocket(connectionRequest, null);
        }

        private static void connectionRequest(IAsyncResult iAr)
        {
            try
            {
                Socket socket = mListener.EndAcceptSocket(iAr);
                // Scans upward from 1: with 1, 2 and 4 taken, the loop stops at 3.
                uint id = 1;
                lock (mUsedIDs)
                {
                    while (mUsedIDs.Contains(id)) id++;
                    mUsedIDs.Add(id);
                }
                Out.WriteLine("Connection " + id + " from " + socket.RemoteEndPoint);
                new GameClient(id, socket);
            }
            catch (Exception ex) { Out.WriteError(ex.ToString()); }
            // Re-armed after the try, so an exception in one connection does not end accepting.
            mListener.BeginAcceptSocket(connectionRequest, null);
        }

        public static void freeConnection(uint id)
        {
            lock (mUsedIDs)
                mUsedIDs.Remove(id);
        }
    }
}
