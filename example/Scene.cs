using UnityEngine;
using Ximmerse.RhinoX;

namespace RhinoXDebugger.Example
{
    /// <summary>
    /// The scene both sides load: an AR camera rig holding the AR camera and two controllers, and the EditorDebugger;
    /// the editor side also holds one ground plane.
    /// </summary>
    public static class Scene
    {
        public static void Build(string side)
        {
            // Both sides run on one machine: the beacons stay on it, and the editor listens on ports of its own.
            var setting = DebuggerGlobalSetting.globalSetting;
            setting.DiscoveryBroadcastAddress = "127.255.255.255";
            if (side == "editor")
            {
                setting.ReliablePort += 10;
                setting.UnreliablePort += 10;
            }

            var rig = new GameObject("AR Camera Rig");
            new GameObject("AR Camera", typeof(Camera), typeof(ARCamera)).transform.SetParent(rig.transform, false);
            foreach (var index in new[] { ControllerIndex.LeftController, ControllerIndex.RightController })
            {
                var controller = new GameObject(index.ToString()).AddComponent<RXController>();
                controller.Index = index;
                controller.transform.SetParent(rig.transform, false);
            }
            new GameObject("Editor Debugger", typeof(EditorDebugger));

            if (side == "editor")
            {
                var groundPlane = new GameObject("Ground Plane", typeof(TrackableIdentity), typeof(GroundPlane));
                groundPlane.GetComponent<TrackableIdentity>().TrackableID = 1;
                groundPlane.transform.position = new Vector3(0, 0, 1);
            }
        }
    }
}
