// Stand-in for LabFusion: its melon, and mod messages that go to one other player on a
// loopback, so what this player sends arrives back as that player's.
using System;
using System.Collections.Generic;
using MelonLoader;

namespace LabFusion
{
    public class FusionMod : MelonMod
    {
        internal FusionMod() { Info = new MelonInfoAttribute(typeof(FusionMod), "LabFusion", "1.0.0", "Lakatrazz"); }
    }
}

namespace LabFusion.Network
{
    public static class ModMessages
    {
        internal const string PeerName = "Player 2";
        internal static readonly Dictionary<string, Action<string, byte[]>> Handlers = new Dictionary<string, Action<string, byte[]>>();

        public static void Register(string tag, Action<string, byte[]> handler) => Handlers[tag] = handler;

        /// <summary>Reliable or not, the loopback delivers every message, a copy of the bytes sent.</summary>
        public static void Send(string tag, byte[] data, bool reliable)
        {
            if (Handlers.TryGetValue(tag, out Action<string, byte[]> handler)) handler(PeerName, (byte[])data.Clone());
        }
    }
}
