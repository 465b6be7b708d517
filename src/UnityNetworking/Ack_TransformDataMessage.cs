using RhinoXDebugger.UnityNetworking;
using UnityEngine;

namespace RhinoXDebugger.UnityNetworking
{
    [Message(6)]
    class Ack_TransformDataMessage : TiNetMessage
    {
        public string name;
        /// <summary>
        /// Mark packet index, send back when recieve transform data. client may resending data based on this return value.
        /// </summary>
        public ushort packetIndex;

        public override void OnDeserialize()
        {
            name = this.ReadString();
            packetIndex = this.ReadUShort();
        }

        public override void OnSerialize()
        {
            WriteString(this.name);
            WriteUShort(packetIndex);
        }
    }
}
