/*
 * Holds the static methods a Peer runs on the other side's main thread; Peer.Call looks them up by
 * name and invokes them by reflection. Run starts the side and hands back the loop's
 * SynchronizationContext so that later calls can be posted to it, while the other methods read or
 * change that side's state. The Peer loads its own copy of this assembly, so its types differ from
 * the test's, and results cross back as strings, ints and bools rather than as engine objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using RhinoXDebugger.UnityNetworking;
using UnityEngine;
using Ximmerse.RhinoX;

namespace RhinoXDebugger.Tests
{
    /// <summary>Runs inside a Peer's load context, on that side's main thread.</summary>
    static class PeerScripts
    {
        public static void Run(string side, Func<bool> stop, Action<SynchronizationContext> started)
        {
            Sides.Start(side);
            started(PlayerLoop.Context);
            // There is no time limit: the loop runs until the Peer sets its stop flag.
            PlayerLoop.RunUntil(stop, float.PositiveInfinity);
            PlayerLoop.Stop();
        }

        public static int NodeID() => TiNet.Instance.NodeID;

        public static bool Connected() => RhinoXDebuggerProxy.instance.connectionState == ConnectionState.Connected;

        /// <summary>The texture the left eye's quad shows: "width x height r,g,b" of its middle pixel.</summary>
        public static string LeftEye()
        {
            var texture = (Texture2D)ARCamera.Instance.LeftEyeNode.GetChild(0).GetComponent<Renderer>().sharedMaterial.mainTexture;
            // The middle pixel is at index width * height / 2, which is 2304 for a 64x72 texture.
            var pixel = texture.GetPixels32()[texture.width * texture.height / 2];
            return $"{texture.width}x{texture.height} {pixel.r},{pixel.g},{pixel.b}";
        }

        public static string GroundPlanes()
        {
            var planes = (List<GroundPlane>)typeof(GroundPlane).GetField("sGroundPlanes", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // Each plane becomes "id@position"; the entries are sorted as text and joined with
            // spaces, and no planes gives an empty string.
            return string.Join(" ", planes.Select(p => $"{p.GetComponent<TrackableIdentity>().TrackableID}@{p.transform.position}").OrderBy(p => p));
        }

        public static void Press(int button, int controller) => RXInput.Press((RhinoXButton)button, (ControllerIndex)controller);

        public static void SetPoseInterval(float seconds) => DebuggerGlobalSetting.globalSetting.SyncCameraPoseInterval = seconds;

        /// <summary>Moves the AR camera (local), the controllers (world) and, with rig set, the rig.</summary>
        public static void Move(float x, bool rig)
        {
            var camera = ARCamera.Instance.transform;
            if (rig)
            {
                // With rig set, only the camera's parent moves and the method returns early.
                camera.parent.SetPositionAndRotation(new Vector3(x, 0, 0), Quaternion.Euler(0, x, 0));
                return;
            }
            camera.SetLocalPositionAndRotation(new Vector3(0, x, 0), Quaternion.Euler(x, 0, 0));
            RXController.GetController(ControllerIndex.LeftController).transform.position = new Vector3(-x, 0, 0);
            RXController.GetController(ControllerIndex.RightController).transform.rotation = Quaternion.Euler(0, 0, x);
        }
    }
}
