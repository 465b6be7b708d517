/*
 * Tests code that both sides share, without a Peer: message serialization and pooling, the
 * eye-frame byte layout and its size checks, the awaitables that resume on the player loop, and
 * the pointer-down logger. The pure data tests run without starting the loop. The others start an
 * empty scene on the editor platform, clearing the log first, and drive frames through Sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using RhinoXDebugger.Asyncoroutine;
using RhinoXDebugger.UnityNetworking;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace RhinoXDebugger.Tests
{
    public class SharedTests : IDisposable
    {
        public void Dispose() => PlayerLoop.Stop();

        static void StartEmptyScene() => PlayerLoop.Start(RuntimePlatform.LinuxEditor, () => Sides.log.Clear(), typeof(EditorDebugger).Assembly);

        static T RoundTrip<T>(T message) where T : TiNetMessage, new()
        {
            var data = TiNetUtility.Serialize(message);
            var copy = new T();
            // Deserialize is given the data from offset 2 onward, leaving out the two leading
            // bytes that Serialize adds. The copy then has to match the original field for field.
            copy.Deserialize(data, 2, data.Length - 2);
            Assert.Equivalent(message, copy, strict: true);
            return copy;
        }

        [Fact]
        public void EveryMessageRoundTripsAndReusedMessagesComeBackCleared()
        {
            var pose = new Pose(new Vector3(1, 2, 3), Quaternion.Euler(10, 20, 30));
            // uint.MaxValue - 1 checks that the frame index survives near the top of its range.
            Assert.Equal(uint.MaxValue - 1, RoundTrip(new SyncARCameraRigMessage { frameIndex = uint.MaxValue - 1, ARCameraRigWorldPose = pose }).frameIndex);
            RoundTrip(new SyncARObjectRigMessage { frameIndex = 3, ARCameraLocalPose = pose, LeftControllerWorldPose = new Pose(Vector3.up, Quaternion.identity), RightControllerWorldPose = pose });
            RoundTrip(new SyncControllerButtonEventMessage { ControllerIndex = 1, ButtonCode = 262144, IsReleaseUp = true, IsDoubleTap = true });
            RoundTrip(new SyncEyeBufferMessage { frameIndex = 9, width = 640, height = 720, leftEyeBuffer = new byte[] { 1, 2 }, rightEyeBuffer = new byte[0] });
            RoundTrip(new SyncGroundPlaneMessage { TrackableId = 7, WorldPose = pose, isDeleted = true });
            RoundTrip(new Ack_TransformDataMessage { name = "rig", packetIndex = 65535 });

            // GetMessage hands back a pooled instance. After one fetch is changed, the next fetch
            // of that type has to equal a freshly constructed message, so a message is reset when
            // reused.
            var plane = TiNetUtility.GetMessage<SyncGroundPlaneMessage>();
            plane.TrackableId = 7;
            plane.isDeleted = true;
            Assert.Equivalent(new SyncGroundPlaneMessage(), TiNetUtility.GetMessage<SyncGroundPlaneMessage>(), strict: true);
            var eye = TiNetUtility.GetMessage<SyncEyeBufferMessage>();
            eye.frameIndex = 9;
            eye.leftEyeBuffer = new byte[1];
            eye = TiNetUtility.GetMessage<SyncEyeBufferMessage>();
            // A reset eye-buffer message has a frame index of -1, not 0, and a null buffer.
            Assert.Equal(-1, eye.frameIndex);
            Assert.Null(eye.leftEyeBuffer);
            TiNetUtility.GetMessage<SyncControllerButtonEventMessage>().IsPressingDown = true;
            Assert.False(TiNetUtility.GetMessage<SyncControllerButtonEventMessage>().IsPressingDown);
        }

        [Fact]
        public void EyeBufferFramesKeepTheirLayoutAndComeBackToThePoolCleared()
        {
            var frame = EyeBufferFrame.GetFrame();
            frame.Serialize(7, 2, 3, new byte[] { 1, 2 }, new byte[] { 3 });
            // Expected bytes for frame 7, size 2x3, left {1,2}, right {3}: the frame index as four
            // little-endian bytes, width and height as two bytes each, then each eye as a
            // four-byte length followed by its bytes. That makes 19 bytes in all.
            Assert.Equal(new byte[] { 7, 0, 0, 0, 2, 0, 3, 0, 2, 0, 0, 0, 1, 2, 1, 0, 0, 0, 3 }, frame.FrameDataBuffer.Take(frame.serializationLength));
            EyeBufferFrame.ReturnFrame(frame);
            // A returned frame is the next one handed out, with its length zeroed and its whole
            // buffer cleared.
            Assert.Same(frame, EyeBufferFrame.GetFrame());
            Assert.Equal(0, frame.serializationLength);
            Assert.True(frame.FrameDataBuffer.All(b => b == 0));
        }

        [Fact]
        public void DeserializeRejectsABadSizeAndAStreamInflatingPastTheBound()
        {
            var frame = new EyeBufferFrame();
            Texture2D left = new Texture2D(1, 1, TextureFormat.RGB24, false), right = new Texture2D(1, 1, TextureFormat.RGB24, false);
            // A width of 0 is refused.
            frame.Serialize(1, 0, 4, new byte[0], new byte[0]);
            Assert.Throws<InvalidDataException>(() => frame.Deserialize(frame.FrameDataBuffer, out _, out _, out _, left, right));

            var zipped = new MemoryStream();
            // 100000 zero bytes compress to a small stream. For a 1x1 frame, the inflated size
            // exceeds the bound, so Deserialize throws instead of filling the texture.
            using (var gzip = new GZipStream(zipped, CompressionMode.Compress))
                gzip.Write(new byte[100000]);
            frame.Serialize(1, 1, 1, zipped.ToArray(), zipped.ToArray());
            var refused = Assert.Throws<InvalidDataException>(() => frame.Deserialize(frame.FrameDataBuffer, out _, out _, out _, left, right));
            Assert.Contains("exceeds", refused.Message);
        }

        [Fact]
        public void AwaitsResumeOnTheLoopsThreadAtTheirFrameOrTime()
        {
            StartEmptyScene();
            var main = Environment.CurrentManagedThreadId;
            var steps = new List<string>();
            // Resumes one frame later, as a coroutine that yields null.
            IEnumerator Coroutine()
            {
                yield return null;
                steps.Add("coroutine");
            }
            async Task Run()
            {
                var frame = Time.frameCount;
                await new WaitForNextFrame();
                steps.Add($"frame +{Time.frameCount - frame} on {Environment.CurrentManagedThreadId}");
                var time = Time.time;
                await new WaitForGameTime(0.2f);
                steps.Add(Time.time - time >= 0.2f ? "time" : "early");
                await Coroutine();
                await Task.Run(async () =>
                {
                    await new WaitForMainThread();
                    steps.Add($"main on {Environment.CurrentManagedThreadId}");
                });
            }
            // The expected order is: resumed on the next frame on this thread, then after at least
            // 0.2 s of game time, then after the coroutine, and finally back on this thread from a
            // thread-pool task.
            var task = Run();
            Sides.Until(() => task.IsCompleted);
            Assert.Null(task.Exception);
            Assert.Equal(new[] { $"frame +1 on {main}", "time", "coroutine", $"main on {main}" }, steps);
        }

        [Fact]
        public void AJobWaitEndsAtItsFrameLimitAndATaskCoroutineRethrowsItsFault()
        {
            StartEmptyScene();
            // The task never completes, so only the frame limit of 3 can end the wait, and it ends
            // exactly three frames after starting.
            var never = new JobHandle(new TaskCompletionSource().Task);
            var frame = Time.frameCount;
            async Task WaitJob() => await never.GetAwaiter(3);
            var job = WaitJob();
            Sides.Until(() => job.IsCompleted);
            Assert.Equal(3, Time.frameCount - frame);

            var fault = new InvalidOperationException();
            // The fault comes back nested two levels under the awaiting task's exception.
            async Task Rethrow() => await Task.FromException(fault).AsCoroutine();
            var task = Rethrow();
            Sides.Until(() => task.IsCompleted);
            Assert.Same(fault, task.Exception.InnerException.InnerException);
        }

        [Fact]
        public void OnPointerDownLogsTheObjectsName()
        {
            StartEmptyScene();
            // The handler is called directly, without an event system, and logs the object's name.
            IPointerDownHandler handler = new GameObject("Button", typeof(OnPointerDown)).GetComponent<OnPointerDown>();
            handler.OnPointerDown(new PointerEventData());
            Assert.True(Sides.Logged("On Pointer Down : Button"));
        }
    }
}
