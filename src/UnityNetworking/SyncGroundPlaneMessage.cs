/*
 * Describes one tracked ground plane by its id and world pose, with isDeleted marking that the
 * plane is gone. The fields are written and read in the same order.
 */
using Ximmerse.RhinoX;
using UnityEngine;

namespace RhinoXDebugger.UnityNetworking
{
    [Message(kMessageCode.SyncGroundPlaneProperties)]
    public class SyncGroundPlaneMessage : TiNetMessage
    {
        public int TrackableId;
        public Pose WorldPose;
        public bool isDeleted;

        public override void OnDeserialize()
        {
            TrackableId = this.ReadInt();
            WorldPose.position = this.ReadVector3();
            WorldPose.rotation = this.ReadQuaternion();
            isDeleted = this.ReadBool();
        }

        public override void OnSerialize()
        {
            this.WriteInt(TrackableId);
            this.WriteVector3(WorldPose.position);
            this.WriteQuaternion(WorldPose.rotation);
            this.WriteBool(isDeleted);
        }

        /// <summary>
        /// Returns every field to its default, so after a reset the message holds no earlier
        /// plane's id, pose or deletion flag.
        /// </summary>
        protected override void OnReset()
        {
            base.OnReset();
            TrackableId = 0;
            WorldPose = new Pose();
            isDeleted = false;
        }

    }
}
