/*
 * Runs on the device and mirrors it to the editor debugger. Outside the editor it creates itself
 * after scene load. Start waits for the AR camera, puts a textured quad in front of each eye to
 * show frames received from the editor, and starts a TiNet node. While connected, LateUpdate sends
 * camera and controller poses at a set interval, the camera rig pose when it moves, and controller
 * button events. Received eye-buffer files are decoded into the quad textures, and ground-plane
 * messages create, move or destroy local ground planes.
 */
using RhinoXDebugger.UnityNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Ximmerse.RhinoX;
using UnityEngine;
namespace RhinoXDebugger {

    [AddComponentMenu("")]
    public class RhinoXDebuggerProxy : MonoBehaviour,TiNetMessageHandler {

        /// <summary>
        /// Every button here is polled for each of the four controller indices below, so LateUpdate
        /// makes 5 x 4 = 20 button checks per frame.
        /// </summary>
        static RhinoXButton[] kButtonCode = new RhinoXButton[] { RhinoXButton.Menu, RhinoXButton.Grip, RhinoXButton.Trigger, RhinoXButton.TouchPad, RhinoXButton.System };
        static int[] kControllerIndex = new int[]{ 0, 1, 2, 3 };
        DebuggerGlobalSetting setting;
        Camera leftEye;
        Camera rightEye;
        Texture2D leftEyeFrameBufferTex;
        Texture2D rightEyeFrameBufferTex;
        /// <summary>
        /// Set in Awake; the static ground-plane handler and the TiNet event handlers reach the
        /// proxy's state through it, and a later proxy's Awake replaces it.
        /// </summary>
        internal static RhinoXDebuggerProxy instance;
        bool isInitialized = false;
        public ConnectionState connectionState = ConnectionState.Disconnected;
        float lastSyncTime = 0f;


        Transform arCamT;

        // Controllers
        public Ximmerse.RhinoX.RXController LeftController;
        public Ximmerse.RhinoX.RXController RightController;

        /// <summary>
        /// This is the same list object that GroundPlane keeps in its private static field, read by
        /// reflection in Awake, so it holds whatever that static list holds.
        /// </summary>
        List<GroundPlane> staticGroundPlaneList;

        /// <summary>
        /// On the device the proxy starts itself once the scene has loaded, with the scene's controllers.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void CreateOnDevice()
        {
            if (Application.isEditor) return;
            var proxyGo = new GameObject("RhinoX Debugger Proxy");
            DontDestroyOnLoad(proxyGo);
            var proxy = proxyGo.AddComponent<RhinoXDebuggerProxy>();
            proxy.LeftController = RXController.GetController(ControllerIndex.LeftController);
            proxy.RightController = RXController.GetController(ControllerIndex.RightController);
        }

        private void Awake()
        {
            instance = this;
            // GetValue(null) reads a static field. The lookup depends on GroundPlane having a
            // non-public static field with exactly this name; otherwise GetField returns null.
            var groundPlaneTypeFields = typeof(GroundPlane).GetField("sGroundPlanes", BindingFlags.Static | BindingFlags.NonPublic);
            staticGroundPlaneList = (List<GroundPlane>)groundPlaneTypeFields.GetValue(null);
        }


