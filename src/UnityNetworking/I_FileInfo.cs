/*
 * Describes a file as a name plus a read-only list of its bytes.
 */
using System.Collections.Generic;

namespace RhinoXDebugger.UnityNetworking
{   
    public interface I_FileInfo
    {
        string fileName { get; }
        IReadOnlyList<byte> content { get; }
    }
}
