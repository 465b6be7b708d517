/*
 * Carries one frame's world pose of the AR camera rig as the frame index, the position and then
 * the rotation. OnDeserialize must read them back in that same order.
 */
using Ximmerse.RhinoX;
using UnityEngine;

namespace RhinoXDebugger.UnityNetworking
{
    [Message(kMessageCode.SyncARCameraRigPose)]
    public class SyncARCameraRigMessage : TiNetMessage
    {
        public uint frameIndex;
        public Pose ARCameraRigWorldPose;

        public override void OnSerialize()
        {
            // The uint travels as an int, and the two casts give back the same value: 4000000000
            // is sent as -294967296 and read back as 4000000000.
            this.WriteInt((int)frameIndex);
            this.WriteVector3(ARCameraRigWorldPose.position);
            this.WriteQuaternion(ARCameraRigWorldPose.rotation);
        }

        public override void OnDeserialize()
        {
            frameIndex = (uint)this.ReadInt();
            ARCameraRigWorldPose.position = ReadVector3();
            ARCameraRigWorldPose.rotation = ReadQuaternion();
        }
    }
}
