/*
 * Checks the headset side in two ways. First, the settings asset is already loaded before the
 * scene is built on the device platform. Second, the proxy appears only when started as the
 * headset, with eye quads and an active discovery beacon.
 */
using System;
using RhinoXDebugger.UnityNetworking;
using UnityEngine;
using Ximmerse.RhinoX;
using Xunit;

namespace RhinoXDebugger.Tests
{
    public class HeadsetTests : IDisposable
    {
        public void Dispose() => PlayerLoop.Stop();

        [Fact]
        public void SettingsComeFromTheAssetBeforeTheSceneLoads()
        {
            DebuggerGlobalSetting loaded = null;
            // The before-scene callback captures globalSetting, which shows the asset is already
            // loaded at that point.
            PlayerLoop.Start(RuntimePlatform.Android, () => loaded = DebuggerGlobalSetting.globalSetting, typeof(EditorDebugger).Assembly);
            Assert.Equal("RhinoXDebuggerGlobalSetting", loaded.name);
            Assert.Equal("255.255.255.255", loaded.DiscoveryBroadcastAddress);
            Assert.Equal(4782, loaded.ReliablePort);
        }

        [Fact]
        public void TheProxyStartsOnTheDeviceOnlyWithEyeQuadsAndABeacon()
        {
            Sides.Start("editor");
            Sides.Frames(1);
            Assert.Null(UnityEngine.Object.FindObjectOfType<RhinoXDebuggerProxy>());

            Sides.Start("headset");
            Sides.Frames(2);
            var proxy = UnityEngine.Object.FindObjectOfType<RhinoXDebuggerProxy>();
            Assert.Same(RXController.GetController(ControllerIndex.RightController), proxy.RightController);
            Assert.Null(UnityEngine.Object.FindObjectOfType<EditorDebugger>());
            var quad = ARCamera.Instance.RightEyeNode.GetChild(0);
            Assert.Equal(2, quad.gameObject.layer);
            Assert.NotNull(quad.GetComponent<MeshFilter>().sharedMesh);
            Assert.True(TiNet.Instance.BroadcastDiscovery);
            Assert.Equal("127.255.255.255", TiNet.Instance.BroadcastAddress);
        }
    }
}
