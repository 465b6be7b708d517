/*
 * Holds debugger configuration as a ScriptableObject asset and exposes one shared instance through
 * the static globalSetting property. Before the first scene loads, Initialize fills that property
 * from an asset named RhinoXDebuggerGlobalSetting in a Resources folder, so code that reads it
 * during scene startup sees the loaded values.
 */
using UnityEngine;
using System.IO.Compression;

namespace RhinoXDebugger {

[CreateAssetMenu(menuName = "RhinoX Debugger/Global setting", fileName =  "RhinoXDebuggerGlobalSetting")]
public class DebuggerGlobalSetting : ScriptableObject {
    public static DebuggerGlobalSetting globalSetting {get; private set;}

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void Initialize() {
        // Resources.Load returns null when no asset with this name sits under a Resources folder,
        // which leaves globalSetting null for every reader.
        globalSetting = Resources.Load<DebuggerGlobalSetting>("RhinoXDebuggerGlobalSetting");
    }

    /// <summary>
    /// Min, and the Range attributes below, only clamp values edited in the Inspector; assignments
    /// made from code are not limited.
    /// </summary>
    [Min(1000f)]
    public int DiscoveryBroadcastPort               = 4917;
    [Min(1000f)]
    public int ReliablePort                         = 4782;
    [Min(1000f)]
    public int UnreliablePort                       = 5013;

    /// <summary>
    /// Where the headset's discovery beacons go; runs on one machine use 127.255.255.255.
    /// </summary>
    public string DiscoveryBroadcastAddress         = "255.255.255.255";

    [Min(3)]
    public int      ConnectionTimeout               = 10;

    [Range(10, 100)]
    public int      JPEGQuality                     = 45;

    public float    defaultIPD                      = 0.062f;

    [HideInInspector]
    public Vector3  defaultVIOShift                 = new Vector3(0.04f, -0.06074f, -0.08404f);

    [HideInInspector]
    public Vector2Int eyeRenderTextureSize          = new Vector2Int(1280, 1440);

    [Range(0, 1)]
    public float    eyeTextureBufferDownSampleRate  = 1.0f;

    public float    SyncCameraPoseInterval          = 0.017f;

    public int      SyncCameraTextureFPS            = 10;

    [HideInInspector]
    public FrustumPlanes viewFrustum = new FrustumPlanes{
        zNear       = 0.1f,
        zFar        = 1000f,
        bottom      = -0.08588885f,
        top         = 0.07348122f,
        left        = -0.07968502f,
        right       = 0.07968502f
    };

    public CompressionLevel compressionLevel;
}
}
