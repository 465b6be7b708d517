/*
 * Read-only description of a connection, exposing its IP endpoint, a connection time and an
 * associated Unity object.
 */
using System;
using System.Net;
using UnityEngine;

namespace RhinoXDebugger.UnityNetworking
{
    public interface I_Connection
    {
        IPEndPoint ipEndpoint { get; }

        float ConnectionTime { get; }

        /// <summary>
        /// Fully qualified because both System and UnityEngine define Object.
        /// </summary>
        UnityEngine.Object UnityObject { get; }
    }
}