        /// <summary>
        /// Start this instance.
        /// </summary>
        IEnumerator Start()
        {
            setting = DebuggerGlobalSetting.globalSetting;
            // Only on Android does Start wait for the AR session and fetch the eye cameras;
            // elsewhere leftEye and rightEye are used as they stand.
            if(Application.platform == RuntimePlatform.Android) // ! Unity Editor
            {
                while(ARCamera.Instance == null || !ARCamera.Instance.IsARBegan)
                {
                    yield return null;
                }
                leftEye = ARCamera.Instance.LeftEyeNode.GetComponent<Camera>();
                rightEye = ARCamera.Instance.RightEyeNode.GetComponent<Camera>();
            }

            arCamT = ARCamera.Instance.transform;

            // The quads must exist before the lines below, which fetch each one as child 0 of its
            // eye camera.
            this.InitializeEyeTexturesRenderer(leftEye);
            this.InitializeEyeTexturesRenderer(rightEye);
            // These are 1x1 placeholders; Deserialize resizes them to each received frame's size.
            instance.leftEyeFrameBufferTex = new Texture2D(1,1, TextureFormat.RGB24, false);
            instance.rightEyeFrameBufferTex = new Texture2D(1, 1, TextureFormat.RGB24, false);

            leftEyeRenderMat = leftEye.transform.GetChild(0).GetComponent<Renderer>().sharedMaterial;
            rightEyeRenderMat = rightEye.transform.GetChild(0).GetComponent<Renderer>().sharedMaterial;
            
            leftEyeRenderMat.mainTexture = leftEyeFrameBufferTex;
            rightEyeRenderMat.mainTexture = rightEyeFrameBufferTex;

            ClearEyeBufferTexture();

            // Culling mask 3 is bits 0 and 1, so the left eye draws layer 0 and its own quad on
            // layer 1. Mask 5 is bits 0 and 2, so the right eye draws layer 0 and its quad on
            // layer 2. Each eye therefore never renders the other eye's quad.
            leftEye.transform.GetChild(0).gameObject.layer = 1;
            leftEye.cullingMask = 3;

            rightEye.transform.GetChild(0).gameObject.layer = 2;
            rightEye.cullingMask = 5;

            // The network setup and the connect, disconnect and file handlers run only when this
            // proxy creates the network manager; if a TiNet instance already exists, none of it
            // runs.
            if (TiNet.Instance == null)
            {
                var networkManager = new GameObject("Network Manager").AddComponent<TiNet>();

                networkManager.DetachNetworkOnAppPaused = false;
                networkManager.PortBroadcast = setting.DiscoveryBroadcastPort;
                networkManager.PortUnreliable = setting.UnreliablePort;
                networkManager.PortReliable = setting.ReliablePort;
                networkManager.BroadcastAddress = setting.DiscoveryBroadcastAddress;

                //~ hide network manager object in window hierachy
                networkManager.gameObject.hideFlags = HideFlags.HideAndDontSave;
                networkManager.AutoJointNetwork = false;
                networkManager.AutoStart = true;


                networkManager.BroadcastDiscovery = true;
                //~ set filter mode
                networkManager.CustomTag = "RhinoXDebuggerProxy";
                networkManager.FilterMode = TiNet.ConnectionFilterMode.UseFilterWord;
                networkManager.FilterWord = "RhinoX Debugger";

                //~ register on_node_connected event handler
                TiNet.OnNodeConnected += TiNet_OnNodeConnected;
                //~ register node disconnected handler
                TiNet.OnNodeDisconnected += TiNet_OnNodeDisconnected;
                //~ register file receive handler
                TiNet.OnReceiveFile += TiNet_OnReceiveFile;

            }

            isInitialized = true;
        }

        private void TiNet_OnNodeDisconnected(I_TiNetNode obj)
        {
            // Clearing on disconnect blanks both quads so the last received frame is not left on
            // screen.
            instance.connectionState = ConnectionState.Disconnected;
            ClearEyeBufferTexture();
        }

        Material leftEyeRenderMat;
        Material rightEyeRenderMat;

        private void TiNet_OnNodeConnected(I_TiNetNode obj)
        {
            instance.connectionState = ConnectionState.Connected;
        }

