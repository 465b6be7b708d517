/*
 * Packs the AR camera's local pose and both controllers' world poses for one frame into a message.
 * The frame index comes first, then each pose as position and rotation, in the order camera, left,
 * right. Reading must follow exactly that order, or the values land in the wrong fields.
 */
using Ximmerse.RhinoX;
using UnityEngine;

namespace RhinoXDebugger.UnityNetworking
{
    [Message(kMessageCode.SyncARRigObjectsPose)]
    public class SyncARObjectRigMessage : TiNetMessage
    {
        public uint frameIndex;
        public Pose ARCameraLocalPose;
        public Pose LeftControllerWorldPose;
        public Pose RightControllerWorldPose;

        public override void OnSerialize()
        {
            // The frame index goes out as an int and is cast back to uint on reading, so values
            // above int.MaxValue still come back unchanged.
            this.WriteInt((int)frameIndex);
            this.WriteVector3(ARCameraLocalPose.position);
            this.WriteQuaternion(ARCameraLocalPose.rotation);
            this.WriteVector3(LeftControllerWorldPose.position);
            this.WriteQuaternion(LeftControllerWorldPose.rotation);
            this.WriteVector3(RightControllerWorldPose.position);
            this.WriteQuaternion(RightControllerWorldPose.rotation);
        }

        public override void OnDeserialize()
        {
            frameIndex = (uint)this.ReadInt();
            ARCameraLocalPose.position = ReadVector3();
            ARCameraLocalPose.rotation = ReadQuaternion();
            LeftControllerWorldPose.position = ReadVector3();
            LeftControllerWorldPose.rotation = ReadQuaternion();
            RightControllerWorldPose.position = ReadVector3();
            RightControllerWorldPose.rotation = ReadQuaternion();
        }
    }
}
