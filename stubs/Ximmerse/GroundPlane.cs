// Stand-in for the AR headset SDK (a device): tracked ground planes and their trackable ids.
using System.Collections.Generic;
using UnityEngine;

namespace Ximmerse.RhinoX {
    /// <summary>A ground plane; every enabled one is in the private static list (callers read it by reflection).</summary>
    public class GroundPlane : MonoBehaviour {
        private static List<GroundPlane> sGroundPlanes = new List<GroundPlane>();

        void OnEnable() {
            sGroundPlanes.Add(this);
        }

        void OnDisable() {
            sGroundPlanes.Remove(this);
        }
    }

    public class TrackableIdentity : MonoBehaviour {
        public int TrackableID;
    }
}
