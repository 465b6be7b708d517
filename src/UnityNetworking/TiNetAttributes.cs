using System;

namespace RhinoXDebugger.UnityNetworking
{
    // Gives a TiNetMessage subclass its wire code.
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class MessageAttribute : Attribute
    {
        public readonly short code;

        public MessageAttribute(short code)
        {
            this.code = code;
        }

        public MessageAttribute(kMessageCode code) : this((short)code)
        {
        }
    }

    // Marks a static method `void X(TiNetMessage message, IPEndPoint endPoint)` of a
    // TiNetMessageHandler class as a receiver of the messages with this code.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class TiNetMessageCallbackAttribute : Attribute
    {
        public readonly short code;

        public TiNetMessageCallbackAttribute(short code)
        {
            this.code = code;
        }

        public TiNetMessageCallbackAttribute(kMessageCode code) : this((short)code)
        {
        }
    }

    // Marker: only classes implementing it are searched for [TiNetMessageCallback] methods.
    public interface TiNetMessageHandler
    {
    }
}