        void LateUpdate()
        {
            if(connectionState == ConnectionState.Connected)
            {
                // Rate limit: with an interval of 0.05 s, for example, poses go out at most about
                // 20 times per second however high the frame rate.
                if(Time.time - lastSyncTime >= setting.SyncCameraPoseInterval)
                {
                    var syncARStateMsg = TiNetUtility.GetMessage<SyncARObjectRigMessage>();
                    // frameCount - 1 is the same rule the editor side uses when stamping eye
                    // frames.
                    syncARStateMsg.frameIndex = (uint)Time.frameCount - 1;

                    syncARStateMsg.ARCameraLocalPose.position = arCamT.localPosition;
                    syncARStateMsg.ARCameraLocalPose.rotation = arCamT.localRotation;

                    // The controllers' world poses are sent, while the AR camera pose is local to
                    // its rig; the rig's world pose goes out in its own message below.
                    syncARStateMsg.LeftControllerWorldPose.position = LeftController.transform.position;
                    syncARStateMsg.LeftControllerWorldPose.rotation = LeftController.transform.rotation;

                    syncARStateMsg.RightControllerWorldPose.position = RightController.transform.position;
                    syncARStateMsg.RightControllerWorldPose.rotation = RightController.transform.rotation;

                    TiNetUtility.SendToAllUnreliable(syncARStateMsg);
                    lastSyncTime = Time.time;
                }

                // ARCamera Rig
                if(arCamT.parent == null)
                {
                    Debug.Log("ARCamera Rig == NULL.");
                }
                else if(arCamT.parent.hasChanged)
                {
                    // Sent only when the rig transform has moved. Unity sets hasChanged but never
                    // clears it, so it is reset after sending and the next message waits for the
                    // next change.
                    var syncARRigMsg = TiNetUtility.GetMessage<SyncARCameraRigMessage>();
                    syncARRigMsg.frameIndex = (uint)Time.frameCount - 1;
                    syncARRigMsg.ARCameraRigWorldPose.position = arCamT.parent.position;
                    syncARRigMsg.ARCameraRigWorldPose.rotation = arCamT.parent.rotation;

                    TiNetUtility.SendToAllUnreliable(syncARRigMsg);
                    arCamT.parent.hasChanged = false;
                }


                // controllers button events
                if(Application.platform == RuntimePlatform.Android && ARCamera.Instance && ARCamera.Instance.IsARBegan)
                {
                    // The checks below are independent ifs, so one button can send several
                    // messages in the same frame, such as a release and a tap, each as its own
                    // reliable message.
                    for(int i = 0; i < kControllerIndex.Length; i++)
                    {
                        var controllerIndex = (ControllerIndex)kControllerIndex[i];
                        for(int j = 0; j < kButtonCode.Length; j++)
                        {
                            var button = kButtonCode[j];
                            //pressing down
                            if(RXInput.IsButtonDown(button, controllerIndex))
                            {
                                var msg = GetButtonEventMessage((byte)controllerIndex, (int)button);
                                msg.IsPressingDown = true;
                                TiNetUtility.SendToAllReliable(msg);
                            }
                            // releasing
                           if(RXInput.IsButtonUp(button, controllerIndex))
                            {
                                var msg = GetButtonEventMessage((byte)controllerIndex, (int)button);
                                msg.IsReleaseUp = true;
                                TiNetUtility.SendToAllReliable(msg);
                            }
                            // is tapping
                            if(RXInput.IsButtonTap(button, controllerIndex))
                            {
                                var msg = GetButtonEventMessage((byte)controllerIndex, (int)button);
                                msg.IsTap = true;
                                TiNetUtility.SendToAllReliable(msg);
                            }
                            // is double tap
                            if(RXInput.IsButtonDoubleTap(button, controllerIndex))
                            {
                                var msg = GetButtonEventMessage((byte)controllerIndex, (int)button);
                                msg.IsDoubleTap = true;
                                TiNetUtility.SendToAllReliable(msg);
                            }
                            // is long heldon
                            if(RXInput.IsButtonLongHeldDown(button, controllerIndex))
                            {
                                var msg = GetButtonEventMessage((byte)controllerIndex, (int)button);
                                msg.IsLongHeld = true;
                                TiNetUtility.SendToAllReliable(msg);
                            }
                        }
                    }
                }
            }

            

        }

        /// <summary>
        /// Fills in the controller and button shared by every event type; the caller then sets the
        /// one flag that names the event.
        /// </summary>
        SyncControllerButtonEventMessage GetButtonEventMessage( byte controllerIndex, int buttonCode)
        {
            var msg = TiNetUtility.GetMessage<SyncControllerButtonEventMessage>();
            msg.ControllerIndex = controllerIndex;
            msg.ButtonCode = buttonCode;
            return msg;
        }

        /// <summary>
        /// Handle received file
        /// </summary>
        /// <param name="fileInfo">File info.</param>
        private void TiNet_OnReceiveFile(I_FileInfo fileInfo)
        {
            // Only eye frames, named EyeBuffer and their frame number, are handled; all others are ignored.
            if(fileInfo.fileName.StartsWith(kEyeBuffer))
            {
                // The pooled frame is used only for its Deserialize method, which reads the file
                // content directly and writes into this proxy's eye textures; the frame is handed
                // back at once.
                var eyeBufferFrame = EyeBufferFrame.GetFrame();
                int frameIndex,width,height;
                eyeBufferFrame.Deserialize(fileInfo.content, out frameIndex, out width, out height, instance.leftEyeFrameBufferTex,instance.rightEyeFrameBufferTex);
                EyeBufferFrame.ReturnFrame(eyeBufferFrame);
            }
        }

        const string kEyeBuffer = "EyeBuffer";

