/*
 * Describes a network node: whether it is local, its IP address, name, numeric ID, custom tag and
 * start time, all read-only to callers.
 */
using System.Net;
using System;

namespace RhinoXDebugger.UnityNetworking
{
    public interface I_TiNetNode
    {
        // Local Info
        bool IsLocalNode { get; }

        // Network Info
        IPAddress Address { get; }

        // Process Info
        string NodeName { get; }

        int NodeID { get; }
        string CustomTag { get; }
        DateTime NodeStartTime { get; }

        /// <summary>
        /// The only writable member, so callers can attach any object of their own to a node.
        /// </summary>
        object UserData {
            get;
            set;
        }
    }
}
