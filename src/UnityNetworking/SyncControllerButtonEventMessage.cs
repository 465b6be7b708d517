/*
 * Transfers one controller button snapshot: which controller, which button code, and six state
 * flags. The fields are written and read in the same order. ToString shows them with the code cast
 * back to a RhinoXButton name.
 */
using Ximmerse.RhinoX;
using UnityEngine;
namespace RhinoXDebugger.UnityNetworking
{
    [Message(kMessageCode.SyncButtonEvent)]
    public class SyncControllerButtonEventMessage : TiNetMessage
    {
        /// <summary>
        /// A single byte, so only indices from 0 to 255 can be sent.
        /// </summary>
        public byte ControllerIndex;
        /// <summary>
        /// Holds a RhinoXButton value as a plain int for the wire; ToString casts it back.
        /// </summary>
        public int ButtonCode;
        public bool IsPressingDown;
        public bool IsReleaseUp;
        public bool IsPressing;
        public bool IsTap;
        public bool IsDoubleTap;
        public bool IsLongHeld;

        public override void OnDeserialize()
        {
            this.ControllerIndex = this.ReadByte();
            this.ButtonCode = this.ReadInt();
            this.IsPressingDown = this.ReadBool();
            this.IsReleaseUp = this.ReadBool();
            this.IsPressing = this.ReadBool();
            this.IsTap = this.ReadBool();
            this.IsDoubleTap = this.ReadBool();
            this.IsLongHeld = this.ReadBool();
        }

        public override void OnSerialize()
        {
            this.WriteByte(this.ControllerIndex);
            this.WriteInt(this.ButtonCode);
            this.WriteBool(this.IsPressingDown);
            this.WriteBool(this.IsReleaseUp);
            this.WriteBool(this.IsPressing);
            this.WriteBool(this.IsTap);
            this.WriteBool(this.IsDoubleTap);
            this.WriteBool(this.IsLongHeld);
        }

        public override string ToString()
        {
            // The labels list IsDoubleTap before IsTap, unlike the field order, but the arguments
            // follow the same order, so each label still matches its own value.
            return string.Format("Controller Index: {0}, Button Code: {1} , IsPressingDown : {2}, Is ReleaseUp: {3}, IsPressing : {4}, IsDoubleTap: {5}, IsTap: {6}, IsLongHeld: {7}", this.ControllerIndex, (RhinoXButton)this.ButtonCode, this.IsPressingDown, this.IsReleaseUp, this.IsPressing, this.IsDoubleTap, this.IsTap, this.IsLongHeld);
        }
    }
}
