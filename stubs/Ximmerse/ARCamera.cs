// Stand-in for the AR headset SDK (a device): the AR camera, whose eye nodes exist once AR has begun on the device.
using UnityEngine;

namespace Ximmerse.RhinoX {
    /// <summary>
    /// Goes on the GameObject of the scene's AR camera (which holds a Camera and sits under a rig parent).
    /// AR begins in Start on the device only; in the editor it never begins and there are no eye nodes.
    /// </summary>
    public class ARCamera : MonoBehaviour {
        const float kHalfIPD = 0.032f;

        public static ARCamera Instance { get; private set; }

        public bool IsARBegan { get; private set; }

        /// <summary>Left eye: a child GameObject holding only a Camera. Null until AR begins.</summary>
        public Transform LeftEyeNode { get; private set; }

        /// <summary>Right eye: a child GameObject holding only a Camera. Null until AR begins.</summary>
        public Transform RightEyeNode { get; private set; }

        void Awake() {
            Instance = this;
        }

        void Start() {
            if (Application.platform != RuntimePlatform.Android) return;
            LeftEyeNode  = CreateEyeNode("Left Eye", -kHalfIPD);
            RightEyeNode = CreateEyeNode("Right Eye", kHalfIPD);
            IsARBegan    = true;
        }

        void OnDestroy() {
            if (Instance == this) Instance = null;
        }

        Transform CreateEyeNode(string name, float x) {
            var eye = new GameObject(name, typeof(Camera)).transform;
            eye.SetParent(transform, false);
            eye.localPosition = new Vector3(x, 0, 0);
            eye.localRotation = Quaternion.identity;
            return eye;
        }
    }
}
