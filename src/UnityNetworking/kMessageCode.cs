/*
 * Numbers message kinds as 16-bit codes, starting at 80.
 */
namespace RhinoXDebugger.UnityNetworking
{
    public enum kMessageCode : short
    {
        // Messages
        SyncEyeBufferMessage = 80,

        // Headset ARRig
        SyncARRigObjectsPose = 81,
        /// <summary>
        /// Implicit values continue from 81, so this is 82, then 83 and 84; inserting a member here
        /// shifts every later code.
        /// </summary>
        SyncARCameraRigPose,
        SyncGroundPlaneProperties,

        SyncButtonEvent
    }
}
