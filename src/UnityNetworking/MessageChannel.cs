/*
 * Three message channel kinds with fixed numeric values 0, 1 and 2.
 */
namespace RhinoXDebugger.UnityNetworking
{
    public enum MessageChannel
    {
        Broadcast = 0,
        Reliable = 1,
        Unreliable = 2
    }
}
