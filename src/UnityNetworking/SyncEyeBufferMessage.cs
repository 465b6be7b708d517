/*
 * Carries a pair of per-eye image byte buffers with their shared width, height and frame index,
 * written in that order: index, size, left buffer, right buffer. Reset clears both buffers, sets
 * frameIndex to -1 and sets the size to 0, so no earlier frame's data stays behind.
 */
using Ximmerse.RhinoX;
using UnityEngine;



namespace RhinoXDebugger.UnityNetworking
{
    /// <summary>
    /// Sync eye sequence image.
    /// </summary>
    [Message(kMessageCode.SyncEyeBufferMessage)]
    public class SyncEyeBufferMessage : TiNetMessage
    {
        public byte[] leftEyeBuffer;
        public byte[] rightEyeBuffer;
        /// <summary>
        /// Stored as ushort, so each dimension can be at most 65535.
        /// </summary>
        public ushort width,height;
        /// <summary>
        /// Index of the current frame.
        /// </summary>
        public int frameIndex;

        public override void OnDeserialize()
        {
            frameIndex = this.ReadInt();
            width = this.ReadUShort();
            height = this.ReadUShort();
            // The buffers are read after the size fields because they were written after them;
            // swapping either side's order would misread the stream.
            leftEyeBuffer = this.ReadBytes();
            rightEyeBuffer = this.ReadBytes();
        }

        public override void OnSerialize()
        {
            this.WriteInt(frameIndex);
            this.WriteUShort(width);
            this.WriteUShort(height);
            this.WriteBytes(leftEyeBuffer);
            this.WriteBytes(rightEyeBuffer);
        }

        internal override void Reset()
        {
            base.Reset();
            leftEyeBuffer = null;
            rightEyeBuffer = null;
            frameIndex = -1;
            this.width = this.height = 0;
        }
    }
}
