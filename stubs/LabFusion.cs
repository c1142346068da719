// Stand-in for LabFusion, the game's multiplayer mod: only the handlers that the mod patches or calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LabFusion.Player
{
    public static class NetworkPlayerManager
    {
        // Returns false when a patch skipped the join.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool OnPlayerJoin(ulong playerId)
        {
            Console.WriteLine("Player " + playerId + " joined.");
            return true;
        }
    }
}

namespace LabFusion.Network
{
    public static class NetworkAssetSpawner
    {
        public static int SpawnCount { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnMessageReceived(ulong sender, string barcode)
        {
            SpawnCount++;
        }
    }

    public static class NetworkHelper
    {
        public static List<ulong> KickedUsers { get; } = new List<ulong>();

        public static void KickUser(ulong userId)
        {
            KickedUsers.Add(userId);
            Console.WriteLine("Player " + userId + " kicked.");
        }
    }
}
