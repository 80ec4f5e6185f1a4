// Stand-in for the modding library (Jotunn), which needs the game and engine at run time: its
// GUID, the network compatibility attribute, and custom RPCs that deliver a package on this one
// peer, to the server handler where this peer is the server and to the client handler elsewhere.
using System;
using System.Collections;
using Jotunn.Entities;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        internal Func<long, ZPackage, IEnumerator> OnServerReceive, OnClientReceive;

        /// <summary>Only this peer is connected, so a package for any other peer goes nowhere.</summary>
        public void SendPackage(long target, ZPackage package)
        {
            if (ZNet.instance == null || target != ZNet.GetUID()) return;
            IEnumerator receive = (ZNet.instance.IsServer() ? OnServerReceive : OnClientReceive)(ZNet.GetUID(), package);
            while (receive.MoveNext()) { }
        }
    }
}

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new();

        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive) =>
            new() { OnServerReceive = serverReceive, OnClientReceive = clientReceive };
    }
}
