using Ximmerse.RhinoX;
using UnityEngine;

namespace RhinoXDebugger.UnityNetworking
{
    [Message(81)]
    public class SyncARObjectRigMessage : TiNetMessage
    {
        public uint frameIndex;
        public Pose ARCameraLocalPose;
        public Pose LeftControlelrWorldPose;
        public Pose RightControlelrWorldPose;

        public override void OnSerialize()
        {
            // Write order must match OnDeserialize exactly. Both controllers use the same pose
            // layout, so swapping their order would silently swap left and right.
            this.WriteInt((int)frameIndex);
            this.WriteVector3(ARCameraLocalPose.position);
            this.WriteQuaternion(ARCameraLocalPose.rotation);
            this.WriteVector3(LeftControlelrWorldPose.position);
            this.WriteQuaternion(LeftControlelrWorldPose.rotation);
            this.WriteVector3(RightControlelrWorldPose.position);
            this.WriteQuaternion(RightControlelrWorldPose.rotation);
        }

        public override void OnDeserialize()
        {
            frameIndex = (uint)this.ReadInt();
            ARCameraLocalPose.position = ReadVector3();
            ARCameraLocalPose.rotation = ReadQuaternion();
            LeftControlelrWorldPose.position = ReadVector3();
            LeftControlelrWorldPose.rotation = ReadQuaternion();
            RightControlelrWorldPose.position = ReadVector3();
            RightControlelrWorldPose.rotation = ReadQuaternion();
        }
    }
}
