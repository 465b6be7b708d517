/*
 * Maps message classes to their short wire codes and routes incoming packets to static callbacks,
 * with both tables found by one reflection scan. Serialize looks up the message's code and lets
 * the message write its fields after it. Dispatch reads the code from the first two bytes of a
 * packet, builds a new instance of the mapped type, deserializes the rest and hands it to each
 * callback registered for that code. Scan runs lazily on the first Serialize or Dispatch and fills
 * three static tables that nothing locks.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;

namespace RhinoXDebugger.UnityNetworking
{
    // Messages, sending to every connected node, and the message/callback tables. Main thread only.
    public static class TiNetUtility
    {
        /// <summary>
        /// typesByCode and codesByType are filled in the same pass. When two types carry one code,
        /// both still serialize with it, but typesByCode keeps only the type scanned last, so
        /// Dispatch builds only that one.
        /// </summary>
        static Dictionary<short, Type> typesByCode;
        static Dictionary<Type, short> codesByType;
        /// <summary>
        /// This stays null until a scan finishes, and Scan uses that null as its "not done yet"
        /// flag.
        /// </summary>
        static Dictionary<short, List<Action<TiNetMessage, IPEndPoint>>> callbacks;

        // A new T, reset, carrying nothing from an earlier message.
        public static T GetMessage<T>() where T : TiNetMessage, new()
        {
            var message = new T();
            message.Reset();
            return message;
        }

        public static void SendToAllReliable(TiNetMessage message)
        {
            // When the type has no [Message] code, Serialize throws an ArgumentException before
            // anything reaches TiNet.
            TiNet.Instance.SendToAll(Serialize(message), MessageChannel.Reliable);
        }

        public static void SendToAllUnreliable(TiNetMessage message)
        {
            TiNet.Instance.SendToAll(Serialize(message), MessageChannel.Unreliable);
        }

        internal static byte[] Serialize(TiNetMessage message)
        {
            // The tables are null until the first scan, so the scan has to come before the lookup.
            Scan();
            short code;
            if (!codesByType.TryGetValue(message.GetType(), out code))
                throw new ArgumentException("TiNet: no [Message] code on " + message.GetType().Name);
            // The message writes the code, then its fields, and returns a copy trimmed to the
            // written length. For example, code 5 followed by one WriteInt gives 6 bytes: 05 00,
            // then the four bytes of the int.
            return message.Serialize(code);
        }

        // Builds the message a packet carries (short code first) and hands it to every callback for its code.
        internal static void Dispatch(NetworkDataPacket packet)
        {
            Scan();
            // Data must hold at least the two code bytes, or the read throws before any lookup.
            var code = BinaryPrimitives.ReadInt16LittleEndian(packet.Data);
            Type type;
            if (!typesByCode.TryGetValue(code, out type))
            {
                Debug.LogWarningFormat("TiNet: unknown message code {0} from {1}", code, packet.endPoint);
                return;
            }
            // Passing true allows a non-public parameterless constructor. Reset is not called
            // here, so the fields come only from OnDeserialize.
            var message = (TiNetMessage)Activator.CreateInstance(type, true);
            // The message reads straight out of packet.Data from offset 2 to its end. A
            // FormatException from reading past the end is not caught here, and it is raised even
            // when no callback listens for the code.
            message.Deserialize(packet.Data, 2, packet.Data.Length - 2);
            List<Action<TiNetMessage, IPEndPoint>> list;
            // A known code with no callbacks is deserialized and then dropped without a log.
            if (!callbacks.TryGetValue(code, out list)) return;
            foreach (var callback in list)
            {
                // Every callback receives the same message instance. Each one's exception is
                // logged, so one failing callback does not stop the rest.
                try { callback(message, packet.endPoint); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Once: finds the message types and callbacks in TiNet's own load context, in the
        // assemblies that are TiNet's or reference it.
        static void Scan()
        {
            // The scan is limited to TiNet's own load context, and within it to TiNet's assembly
            // and assemblies that reference it by simple name.
            if (callbacks != null) return;
            var types = new Dictionary<short, Type>();
            var codes = new Dictionary<Type, short>();
            var handlers = new Dictionary<short, List<Action<TiNetMessage, IPEndPoint>>>();
            var own = typeof(TiNet).Assembly;
            var ownName = own.GetName().Name;
            foreach (var assembly in AssemblyLoadContext.GetLoadContext(own).Assemblies)
            {
                if (assembly != own && !assembly.GetReferencedAssemblies().Any(a => a.Name == ownName))
                    continue;
                foreach (var type in TypesOf(assembly))
                {
                    var message = type.GetCustomAttribute<MessageAttribute>();
                    // Abstract types, and types not derived from TiNetMessage, are skipped even
                    // when they carry [Message].
                    if (message != null && !type.IsAbstract && typeof(TiNetMessage).IsAssignableFrom(type))
                    {
                        types[message.code] = type;
                        codes[type] = message.code;
                    }
                    // Callbacks are looked for only on types that implement the marker interface.
                    // A type may be both a message and a handler.
                    if (!typeof(TiNetMessageHandler).IsAssignableFrom(type))
                        continue;
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        foreach (var attribute in method.GetCustomAttributes<TiNetMessageCallbackAttribute>())
                        {
                            List<Action<TiNetMessage, IPEndPoint>> list;
                            if (!handlers.TryGetValue(attribute.code, out list))
                                handlers.Add(attribute.code, list = new List<Action<TiNetMessage, IPEndPoint>>());
                            // CreateDelegate throws when the method's signature does not match the
                            // Action. That exception leaves Scan with callbacks still null, so the
                            // next Serialize or Dispatch scans again from the start.
                            list.Add(method.CreateDelegate<Action<TiNetMessage, IPEndPoint>>());
                        }
                    }
                }
            }
            // The tables are published only after a full pass, and callbacks is assigned last
            // because it is the flag checked at the top of Scan.
            typesByCode = types;
            codesByType = codes;
            callbacks = handlers;
        }

        static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            // When some types fail to load, the types that did load are kept instead of skipping
            // the whole assembly.
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
