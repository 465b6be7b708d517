/*
 * Drives the editor side of the debugger on this thread's player loop and, where a headset is
 * needed, a Peer that runs the headset side on its own thread and load context. Each test builds
 * the editor scene through Sides.Start, advances frames with Sides.Frames or Sides.Until, and
 * reads results in one of two places: from EditorDebugger.instance and engine objects on this
 * side, or from strings the headset returns through Peer.Call. The connection tests share the
 * Connect helper, which has to run after the Peer exists so that its beacon can be discovered.
 * Dispose stops the loop after every test.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using RhinoXDebugger.UnityNetworking;
using UnityEngine;
using Ximmerse.RhinoX;
using Xunit;

namespace RhinoXDebugger.Tests
{
    /// <summary>The editor side on this thread; the headset, where one is needed, as a Peer.</summary>
    public class EditorTests : IDisposable
    {
        /// <summary>
        /// Read on each access rather than cached, so it follows whatever instance the current
        /// scene run has set.
        /// </summary>
        static EditorDebugger Editor => EditorDebugger.instance;

        public void Dispose() => PlayerLoop.Stop();

        /// <summary>
        /// Flattens the matrix row by row, where index i is row i / 4 and column i % 4 (index 11 is
        /// row 2, column 3). Assertions therefore compare all 16 entries as exact floats.
        /// </summary>
        static float[] Elements(Matrix4x4 m) => Enumerable.Range(0, 16).Select(i => m[i / 4, i % 4]).ToArray();

        /// <summary>Waits for the headset's beacon and connects to it by index.</summary>
        static void Connect(Func<Task> connectsTo)
        {
            // ConnectsTo(0) picks a node by its index into peerNodes, so the call is held in a
            // delegate until discovery has listed exactly one node.
            Sides.Until(() => Editor.peerNodes.Count == 1);
            var task = connectsTo();
            // Steps frames until the connect task finishes, then checks both the overall
            // connection state and the node's own flag.
            Sides.Until(() => task.IsCompleted);
            Assert.Equal(ConnectionState.Connected, Editor.connectionState);
            Assert.True(Editor.peerNodes[0].isConnected);
        }

        [Fact]
        public void StartMountsEyeCamerasWithTheSettingsProjectionAndRoutesInputToItself()
        {
            Sides.Start("editor");
            Sides.Frames(1);
            var setting = DebuggerGlobalSetting.globalSetting;
            var eye = Editor.leftEye;
            // Each eye camera sits two levels under the AR camera. The middle transform carries
            // defaultVIOShift, and each eye is offset by the full defaultIPD: negative for the
            // left eye, positive for the right.
            Assert.Same(ARCamera.Instance.transform, eye.transform.parent.parent);
            Assert.Equal(setting.defaultVIOShift, eye.transform.parent.localPosition);
            Assert.Equal(new Vector3(-setting.defaultIPD, 0, 0), eye.transform.localPosition);
            Assert.Equal(new Vector3(setting.defaultIPD, 0, 0), Editor.rightEye.transform.localPosition);
            Assert.Equal(-2f, Editor.rightEye.depth);
            Assert.Equal(setting.eyeRenderTextureSize, new Vector2Int(eye.targetTexture.width, eye.targetTexture.height));
            var f = setting.viewFrustum;
            // The expected projection is built from the setting's frustum with the same
            // Perspective function, then compared against both the right eye and the AR camera
            // itself.
            var projection = Elements(EditorDebugger.Perspective(f.left, f.right, f.bottom, f.top, f.zNear, f.zFar));
            Assert.Equal(projection, Elements(Editor.rightEye.projectionMatrix));
            Assert.Equal(projection, Elements(ARCamera.Instance.GetComponent<Camera>().projectionMatrix));
            Assert.Same(Editor, XimmerseControllerSystem.externalControllerSystemDataSource);
            Assert.Equal("RhinoX Debugger", TiNet.Instance.FilterWord);
        }

        [Fact]
        public void PerspectiveIsOffAxis()
        {
            // With l=0, r=2, b=-1, t=3, n=1, f=3 the terms come out as follows: 2n/(r-l)=1,
            // (r+l)/(r-l)=1, 2n/(t-b)=0.5, (t+b)/(t-b)=0.5, -(f+n)/(f-n)=-2, -2fn/(f-n)=-3, and -1
            // sits at row 3, column 2. The non-zero third-column terms in rows 0 and 1 are what
            // make the frustum off-axis.
            var m = EditorDebugger.Perspective(0f, 2f, -1f, 3f, 1f, 3f);
            Assert.Equal(new[] { 1f, 0, 1, 0, 0, 0.5f, 0.5f, 0, 0, 0, -2, -3, 0, 0, -1, 0 }, Elements(m));
        }

        [Fact]
        public void DiscoveryListsTheHeadsetAndDropsItWhenSilent()
        {
            Sides.Start("editor");
            // kDropNodeTimeout is static, so it is lowered here and put back to 5 in the finally
            // block; otherwise the change would carry into later tests.
            EditorDebugger.kDropNodeTimeout = 2;
            try
            {
                using (var headset = new Peer("headset"))
                {
                    Sides.Until(() => Editor.peerNodes.Count == 1);
                    // NodeID is read on the headset's own thread through Call, and the tag
                    // identifies the beacon as the proxy's.
                    Assert.Equal((int)headset.Call("NodeID"), Editor.peerNodes[0].NodeID);
                    Assert.Equal("RhinoXDebuggerProxy", Editor.peerNodes[0].Tag);
                }
                // Timing starts when the Peer is disposed and its beacon goes quiet. With the
                // timeout at 2, the node has to stay listed for more than a second of game time
                // before it is dropped.
                var silentSince = Time.time;
                Sides.Until(() => Editor.peerNodes.Count == 0);
                Assert.True(Time.time - silentSince > 1f);
            }
            finally
            {
                EditorDebugger.kDropNodeTimeout = 5;
            }
        }

        [Fact]
        public void ConnectsByIndexAndAddressAndTheHeadsetSeesTheDisconnect()
        {
            Sides.Start("editor");
            Sides.Frames(1);
            // A white left-eye background makes the headset's middle pixel non-black once an
            // editor frame arrives. A LeftEye string ending in " 0,0,0" therefore means no editor
            // frame is being shown.
            Editor.leftEye.backgroundColor = Color.white;
            using var headset = new Peer("headset");
            Connect(() => Editor.ConnectsTo(0));
            Sides.Until(() => !((string)headset.Call("LeftEye")).EndsWith(" 0,0,0"));

            // Disconnect changes state on this side at once, while the headset is polled until it
            // notices; its left eye then goes back to black.
            Editor.Disconnect();
            Assert.Equal(ConnectionState.Disconnected, Editor.connectionState);
            Assert.False(Editor.peerNodes[0].isConnected);
            Sides.Until(() => !(bool)headset.Call("Connected"));
            Assert.EndsWith(" 0,0,0", (string)headset.Call("LeftEye"));

            // Reconnecting by loopback address reaches the same Peer, and frames flow again.
            Connect(() => Editor.ConnectsTo("127.0.0.1"));
            Sides.Until(() => !((string)headset.Call("LeftEye")).EndsWith(" 0,0,0"));
        }

        [Fact]
        public void ConnectingWhereNothingAnswersFailsAfterTheTimeout()
        {
            // The timeout is set in the before callback, which runs after the settings load but
            // before the scene is built, so the editor starts with it. Nothing in this test
            // listens on 127.0.0.2.
            Sides.Start("editor", () => DebuggerGlobalSetting.globalSetting.ConnectionTimeout = 1);
            Sides.Frames(1);
            var task = Editor.ConnectsTo("127.0.0.2");
            Sides.Until(() => task.IsCompleted);
            Assert.Equal(ConnectionState.Disconnected, Editor.connectionState);
            // The failure has to come no sooner than the one-second timeout, measured in game
            // time, and has to be logged.
            Assert.True(Time.time > 1f);
            Assert.True(Sides.Logged("Debugger connection fail"));
        }

        [Theory]
        [InlineData(1f, "64x72")]
        [InlineData(0.5f, "32x36")]
        public void EyeFramesAreShownOnTheHeadsetAtTheSentSizeAndColour(float downSampleRate, string size)
        {
            // Each case applies a 64x72 eye texture and its own downsample rate before the scene
            // builds. A rate of 1 gives 64x72 on the headset; 0.5 halves each side to 32x36.
            Sides.Start("editor", () =>
            {
                DebuggerGlobalSetting.globalSetting.eyeRenderTextureSize = new Vector2Int(64, 72);
                DebuggerGlobalSetting.globalSetting.eyeTextureBufferDownSampleRate = downSampleRate;
            });
            Sides.Frames(1);
            Editor.leftEye.backgroundColor = new Color32(200, 30, 60, 255);
            using var headset = new Peer("headset");
            Connect(() => Editor.ConnectsTo(0));
            // Waits for a frame of the expected size, then parses the "r,g,b" part that follows
            // the space.
            Sides.Until(() => ((string)headset.Call("LeftEye")).StartsWith(size + " "));
            var colour = ((string)headset.Call("LeftEye")).Split(' ')[1].Split(',').Select(int.Parse);
            // Each channel may differ from 200, 30 and 60 by up to 8 in either direction.
            Assert.All(colour.Zip(new[] { 200, 30, 60 }), c => Assert.InRange(c.First, c.Second - 8, c.Second + 8));
        }

        [Fact]
        public void GroundPlanesAddedMovedAndRemovedReachTheHeadset()
        {
            Sides.Start("editor");
            using var headset = new Peer("headset");
            Connect(() => Editor.ConnectsTo(0));
            // The built scene holds one plane, ID 1 at (0, 0, 1). The headset's list is sorted
            // text, so the order in which planes arrive does not matter.
            Sides.Until(() => (string)headset.Call("GroundPlanes") == "1@(0.00, 0.00, 1.00)");

            var plane = UnityEngine.Object.FindObjectOfType<GroundPlane>();
            plane.transform.position = new Vector3(1, 0, 2);
            // A new GameObject carrying both components and ID 2 is picked up with no further
            // setup and shows up at the origin.
            var added = new GameObject("Added", typeof(TrackableIdentity), typeof(GroundPlane));
            added.GetComponent<TrackableIdentity>().TrackableID = 2;
            Sides.Until(() => (string)headset.Call("GroundPlanes") == "1@(1.00, 0.00, 2.00) 2@(0.00, 0.00, 0.00)");

            // Disabling the component, rather than destroying the object, counts as removing the
            // plane.
            plane.enabled = false;
            PlayerLoop.Step();
            // The frame that sends the delete drops the plane's state on the main thread.
            var states = (IDictionary)typeof(EditorDebugger).GetField("groundPlaneStateMap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Editor);
            Assert.False(states.Contains(plane));
            Sides.Until(() => (string)headset.Call("GroundPlanes") == "2@(0.00, 0.00, 0.00)");

            // Destroying the last plane's object leaves the headset's list as an empty string.
            UnityEngine.Object.Destroy(added);
            Sides.Until(() => (string)headset.Call("GroundPlanes") == "");
        }

        /// <summary>
        /// Counts pose messages this side receives, by message code. The counters are static, so
        /// each test has to zero them before counting.
        /// </summary>
        class PoseCounter : TiNetMessageHandler
        {
            public static int objects, rigs;

            [TiNetMessageCallback(kMessageCode.SyncARRigObjectsPose)]
            static void OnObjects(TiNetMessage message, IPEndPoint endPoint) => objects++;

            [TiNetMessageCallback(kMessageCode.SyncARCameraRigPose)]
            static void OnRig(TiNetMessage message, IPEndPoint endPoint) => rigs++;
        }

        [Fact]
        public void HeadsetPosesMoveTheCameraControllersAndRigAtTheirRates()
        {
            Sides.Start("editor");
            using var headset = new Peer("headset");
            // A 0.25 s pose interval puts an upper bound on how many object-pose messages can
            // arrive over a measured span.
            headset.Call("SetPoseInterval", 0.25f);
            PoseCounter.rigs = 0;
            Connect(() => Editor.ConnectsTo(0));
            // At least one rig pose arrives during connection. The counters are reset after it so
            // that only traffic following a move is measured.
            Sides.Until(() => PoseCounter.rigs > 0);
            PoseCounter.objects = PoseCounter.rigs = 0;
            // With rig false, Move shifts the headset's camera locally and its controllers in
            // world space; the editor's copies are polled until they match.
            headset.Call("Move", 30f, false);
            var camera = ARCamera.Instance.transform;
            Sides.Until(() => camera.localPosition == new Vector3(0, 30, 0));
            Assert.Equal(Quaternion.Euler(30, 0, 0), camera.localRotation);
            Assert.Equal(new Vector3(-30, 0, 0), RXController.GetController(ControllerIndex.LeftController).transform.position);
            Assert.Equal(Quaternion.Euler(0, 0, 30), RXController.GetController(ControllerIndex.RightController).transform.rotation);

            var since = Time.time;
            Sides.Frames(60);
            // Over an elapsed time t, at most t / 0.25 + 2 object messages may arrive, so 1 s
            // allows 6. No rig message comes while the rig stays still.
            Assert.InRange(PoseCounter.objects, 1, (Time.time - since) / 0.25f + 2);
            Assert.Equal(0, PoseCounter.rigs);
            headset.Call("Move", 20f, true);
            // Moving the rig once yields exactly one rig message over the following 30 frames.
            Sides.Until(() => camera.parent.position == new Vector3(20, 0, 0));
            Assert.Equal(Quaternion.Euler(0, 20, 0), camera.parent.rotation);
            Sides.Frames(30);
            Assert.Equal(1, PoseCounter.rigs);
        }

        [Fact]
        public void HeadsetButtonsAreSeenThroughRXInputForAFrameAndUnknownCodesAdded()
        {
            Sides.Start("editor");
            using var headset = new Peer("headset");
            Connect(() => Editor.ConnectsTo(0));
            // Controller 1 pressed on the headset shows up on the editor as RightController and
            // not as the left one.
            headset.Call("Press", (int)RhinoXButton.Trigger, 1);
            Sides.Until(() => RXInput.IsButtonDown(RhinoXButton.Trigger, ControllerIndex.RightController));
            Assert.False(RXInput.IsButtonDown(RhinoXButton.Trigger, ControllerIndex.LeftController));
            // The press reports down, then up, and two frames later down is false again, so down
            // lasts only briefly.
            Sides.Until(() => RXInput.IsButtonUp(RhinoXButton.Trigger, ControllerIndex.RightController));
            Sides.Frames(2);
            Assert.False(RXInput.IsButtonDown(RhinoXButton.Trigger, ControllerIndex.RightController));

            // An unknown button code is injected by calling the static handler directly with a
            // null endpoint. The handler logs the code and registers it, after which RXInput
            // reports it for controller 2.
            var message = TiNetUtility.GetMessage<SyncControllerButtonEventMessage>();
            message.ControllerIndex = 2;
            message.ButtonCode = 99;
            message.IsPressingDown = true;
            EditorDebugger.OnSyncControllerButtonEventMessage(message, null);
            Assert.True(Sides.Logged("Receive new button : 99"));
            Assert.True(RXInput.IsButtonDown((RhinoXButton)99, (ControllerIndex)2));
        }
    }
}