        /// <summary>
        /// Handle GroundPlaneMessage
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="endPoint">End point.</param>
        [TiNetMessageCallback(kMessageCode.SyncGroundPlaneProperties)]
        public static void OnGroundPlaneSyncMessage(TiNetMessage message, System.Net.IPEndPoint endPoint)
        {
            // This is a static message callback, so state is reached through instance. Messages
            // are matched to local planes by the TrackableID on each plane's TrackableIdentity
            // component.
            var groundplaneMsg = message as SyncGroundPlaneMessage;
            // A delete destroys every local plane whose id matches, not just the first; Destroy
            // takes effect at the end of the frame.
            if (groundplaneMsg.isDeleted)
            {
                // Remove
                for (int i = instance.staticGroundPlaneList.Count - 1; i >= 0; i--)
                {
                    var gp = instance.staticGroundPlaneList[i];
                    if (gp.GetComponent<TrackableIdentity>().TrackableID == groundplaneMsg.TrackableId)
                    {
                        GameObject.Destroy(gp.gameObject);
                    }
                }
            }
            else
            {
                // Update Ground Plane
                var isKnownPlane = false;
                // Every matching plane is moved, and isKnownPlane records whether any of them
                // matched.
                for (int i = instance.staticGroundPlaneList.Count - 1; i >= 0; i--)
                {
                    var gp = instance.staticGroundPlaneList[i];
                    if (gp.GetComponent<TrackableIdentity>().TrackableID == groundplaneMsg.TrackableId)
                    {
                        gp.transform.SetPositionAndRotation(groundplaneMsg.WorldPose.position, groundplaneMsg.WorldPose.rotation);
                        isKnownPlane = true;
                    }
                }
                if (!isKnownPlane)
                {
                    // When nothing matched, a new plane is built with both components and stamped
                    // with the message's id.
                    var gp = new GameObject("GroundPlane", typeof(TrackableIdentity), typeof(GroundPlane)).GetComponent<GroundPlane>();
                    gp.transform.SetPositionAndRotation(groundplaneMsg.WorldPose.position, groundplaneMsg.WorldPose.rotation);
                    gp.GetComponent<TrackableIdentity>().TrackableID = groundplaneMsg.TrackableId;
                }
            }
        }



        void InitializeEyeTexturesRenderer(Camera eyeCamera)
        {
            var points = new Vector3[4];
            // These are the view corners at distance 0.3 in camera-local space, ordered
            // bottom-left, top-left, top-right, bottom-right. That is why the UVs run (0,0),
            // (0,1), (1,1), (1,0) and the triangles 0-1-2 and 2-3-0 cover the whole quad.
            eyeCamera.CalculateFrustumCorners(new Rect(0, 0, 1, 1), 0.3f, Camera.MonoOrStereoscopicEye.Mono, points);
            var plane = new GameObject(string.Empty, typeof(MeshFilter), typeof(MeshRenderer));
            var mesh = new Mesh();
            mesh.vertices = points;
            mesh.normals = new Vector3[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            mesh.uv = new Vector2[] {
            new Vector2(0,0),
            new Vector2(0,1),
            new Vector2(1,1),
            new Vector2(1,0)
        };
            mesh.triangles = new int[] { 0, 1, 2, 2, 3, 0 };
            mesh.UploadMeshData(false);
            plane.GetComponent<MeshFilter>().sharedMesh = mesh;
            // Each quad gets its own unlit material, which stays black until Start assigns the
            // received-frame texture.
            var planeMat = new Material(Shader.Find("Unlit/Texture"));
            planeMat.mainTexture = Texture2D.blackTexture;
            plane.GetComponent<MeshRenderer>().material = planeMat;
            plane.transform.SetParentAtIdentityPosition(eyeCamera.transform);
        }

        void ClearEyeBufferTexture()
        {

            {
                var tex = leftEyeFrameBufferTex;
                var colors = tex.GetPixels32();
                // Array.Clear sets every Color32 to 0, which is black, and Apply uploads the
                // result to the GPU.
                Array.Clear(colors, 0, colors.Length);
                tex.SetPixels32(colors);
                tex.Apply();
            }

            {
                var tex = rightEyeFrameBufferTex;
                var colors = leftEyeFrameBufferTex.GetPixels32();
                Array.Clear(colors, 0, colors.Length);
                tex.SetPixels32(colors);
                tex.Apply();
            }
        }
    }
}
