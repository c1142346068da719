/*
 * Keeps a file-backed list of banned player IDs, throttles incoming spawn traffic per player, and
 * bans and tries to kick anyone who goes over a limit. Initialization sets the file path, loads
 * the IDs into a shared set and builds menu pages that list them. Two Harmony prefixes find their
 * target methods by name at patch time. One cancels join handling for banned IDs, and the other
 * pulls a player ID and an asset signature out of spawn arguments and passes them to
 * VerifyItemTraffic.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using BoneLib.BoneMenu;

namespace BonelabAntiCheat
{
    public class AntiCrasherMod : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon, and every file read and write here depends on it being set
        /// first.
        /// </summary>
        private static string banFilePath;
        /// <summary>
        /// In-memory ban set shared by the join and spawn patches; the HashSet collapses duplicate
        /// IDs read from the file.
        /// </summary>
        private static HashSet<ulong> bannedPlayerIds = new HashSet<ulong>();
        
        // Throttles
        private static Dictionary<ulong, Dictionary<string, List<float>>> identicalFloodTracker = new Dictionary<ulong, Dictionary<string, List<float>>>();
        /// <summary>
        /// Per-player timestamps of every checked spawn regardless of asset, so alternating between
        /// different assets still counts toward one limit.
        /// </summary>
        private static Dictionary<ulong, List<float>> globalFloodTracker = new Dictionary<ulong, List<float>>();
        
        /// <summary>
        /// The check is Count &gt; limit, so the 301st spawn of one signature inside the window
        /// triggers a sanction.
        /// </summary>
        private const int CRASH_TRIGGER_LIMIT = 300; 
        /// <summary>
        /// Likewise, the 351st mixed spawn inside the window triggers.
        /// </summary>
        private const int GLOBAL_TRIGGER_LIMIT = 350; 
        /// <summary>
        /// Seconds, compared against Time.time; a timestamp exactly 2.0 s old is kept, and one 2.1
        /// s old is dropped.
        /// </summary>
        private const float FLOOD_WINDOW = 2.0f;

        // BoneMenu UI Fields
        private static Page rootPage;
        /// <summary>
        /// Rebuilt from bannedPlayerIds by UpdateBoneMenuData, so it must exist before any sanction
        /// or wipe refreshes it.
        /// </summary>
        private static Page bansPage;

        public override void OnInitializeMelon()
        {
            // The path must be set before loading and menu setup, because both touch the file.
            banFilePath = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "fusion_blacklists.txt");
            LoadBanList();
            SetupBoneMenu();
        }

        private static void LoadBanList()
        {
            if (!File.Exists(banFilePath))
            {
                // A missing file is created empty so later appends and wipes find it; the set
                // stays empty at startup.
                File.Create(banFilePath).Close();
                return;
            }

            bannedPlayerIds.Clear();
            foreach (string line in File.ReadAllLines(banFilePath))
            {
                // Lines are trimmed, and anything that does not parse as an unsigned 64-bit
                // number, blank lines included, is skipped silently.
                if (ulong.TryParse(line.Trim(), out ulong id))
                {
                    bannedPlayerIds.Add(id);
                }
            }
        }

        /// <summary>
        /// Click action for menu entries that only display text.
        /// </summary>
        private static void NoOp() { }

        // Setup Bonemenu UI
        private static void SetupBoneMenu()
        {
            rootPage = Page.Root.CreatePage("Tolvane Anti-Cheat", Color.red);
            bansPage = rootPage.CreatePage("View Banned IDs", Color.yellow);
            
            // Wiping empties the file in place, clears the set and refreshes the page; flood
            // history is kept, so a player still over a limit within the window is banned again on
            // the next spawn.
            rootPage.CreateFunction("Reset/Wipe Ban List", new Color(1f, 0.5f, 0f), () => {
                if (File.Exists(banFilePath))
                {
                    File.WriteAllText(banFilePath, string.Empty);
                }
                bannedPlayerIds.Clear();
                UpdateBoneMenuData();
            });

            UpdateBoneMenuData();
        }

        private static void UpdateBoneMenuData()
        {
            // The page is rebuilt from scratch on each call, so rows never pile up; for three bans
            // it shows "Total Bans: 3" followed by three ID rows.
            bansPage.RemoveAll();

            bansPage.CreateFunction("Total Bans: " + bannedPlayerIds.Count, Color.white, NoOp);

            if (bannedPlayerIds.Count == 0)
            {
                bansPage.CreateFunction("No players banned yet.", Color.gray, NoOp);
                return;
            }

            // Row order follows HashSet enumeration, not file order.
            foreach (ulong userId in bannedPlayerIds)
            {
                bansPage.CreateFunction("ID: " + userId, Color.white, NoOp);
            }
        }

        public static bool IsBanned(ulong playerId)
        {
            return bannedPlayerIds.Contains(playerId);
        }

        /// <summary>
        /// Returns false to block a spawn. Banned players are rejected before any history is
        /// recorded. The identical-signature tier runs first, and when it triggers the global
        /// history is not updated for that call.
        /// </summary>
        public static bool VerifyItemTraffic(ulong playerNetworkId, string assetSignature)
        {
            if (IsBanned(playerNetworkId))
            {
                return false;
            }

            float currentTime = Time.time;

            // Individual identical signature tier
            if (!identicalFloodTracker.ContainsKey(playerNetworkId))
                identicalFloodTracker[playerNetworkId] = new Dictionary<string, List<float>>();

            if (!identicalFloodTracker[playerNetworkId].ContainsKey(assetSignature))
                identicalFloodTracker[playerNetworkId][assetSignature] = new List<float>();

            var assetHistory = identicalFloodTracker[playerNetworkId][assetSignature];
            // Pruning before adding keeps only the last two seconds: at Time.time 10.0, a stamp at
            // 8.0 stays and one at 7.9 is removed.
            assetHistory.RemoveAll(t => (currentTime - t) > FLOOD_WINDOW);
            // The current spawn is counted even when it is rejected, so continued flooding keeps
            // the count above the limit.
            assetHistory.Add(currentTime);

            if (assetHistory.Count > CRASH_TRIGGER_LIMIT)
            {
                ExecuteSafetySanction(playerNetworkId, "Identical Entity Flood: [" + assetSignature + "]");
                return false;
            }

            // Global spawn track across ALL assets combined
            if (!globalFloodTracker.ContainsKey(playerNetworkId))
                globalFloodTracker[playerNetworkId] = new List<float>();

            var globalHistory = globalFloodTracker[playerNetworkId];
            globalHistory.RemoveAll(t => (currentTime - t) > FLOOD_WINDOW);
            globalHistory.Add(currentTime);

            // Example: 200 spawns of asset A and 151 of asset B inside two seconds pass the
            // per-asset check, since each is at most 300, but make 351 in total, which triggers
            // here.
            if (globalHistory.Count > GLOBAL_TRIGGER_LIMIT)
            {
                ExecuteSafetySanction(playerNetworkId, "Alternating Bypass Flood. Total Mixed Spawns: " + globalHistory.Count);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The ban is written once per ID, while logging and the kick attempt happen on every call.
        /// </summary>
        public static void ExecuteSafetySanction(ulong playerId, string logContext)
        {
            MelonLogger.Warning("[AntiCrasher] Sanctioning " + playerId + ": " + logContext);

            if (!bannedPlayerIds.Contains(playerId))
            {
                bannedPlayerIds.Add(playerId);
                // Appending keeps earlier entries; the refresh needs bansPage to have been created
                // by SetupBoneMenu.
                File.AppendAllText(banFilePath, playerId + Environment.NewLine);
                UpdateBoneMenuData();
            }

            TryKick(playerId);
        }

        private static void TryKick(ulong playerId)
        {
            // Type and method name pairs are tried in order, and the first match wins.
            string[][] candidates = new string[][]
            {
                new string[] { "LabFusion.Network.NetworkHelper", "KickUser" },
                new string[] { "LabFusion.Player.NetworkPlayerManager", "KickPlayer" },
                new string[] { "LabFusion.Network.NetworkPlayerManager", "KickPlayer" }
            };

            foreach (var candidate in candidates)
            {
                try
                {
                    Type t = AccessTools.TypeByName(candidate[0]);
                    if (t == null) continue;

                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public))
                    {
                        if (m.Name != candidate[1]) continue;
                        var ps = m.GetParameters();
                        // Only a public static overload taking a single ulong is used; other
                        // overloads with the same name are skipped.
                        if (ps.Length == 1 && ps[0].ParameterType == typeof(ulong))
                        {
                            m.Invoke(null, new object[] { playerId });
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one candidate is logged, and the loop moves on to the next
                    // pair.
                    MelonLogger.Warning("[AntiCrasher] Kick attempt failed: " + ex.Message);
                }
            }

            MelonLogger.Warning("[AntiCrasher] No kick method found for " + playerId + ". Banned in list but not kicked.");
        }
    }

    [HarmonyPatch]
    public static class Patch_GatekeeperFilter
    {
        private static readonly string[] TypeNames = new string[]
        {
            "LabFusion.Player.NetworkPlayerManager",
            "LabFusion.Network.NetworkPlayerManager",
            "LabFusion.Player.PlayerIDManager"
        };

        /// <summary>
        /// Harmony skips this patch class when Prepare returns false, so if no join method is found
        /// there is no join filtering and no error.
        /// </summary>
        public static bool Prepare()
        {
            return FindTarget() != null;
        }

        [HarmonyTargetMethod]
        public static MethodBase FindTarget()
        {
            foreach (var name in TypeNames)
            {
                var t = AccessTools.TypeByName(name);
                if (t == null) continue;
                // The first listed type that has an OnPlayerJoin method is patched.
                var m = AccessTools.Method(t, "OnPlayerJoin");
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>
        /// __args holds the target's arguments boxed in order. Any ulong argument that matches a
        /// banned ID skips the original method; IDs of other types are not checked.
        /// </summary>
        public static bool Prefix(object[] __args)
        {
            if (__args != null)
            {
                foreach (object arg in __args)
                {
                    if (arg is ulong joiningPlayerId)
                    {
                        if (AntiCrasherMod.IsBanned(joiningPlayerId))
                        {
                            return false; // Skip join handling
                        }
                    }
                }
            }
            return true; // Allow player to join
        }
    }

    [HarmonyPatch]
    public static class Patch_UniversalSpawnInterceptor
    {
        public static bool Prepare()
        {
            return FindInternalTarget() != null;
        }

        [HarmonyTargetMethod]
        public static MethodBase FindInternalTarget()
        {
            // The network spawner is preferred, and the local one is tried only when the first
            // type is not found.
            Type spawner = AccessTools.TypeByName("LabFusion.Network.NetworkAssetSpawner") ?? 
                           AccessTools.TypeByName("LabFusion.Marrow.Pool.LocalAssetSpawner");
            if (spawner == null) return null;

            return AccessTools.Method(spawner, "OnMessageReceived") ?? 
                   AccessTools.Method(spawner, "CreateSpawnable");
        }

        /// <summary>
        /// Returning true lets the original spawn run; a false result from VerifyItemTraffic
        /// cancels it.
        /// </summary>
        public static bool Prefix(object[] __args)
        {
            if (__args == null || __args.Length < 1)
            {
                return true;
            }

            ulong playerNetworkId = 0;
            string detectedSignature = "UnknownCrasherAsset";

            // When several arguments are of one kind, the last ulong and the last string win, and
            // a SpawnRequestInfo after a string overwrites its signature.
            foreach (var argument in __args)
            {
                if (argument is ulong playerId)
                {
                    playerNetworkId = playerId;
                }
                else if (argument is string assetString)
                {
                    detectedSignature = assetString;
                }
                else if (argument != null && argument.GetType().Name == "SpawnRequestInfo")
                {
                    try
                    {
                        // Any failure while reading the Spawnable field is swallowed, and the
                        // default or earlier signature is kept.
                        FieldInfo spawnableField = argument.GetType().GetField("Spawnable", BindingFlags.Instance | BindingFlags.Public);
                        if (spawnableField != null)
                        {
                            var spawnableValue = spawnableField.GetValue(argument);
                            if (spawnableValue != null)
                            {
                                detectedSignature = spawnableValue.ToString() ?? detectedSignature;
                            }
                        }
                    }
                    catch { }
                }
            }

            // Spawns with no ulong argument, or with an ID of 0, pass without throttling.
            if (playerNetworkId == 0)
            {
                return true;
            }

            return AntiCrasherMod.VerifyItemTraffic(playerNetworkId, detectedSignature);
        }
    }
}
