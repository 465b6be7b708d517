/*
 * Names the three states of a connection to the other side.
 */
namespace RhinoXDebugger
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
