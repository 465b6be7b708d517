/*
 * Runs only inside the Unity editor and mirrors a connected RhinoX device. It discovers peers over
 * TiNet, connects to one, streams rendered stereo eye images and ground plane changes to it, and
 * applies the pose and controller button messages it sends back. Awake stores the static instance
 * and registers this object as the external controller data source. Start builds the network
 * manager when none exists, creates two eye cameras that render into textures, and starts the
 * SubmitFrame coroutine. connectionState is shared by the connect methods, Update and SubmitFrame,
 * and sending happens only while it is Connected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using RhinoXDebugger.UnityNetworking;
using Ximmerse.RhinoX;
using RhinoXDebugger.Asyncoroutine;
using UnityEngine;

namespace RhinoXDebugger {
    public class EditorDebugger :  MonoBehaviour, TiNetMessageHandler, I_ExternalControllerSystemDataSource {

        #region Const
        /// <summary>
        /// Seconds without a discovery ping before Update drops a peer. It is compared against
        /// DateTime.Now, so it counts wall-clock time, not Unity's scaled Time.
        /// </summary>
        public static float kDropNodeTimeout = 5;
        #endregion

        #region private static

        /// <summary>
        /// Set in Awake only in the editor. The static message callbacks reach all state through
        /// it, so they need an editor instance that has already run Awake.
        /// </summary>
        internal static EditorDebugger instance;
        #endregion

        /// <summary>
        /// Prefix of the bulk data key. SubmitFrame appends the running frame counter, so frame 7
        /// is sent as "EyeBuffer7".
        /// </summary>
        private const string kEyeBuffer = "EyeBuffer";
        [NonSerialized] public ConnectionState           connectionState;
        /// <summary>
        /// Minimum seconds between eye frame sends. Start replaces it with 1 / SyncCameraTextureFPS
        /// only when it creates the network manager, so 10 FPS gives 0.1. A float division by 0 FPS
        /// gives infinity, and then no frame ever passes the interval check.
        /// </summary>
        [NonSerialized] public float                     syncFrameInterval = 0.1f;
        /// <summary>
        /// Discovered peers, with at most one entry per NodeID because discovery checks
        /// ContainPeerNode first. Entries expire in Update, and every connect attempt rewrites
        /// their isConnected flags.
        /// </summary>
        public List<PeerDeviceItemNode> peerNodes = new List<PeerDeviceItemNode>();

        /// <summary>
        /// The peer chosen by the last successful connect. It can stay null after a connect by
        /// address when no discovered peer has that address.
        /// </summary>
        PeerDeviceItemNode   currentConnectNode;
        ARCamera             arCamera;
        internal Camera      leftEye;
        internal Camera      rightEye;
        EyeBufferSync        eyeBufferSync        = new EyeBufferSync();
        /// <summary>
        /// Filled by reflection from GroundPlane's private static sGroundPlanes. It is a reference
        /// to that live list, not a copy, so SubmitGroundPlaneProperty sees planes as they are
        /// added and removed.
        /// </summary>
        List<GroundPlane>    staticGroundPlaneList;
        float                lastSyncFrameTime;
        /// <summary>
        /// Holds the pose and ID recorded for each plane when it was first sent. A plane that is
        /// still a key here but has left the static list gets a delete message.
        /// </summary>
        Dictionary<GroundPlane, GroundPlaneState> groundPlaneStateMap = new Dictionary<GroundPlane, GroundPlaneState>();
        List<GroundPlaneState> groundPlaneStates                         = new List<GroundPlaneState>();
        /// <summary>
        /// In the editor, remote input is hooked up before ARCamera is looked for, so the
        /// controller data source is registered even if the debugger then disables itself. Outside
        /// the editor the component removes itself.
        /// </summary>
        void Awake() {
            
            if (Application.isEditor) {
                
                instance = this;
                InitializeEditorRemoteInputSystem();
                arCamera = FindObjectOfType<ARCamera>();

                // Disabling in Awake also keeps Unity from calling Start and Update, so no
                // cameras, network manager or frame streaming are created.
                if (arCamera == null) {
                    Debug.LogError("ARCamera instance not found ! Editor debugger is disabled");
                    this.enabled = false;
                }
                // Keeps the editor ticking while another window has focus, so frames and messages
                // keep flowing during a device session.
                Application.runInBackground = true;

                staticGroundPlaneList = typeof(GroundPlane).GetField("sGroundPlanes", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null) as List<GroundPlane>;
            } else {
                this.enabled = false;
                GameObject.Destroy(this);
                return;
            }
        }

        void Start() {

            if (!Application.isEditor) return;
            var setting = DebuggerGlobalSetting.globalSetting;
            // When a TiNet already exists, this whole block is skipped: its ports and filter are
            // left as they are, the discovery and connect handlers are not subscribed, and
            // syncFrameInterval keeps its default.
            if (TiNet.Instance == null) {
                

                var networkManager = new GameObject("Network Manager").AddComponent<TiNet>();
                networkManager.PortBroadcast         = setting.DiscoveryBroadcastPort;
                networkManager.PortUnreliable        = setting.UnreliablePort;
                networkManager.PortReliable          = setting.ReliablePort;
                networkManager.DetachNetworkOnAppPaused = false;
                    // These are static events; OnDestroy unsubscribes both handlers, so a
                    // destroyed debugger receives no further callbacks.
                    TiNet.OnNodeDiscovered += TiNet_OnNodeDiscovered;
                    TiNet.OnNodeConnected += TiNet_OnNodeConnected;
                    syncFrameInterval = 1.0f / setting.SyncCameraTextureFPS;
                Debug.LogFormat("Sync eye texture interval = {0}", syncFrameInterval);

                // Hidden from the hierarchy and never saved with the scene.
                networkManager.gameObject.hideFlags    = HideFlags.HideAndDontSave;
                // The host neither joins nor broadcasts on its own. A connection starts only from
                // ConnectsTo, and peers are matched by FilterWord.
                networkManager.AutoJointNetwork        = false;
                networkManager.AutoStart               = true;
                networkManager.BroadcastDiscovery      = false;
                networkManager.CustomTag               = "EditorDebuggerHost";
                networkManager.FilterMode              = TiNet.ConnectionFilterMode.UseFilterWord;
                networkManager.FilterWord              = "RhinoX Debugger";
            }

            var eyeMount = new GameObject("Eye Mount");
            // The mount follows the AR camera, offset by defaultVIOShift, so both eyes inherit the
            // camera pose that the device messages write.
            eyeMount.transform.SetParentAtIdentityPosition(ARCamera.Instance.transform);

            
                    eyeMount.transform.localPosition = setting.defaultVIOShift;
            
            Camera leftEye  = new GameObject("Left Eye", typeof(Camera)).GetComponent<Camera>();
            Camera rightEye = new GameObject("Right Eye", typeof(Camera)).GetComponent<Camera>();

            leftEye.transform.SetParentAtIdentityPosition(eyeMount.transform);
            rightEye.transform.SetParentAtIdentityPosition(eyeMount.transform);

            // Each eye sits defaultIPD from the mount centre, so the eyes end up 2 × defaultIPD
            // apart; for example, 0.032 gives 0.064.
            leftEye.transform.localPosition =  new Vector3(-setting.defaultIPD, 0, 0);
            rightEye.transform.localPosition = new Vector3(setting.defaultIPD, 0, 0);

            leftEye.backgroundColor = rightEye.backgroundColor = Color.black;
            leftEye.clearFlags      = rightEye.clearFlags      = CameraClearFlags.SolidColor;
            
            // Depth -2 makes both eye cameras render before the main AR camera at depth 0.
            leftEye.depth = rightEye.depth = -2f;
            
            var frustum                = setting.viewFrustum;
            // All three cameras share one off-axis projection built from the configured frustum
            // instead of Unity's field-of-view projection.
            var projectMat             = Perspective(frustum.left, frustum.right, frustum.bottom, frustum.top, frustum.zNear, frustum.zFar);
            leftEye.projectionMatrix   = projectMat;
            rightEye.projectionMatrix  = projectMat;
            // Each eye gets a texture of eyeRenderTextureSize with a 24-bit depth buffer. This is
            // what eyeBufferSync later reads back into frames.
            var leftRenderTexture      = new RenderTexture(setting.eyeRenderTextureSize.x, setting.eyeRenderTextureSize.y, 24);
            leftRenderTexture.Create();
            leftEye.targetTexture      = leftRenderTexture;
            var rightRenderTexture     = new RenderTexture(setting.eyeRenderTextureSize.x, setting.eyeRenderTextureSize.y, 24);
            rightRenderTexture.Create();
            rightEye.targetTexture     = rightRenderTexture;
            leftEye.forceIntoRenderTexture  = true;
            rightEye.forceIntoRenderTexture = true;

            var camera = ARCamera.Instance.GetComponent<Camera>();
            camera.depth = 0f;
            camera.projectionMatrix = projectMat;


            
            // The locals above shadow these fields. The fields are assigned only once setup is
            // complete.
            this.leftEye  = leftEye;
            this.rightEye = rightEye;
            // Starts the streaming loop now. It idles every frame until a connection exists.
            StartCoroutine(SubmitFrame());
        }

        #region Connection

        /// <summary>
        /// Only flips the state flag. Both ConnectsTo overloads poll for this change to finish
        /// their wait.
        /// </summary>
        private void TiNet_OnNodeConnected(I_TiNetNode node) {

            connectionState = ConnectionState.Connected;
        }

        /// <summary>
        /// Clears every peer flag and the chosen node. SubmitFrame and the plane sync stop sending
        /// because they check connectionState.
        /// </summary>
        public void Disconnect() {
            TiNet.Instance.Disconnect();
            connectionState = ConnectionState.Disconnected;
            for (int i = 0; i < peerNodes.Count; i++) {
                peerNodes[i].isConnected = false;
            }
            currentConnectNode = null;
        }

        /// <summary>
        /// Asks TiNet to connect to the peer's address on the discovery port, then polls once per
        /// frame until the connect event sets Connected or ConnectionTimeout seconds of Time.time
        /// pass. With a timeout of 5 started at 12.0, it gives up on the first frame after 17.0.
        /// The index must be valid for peerNodes, or the list throws.
        /// </summary>
        public async Task ConnectsTo(int PeerNodeIndex) {
            var node = peerNodes[PeerNodeIndex];
            connectionState = ConnectionState.Connecting;
            var setting = DebuggerGlobalSetting.globalSetting;
            var tiNet = TiNet.Instance;
                tiNet.TryConnectsTo(node.endPoint.Address.ToString(), setting.DiscoveryBroadcastPort, autoSwitchListener : true );
            var startTimeout = Time.time;
            var isConnectTimeout = false;
            while (connectionState != ConnectionState.Connected) {
                await new WaitForNextFrame();
                if (Time.time - startTimeout > setting.ConnectionTimeout) {
                    isConnectTimeout = true;
                    break;
                }
            }
            // On timeout no peer is marked connected and the state goes back to Disconnected, so
            // the caller sees the failure only through connectionState and the log.
            if (isConnectTimeout) {
                for(int i = 0; i < peerNodes.Count; i++) {
                    peerNodes[i].isConnected = false;
                }
                connectionState = ConnectionState.Disconnected;
                Debug.Log("Debugger connection fail");
            } else {
                currentConnectNode = node;
                // Exactly one entry ends up flagged, compared by reference with the chosen node.
                for (int i = 0; i < peerNodes.Count; i++) {
                    peerNodes[i].isConnected = peerNodes[i] == currentConnectNode;
                }
                connectionState = ConnectionState.Connected;
                Debug.LogFormat("Debugger successfully connects to : {0}, node id : {1}", tiNet.m_nodes[0].address , tiNet.m_nodes[0].nodeID);
            }

        }

        /// <summary>
        /// Uses the same wait as the index overload. Afterwards it looks up the peer by address, so
        /// a device that was never discovered still connects, but leaves currentConnectNode null
        /// and logs node id -1.
        /// </summary>
        public async Task ConnectsTo(string PeerNodeAddress) {
            connectionState = ConnectionState.Connecting;
            var setting     = DebuggerGlobalSetting.globalSetting;
            TiNet.Instance.TryConnectsTo(PeerNodeAddress, setting.DiscoveryBroadcastPort, autoSwitchListener: true);

            
            var startTimeout       = Time.time;
            bool isConnectTimeout  = false;

            while (connectionState != ConnectionState.Connected) {
                await new WaitForNextFrame();
                if (Time.time - startTimeout > setting.ConnectionTimeout) {
                    isConnectTimeout = true;
                    break;
                }
            }
            if (isConnectTimeout) {
                for (int i = 0; i < peerNodes.Count; i++) {
                    peerNodes[i].isConnected = false;
                }
                connectionState = ConnectionState.Disconnected;
                Debug.Log("Debugger connection fail");
            } else {
                currentConnectNode = peerNodes.FirstOrDefault(x => x.endPoint.Address.ToString().Equals(PeerNodeAddress));
                for (int i = 0; i < peerNodes.Count; i++) {
                    peerNodes[i].isConnected = peerNodes[i] == currentConnectNode;
                }
                connectionState = ConnectionState.Connected;
                Debug.LogFormat("Debugger successfully connects to : {0}, node id : {1}", PeerNodeAddress, currentConnectNode != null ? currentConnectNode.NodeID : -1);
            }
        }
        #endregion

        #region Main Unity Lifecycle
        /// <summary>
        /// Walks backward so that RemoveAt does not skip the element after a removed one. The age
        /// check ignores isConnected, so a peer that stops pinging for kDropNodeTimeout seconds is
        /// dropped from the list either way.
        /// </summary>
        void Update() {
            for (int i = peerNodes.Count - 1; i >= 0; i--) {
                var node = peerNodes[i];
                if ((DateTime.Now - node.lastPingtime).TotalSeconds >= kDropNodeTimeout) {
                    peerNodes.RemoveAt(i);
                }
            }
            // Ground planes are compared and sent every frame while connected; frames are paced
            // separately by SubmitFrame.
            if (connectionState == ConnectionState.Connected) {
                SubmitGroundPlaneProperty();
            }
        }
        void OnDestroy() {
            TiNet.OnNodeDiscovered -= TiNet_OnNodeDiscovered;
            TiNet.OnNodeConnected -= TiNet_OnNodeConnected;
        }

        /// <summary>
        /// A new nodeID is added with the current time. A known one only has its ping time
        /// refreshed, so its stored endpoint and tag keep their first values.
        /// </summary>
        private void TiNet_OnNodeDiscovered(IPEndPoint ip, string tag, int nodeID) {
            PeerDeviceItemNode node;
            if (!ContainPeerNode(nodeID, out node)) {
                peerNodes.Add(new PeerDeviceItemNode() {
                    endPoint = ip,
                    isConnected = false,
                    lastPingtime = DateTime.Now,
                    NodeID = nodeID,
                    Tag = tag
                });
                Debug.LogFormat("Discover new node : {0}", ip);
            } else {
                node.lastPingtime = DateTime.Now;
            }

        }

        /// <summary>
        /// Linear search that returns the first entry with the ID. node is null when nothing
        /// matches.
        /// </summary>
        private bool ContainPeerNode(int _nodeID, out PeerDeviceItemNode node) {
            for(int i = 0; i < peerNodes.Count; i++) {
                var item = peerNodes[i];
            
                
                if (item.NodeID == _nodeID) {
                    node = item;
                    return true;
                }
            }
            node = null;
            return false;
        }
        /// <summary>
        /// Sends at most one frame at a time: wait for a connection and the interval, prepare the
        /// frame asynchronously, send it to the first TiNet node, then return it to the pool. Each
        /// wait is a per-frame yield, so the main thread never blocks.
        /// </summary>
        IEnumerator SubmitFrame() {
            eyeBufferSync.InitializeForEditorDebugger();
            while (true) {
                yield return null;
                // Prepares nothing while disconnected, so lastSyncFrameTime keeps the time of the
                // last sent frame.
                if (connectionState == ConnectionState.Connected) {
                    if (TiNet.Instance.m_nodes.IsNullOrEmpty()) {
                        Debug.Log("Node list.Count == 0, skip this frame.");
                        yield return null;
                        continue;
                    }

                    // wait for last frame is already submit, and waiting for refresh time
                    if (eyeBufferSync.IsPreparingFrame || (Time.time - lastSyncFrameTime <= syncFrameInterval)) {
                        yield return null;
                        continue;
                    }

                    // Frame count before and after preparation is logged as the number of frames
                    // preparation took.
                    var startPrepareFrameIndex = Time.frameCount;
                    var task                   = eyeBufferSync.PrepareFrame();

                    // wait for current frame is done
                    while (!task.IsCompleted) {
                        yield return null;
                    }
                    // The task is already complete here, so Result does not block. If preparation
                    // failed, Result throws and the coroutine ends.
                    var frame              = task.Result;
                    var donePrepareFrameIndex = Time.frameCount;
                    // A disconnect while the frame was prepared leaves no node to send it to.
                    if (TiNet.Instance.m_nodes.IsNullOrEmpty()) {
                        EyeBufferFrame.ReturnFrame(frame);
                        continue;
                    }

                    // wait for send finish
                    // The node is kept: a disconnect during the send empties m_nodes before the log below.
                    var destination = TiNet.Instance.m_nodes[0];
                    // The key uses the counter's current value, for example "EyeBuffer12". Only
                    // the bytes up to serializationLength are sent, not the whole pooled buffer.
                    var task_submit_network = TiNet.Instance.SendBulkData(frame.FrameDataBuffer, 0, frame.serializationLength, destination, kEyeBuffer + eyeBufferSync.currentSyncFrame.ToString());
                    while (!task_submit_network.IsCompleted) {
                        yield return null;
                    }
                    // The post-increment in these arguments is what advances currentSyncFrame, so
                    // the next send gets the next key. Removing the log call would freeze the key.
                    Debug.LogFormat("Submit frame: {0}, prepare frame interval : {1}, buffer size : {2}, send length : {3}, destination : {4}", eyeBufferSync.currentSyncFrame++,
                                                                                                donePrepareFrameIndex - startPrepareFrameIndex,
                                                                                                frame.FrameDataBuffer.Length,
                                                                                                frame.serializationLength,
                                                                                                destination.address.ToString());
                    // The frame goes back to the pool only after the send has completed. The
                    // interval is then measured from the end of this send.
                    EyeBufferFrame.ReturnFrame(frame);
                    lastSyncFrameTime = Time.time;
                }
            }
        }
        #endregion

        #region Sync AppDisplay
        async Task SubmitNetworkFrame() {

            while (true) {
                try {
                    var queue = eyeBufferSync.frameQueue;
                    if (queue.Count > 0) {
                        var frame = queue.Dequeue();
                        if (connectionState == ConnectionState.Connected) {
                            var frameData = frame.FrameDataBuffer.ToArray(0, frame.serializationLength);
                            await TiNet.Instance.SendBulkData(frameData, 0, frameData.Length, TiNet.Instance.m_nodes[0], kEyeBuffer);
                        }
                        EyeBufferFrame.ReturnFrame(frame);
                    }
                } catch (Exception e) {
                    Debug.LogException(e);
                }
                await new WaitForNextFrame();
            }
        }

        /// <summary>
        /// Builds an off-axis perspective matrix from the near-plane edges, with the camera looking
        /// down -Z and depth mapped to -1 to 1. For left -1, right 1 and near 1, x is 1 and a is 0.
        /// For near 0.1 and far 100, c ≈ -1.002 and d ≈ -0.2002. Equal edges or equal near and far
        /// divide by zero.
        /// </summary>
        internal static Matrix4x4 Perspective(float left, float right, float bottom, float top, float near, float far) {
            float x  = 2.0f * near / (right - left);
            float y  = 2.0f * near / (top - bottom);
            float a  = (right + left) / (right - left);
            float b  = (top + bottom) / (top - bottom);
            float c  = -(far + near)  / (far - near);
            float d  = -(2.0f * far * near) / (far - near);
            float e  = -1.0f;


            return new Matrix4x4() {

                  [0, 0] = x,    [0, 1] = 0,     [0, 2] = a,    [0, 3] = 0,
                  [1, 0] = 0,    [1, 1] = y,     [1, 2] = b,    [1, 3] = 0,
                  [2, 0] = 0,    [2, 1] = 0,     [2, 2] = c,    [2, 3] = d,
                  [3, 0] = 0,    [3, 1] = 0,     [3, 2] = e,    [3, 3] = 0
            };
        }
        #endregion

        #region Message
        /// <summary>
        /// The AR camera pose is applied in its parent's space, while the controllers are placed in
        /// world space. A controller that is absent is skipped.
        /// </summary>
        [TiNetMessageCallback(kMessageCode.SyncARRigObjectsPose)]
        public static void OnSyncARObjectRigMessage(TiNetMessage message, IPEndPoint endPoint) {

            var rigMessage = message as SyncARObjectRigMessage;
            instance.arCamera.transform.SetLocalPositionAndRotation(rigMessage.ARCameraLocalPose.position, rigMessage.ARCameraLocalPose.rotation);
            var leftController = RXController.GetController(ControllerIndex.LeftController);
            if (leftController)
                leftController.transform.SetPositionAndRotation(rigMessage.LeftControllerWorldPose.position, rigMessage.LeftControllerWorldPose.rotation);
            var rightController = RXController.GetController(ControllerIndex.RightController);
            if (rightController)
                rightController.transform.SetPositionAndRotation(rigMessage.RightControllerWorldPose.position, rigMessage.RightControllerWorldPose.rotation);

        }

        /// <summary>
        /// Writes the received pose as the local pose of the AR camera's parent. This matches world
        /// space only when that parent has no moved ancestor.
        /// </summary>
        [TiNetMessageCallback(kMessageCode.SyncARCameraRigPose)]
        public static void OnSyncARCameraRigWorldPose(TiNetMessage message, IPEndPoint endPoint) {
            var rigMessage = message as SyncARCameraRigMessage;
            instance.arCamera.transform.parent.SetLocalPositionAndRotation(rigMessage.ARCameraRigWorldPose.position, rigMessage.ARCameraRigWorldPose.rotation);
        }
        #endregion

        #region SyncTrackingTargets
        /// <summary>
        /// Pose and trackable ID recorded for one plane when it was first sent, used to decide
        /// whether it has changed since.
        /// </summary>
        private class GroundPlaneState {
            public GroundPlane groundPlaneInstance;
            public Pose        worldPose;
            public int         groundPlaneID;

            /// <summary>
            /// Dirty when the plane was destroyed (Unity's null check), its ID differs, it moved at
            /// least 0.1 m (squared distance 0.01), or the rotation dot product is 0.99 or less,
            /// about 16 degrees. A move of 0.05 m gives 0.0025 and is not dirty. The signed dot
            /// also treats a flipped quaternion, dot -1, as dirty.
            /// </summary>
            public bool IsGroundPlanePropertyDirty() {
                if (!groundPlaneInstance) {
                    return true;
                }
                return groundPlaneID != groundPlaneInstance.GetComponent<TrackableIdentity>().TrackableID
                    || Vector3.SqrMagnitude(groundPlaneInstance.transform.position - worldPose.position) >= 0.01f
                    || Quaternion.Dot(groundPlaneInstance.transform.rotation, worldPose.rotation) <= 0.99f;
            }
        }

        /// <summary>
        /// Sends new or changed planes, then deletions for planes that have left the static list.
        /// Each message goes reliably to all peers.
        /// </summary>
        void SubmitGroundPlaneProperty() {

            for (int i = 0; i < staticGroundPlaneList.Count; i++) {
                var groundPlane = staticGroundPlaneList[i];
                GroundPlaneState state;
                // Because && binds tighter than ||, this reads as (known and dirty) or not yet
                // known.
                if (groundPlaneStateMap.TryGetValue(groundPlane, out state) && state.IsGroundPlanePropertyDirty() || !groundPlaneStateMap.ContainsKey(groundPlane)) {
                    // A state is created only for a plane not yet in the map. For a known plane
                    // the stored snapshot is not rewritten here.
                    if(state == null) {
                        state = new GroundPlaneState() {
                            groundPlaneID = groundPlane.GetComponent<TrackableIdentity>().TrackableID,
                            groundPlaneInstance = groundPlane,
                            worldPose = new Pose() {
                                position = groundPlane.transform.position,
                                rotation = groundPlane.transform.rotation
                            }
                        };
                        groundPlaneStateMap.Add(groundPlane, state);
                    }
                    // The message carries the plane's current pose and ID rather than the stored
                    // snapshot.
                    var message          = TiNetUtility.GetMessage<SyncGroundPlaneMessage>();
                        message.isDeleted = false;
                        message.WorldPose = new Pose() {
                            position = groundPlane.transform.position, rotation = groundPlane.transform.rotation
                        };
                        message.TrackableId  = groundPlane.GetComponent<TrackableIdentity>().TrackableID;
                    // Sync GroundPlane
                    TiNetUtility.SendToAllReliable(message);
                }
            }
            // Iterates over a copied key list so that Remove inside the loop does not invalidate
            // the enumeration. Contains is linear, so the cost grows with the map size times the
            // list length.
            foreach (var groundPlane in groundPlaneStateMap.Keys.ToList()) {
                if (!staticGroundPlaneList.Contains(groundPlane)) {
                    // The ID comes from the stored state, because the plane object may already be
                    // destroyed.
                    var groundPlaneID = groundPlaneStateMap[groundPlane].groundPlaneID;
                    groundPlaneStateMap.Remove(groundPlane);

                    var message = TiNetUtility.GetMessage<SyncGroundPlaneMessage>();
                    message.isDeleted = true;
                    message.TrackableId  = groundPlaneID;
                    TiNetUtility.SendToAllReliable(message);
                    Debug.LogFormat("Sends delete ground plane: {0}", message.TrackableId);
                }
            }

        }
        #endregion

        #region External Controller Support
        /// <summary>
        /// Four controller slots, indexed 0 to 3 by the ControllerIndex of data source calls and
        /// button messages. Any other index throws.
        /// </summary>
        private EditorController Controller01 = new EditorController();
        private EditorController Controller02 = new EditorController();
        private EditorController Controller03 = new EditorController();
        private EditorController Controller04 = new EditorController();
        private EditorController[] Controllers;
        /// <summary>
        /// Codes registered up front in every controller's map. GetButtonState with any other code
        /// throws until a button message for that code has created its state.
        /// </summary>
        public static int[]     kButtonCode = new int[] { 16, 13, 4, 262144, 8 };


        private class EditorController {
            public int Index;
            public Dictionary<int, EditorDebuggerButtonState> ButtonStateMap = new Dictionary<int, EditorDebuggerButtonState>();
            public EditorDebuggerTouchPadState touchpadState = new EditorDebuggerTouchPadState();
            /// <summary>
            /// kButtonCode is static, so it is already set when the instance field initializers
            /// above construct these controllers.
            /// </summary>
            public EditorController() {
                ButtonStateMap.Clear();
                for (int i = 0; i < EditorDebugger.kButtonCode.Length; i++) {
                    var btn = EditorDebugger.kButtonCode[i];
                    ButtonStateMap.Add(btn, new EditorDebuggerButtonState());
                }
            }


        }

        /// <summary>
        /// Button flags that stay set for a short time: each setter stamps the frame, and
        /// OnFrameEndUpdate clears a flag once a frame has passed since that stamp.
        /// </summary>
        private class EditorDebuggerButtonState : I_ButtonState {
            private bool m_IsDown;
            private bool m_IsUp;

            private float m_PressDownTime;
            private float m_releaseUpTime;

            private int m_PressDownFrame;
            private int m_ReleaseUpFrame;
            private int m_SingleTapFrame;
            private int m_DoubleTapFrame;
            private int m_LongHeldFrame;


            private bool m_IsTap;
            private bool m_IsDoubleTap;
            private bool m_IsLongHeldDown;

            /// <summary>
            /// Setting true records the time and frame. Setting false records nothing.
            /// </summary>
            public bool IsDown {
                get {
                    return m_IsDown;
                }

                set {
                    m_IsDown = value;
                    if (value) {
                        m_PressDownTime  = Time.time;
                        m_PressDownFrame = Time.frameCount;
                    }
                }
            }
            /// <summary>
            /// True while the last press time is later than the last release. Both start at 0, so
            /// the result starts false. A press and release with the same Time.time also read
            /// false.
            /// </summary>
            public bool IsPressed {
                get {
                    return m_PressDownTime > m_releaseUpTime;
                }
                set {
                }
            }

            public bool IsUp {
                get {
                    return m_IsUp;
                }

                set {
                    m_IsUp = value;
                    if (value) {
                        m_releaseUpTime  = Time.time;
                        m_ReleaseUpFrame = Time.frameCount;
                    }
                }
            }

            public bool IsTap {
                get {
                    return m_IsTap;
                }

                set {
                    m_IsTap = value;
                    if (value) {
                        m_SingleTapFrame = Time.frameCount;
                    }
                }
            }

            public bool IsDoubleTap {
                get {
                    return m_IsDoubleTap;
                }

                set {
                    m_IsDoubleTap = value;
                    if (value) {
                        m_DoubleTapFrame = Time.frameCount;
                    }
                }
            }

            public bool IsLongHeldDown {
                get {
                    return m_IsLongHeldDown;
                }

                set {
                    m_IsLongHeldDown = value;
                    if (value) {
                        m_LongHeldFrame = Time.frameCount;
                    }
                }
            }

            /// <summary>
            /// Runs at end of frame. A flag set in frame 10 survives the end of frame 10
            /// (difference 0) and is cleared at the end of frame 11 (difference 1), so readers see
            /// it in frames 10 and 11.
            /// </summary>
            public void OnFrameEndUpdate() {
                if (m_IsDown && Time.frameCount - m_PressDownFrame >= 1) {
                    m_IsDown = false;
                }

                if (m_IsUp && Time.frameCount - m_ReleaseUpFrame >= 1) {
                    m_IsUp = false;
                }
                if (m_IsTap && Time.frameCount - m_SingleTapFrame >= 1) {
                    m_IsTap = false;
                }

                if (m_IsDoubleTap && Time.frameCount - m_DoubleTapFrame >= 1) {
                    m_IsDoubleTap = false;
                }

                if (m_IsLongHeldDown && Time.frameCount - m_LongHeldFrame >= 1) {
                    m_IsLongHeldDown = false;
                }
            }
        }

        private class EditorDebuggerTouchPadState : I_TouchPadState {
            public bool IsPressing { get; set; }
            public Vector2 TouchPadPointer { get; set; }
        }

        /// <summary>
        /// Sends XimmerseControllerSystem input reads to this object. The Controllers array is
        /// built here in Awake, before any button message can index it.
        /// </summary>
        void InitializeEditorRemoteInputSystem() {

            XimmerseControllerSystem.UseExternalControllerDataSource = true;
            XimmerseControllerSystem.externalControllerSystemDataSource = this;
            Controllers = new[] { Controller01, Controller02, Controller03, Controller04 };

            StartCoroutine(OnEOF_Update());
        }

        /// <summary>
        /// WaitForEndOfFrame resumes after rendering, so every reader in the frame has seen the
        /// flags before any expire. The coroutine walks all four controllers and every state in
        /// them.
        /// </summary>
        IEnumerator OnEOF_Update() {
            var eof = new WaitForEndOfFrame();
            while (true) {
                yield return eof;
                for(int i = 0; i < Controllers.Length; i++) {
                    foreach (EditorDebuggerButtonState item in Controllers[i].ButtonStateMap.Values) {
                        item.OnFrameEndUpdate();
                    }
                }
                
            }
        }

        #region ExternalInput

        /// <summary>
        /// Throws KeyNotFoundException for a code not yet in the controller's map.
        /// </summary>
        I_ButtonState I_ExternalControllerSystemDataSource.GetButtonState(int ControllerIndex, int ButtonCode) {
            return Controllers[ControllerIndex].ButtonStateMap[ButtonCode];
        }

        I_TouchPadState I_ExternalControllerSystemDataSource.GetTouchpadState(int ControllerIndex) {
            return Controllers[ControllerIndex].touchpadState;
        }

        /// <summary>
        /// A button code not yet known creates a new state. Message flags only ever set states to
        /// true; clearing is left to the end-of-frame pass. ControllerIndex must be 0 to 3.
        /// </summary>
        [TiNetMessageCallback(kMessageCode.SyncButtonEvent)]
        public static void OnSyncControllerButtonEventMessage(TiNetMessage message, IPEndPoint endPoint) {
            var msg = message as SyncControllerButtonEventMessage;
            var controllerState = instance.Controllers[msg.ControllerIndex];
            EditorDebuggerButtonState state;
            if(!controllerState.ButtonStateMap.TryGetValue(msg.ButtonCode, out state)) {
                state = new EditorDebuggerButtonState();
                controllerState.ButtonStateMap.Add(msg.ButtonCode, state);
                Debug.LogFormat("Receive new button : {0}, create new state for this button code.", msg.ButtonCode);
            }

            if (msg.IsPressingDown) {
                state.IsDown = true;
            }
            if (msg.IsReleaseUp) {
                state.IsUp = true;
            }
            if (msg.IsDoubleTap) {
                state.IsDoubleTap = true;
            }
            if (msg.IsTap) {
                state.IsTap = true;
            }
            if (msg.IsLongHeld) {
                state.IsLongHeldDown = true;
            }
        }
        #endregion
        #endregion
    }
}
