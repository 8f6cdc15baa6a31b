/*
 * Two developer aids share this static class. The "mw_reload" console command, added each time the
 * terminal initialises, calls ReloadModels: it reloads config and caches, re-runs each armour
 * item's custom model load, then zeroes three private item-hash fields on the local player's
 * VisEquipment so that equipped armour is rebuilt. Skeleton export runs from postfixes on the main
 * menu's start and on the network scene's awake. Each hands a player prefab to TryDump, which does
 * nothing without a marker file beside the plugin assembly and logs failures instead of throwing.
 */
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using MysticalWeapons.Armor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MysticalWeapons
{
    /// <summary>
    /// Live iteration: "mw_reload" re-reads config, texture caches and custom armour models
    /// from disk and forces the equipped armour to rebuild - model work without restarting
    /// the game. A "dump-skeleton" file in the plugin folder exports the player rig (bone
    /// transforms, Player/Visual local, left-handed) as JSON, for modelling scripts to align
    /// armour with the body.
    /// </summary>
    internal static class DevTools
    {
        /// <summary>
        /// When the assembly directory is null this falls back to an empty string, so Path.Combine
        /// yields bare file names resolved against the working directory.
        /// </summary>
        private static string PluginDir =>
            Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";

        /// <summary>Returns how many items were re-modelled.</summary>
        internal static int ReloadModels()
        {
            // Instance is null before the plugin's Awake, and then the config reload is skipped.
            Plugin.Instance?.Config.Reload();
            ModelUtil.ClearTextureCache();
            BodyMask.Clear();

            int count = 0;
            foreach (var item in Plugin.Items)
            {
                // Weapons and armour pieces that never built a prefab are skipped.
                if (item.Prefab == null || !(item is MysticalArmor)) continue;
                // The count rises only when the reload returns; an item that throws is logged and
                // the loop goes on to the next one.
                try { item.ReloadCustomModel(); count++; }
                catch (System.Exception e) { Plugin.Log.LogError($"Reloading {item.PrefabName} failed: {e}"); }
            }

            // Force the player's equipped armour to rebuild, so the new model is shown
            // instead of the cached mesh.
            var vis = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<VisEquipment>() : null;
            // Without a local player, as on the main menu, only the item models are reloaded.
            if (vis)
            {
                // The FieldRef returns a ref, so assigning to the call writes the private field
                // directly.
                ChestHash(vis) = 0;
                LegHash(vis) = 0;
                HelmetHash(vis) = 0;
            }

            return count;
        }

        /// <summary>
        /// Each accessor is resolved once by field name and reused on every reload.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class ReloadCommandPatch
        {
            private static void Postfix()
            {
                new Terminal.ConsoleCommand("mw_reload", "Mystical Weapons: reload custom models, textures and colour settings from disk",
                    args =>
                    {
                        int n = ReloadModels();
                        // Context can be null, and then the result message is dropped.
                        args.Context?.AddString($"Mystical Weapons: reloaded {n} custom models. Re-equipped your armor.");
                    }, true);
            }
        }

        private static void TryDump(GameObject player)
        {
            // Only the marker file's existence matters; its contents are never read.
            if (!File.Exists(Path.Combine(PluginDir, "dump-skeleton"))) return;
            try { DumpPlayerSkeleton(player); }
            catch (System.Exception e) { Plugin.Log.LogError($"Skeleton dump failed: {e}"); }
        }

        /// <summary>
        /// Exports the player body model's skeleton and mesh as JSON, relative to the player's
        /// "Visual" transform, in Unity's left-handed coordinates.
        /// </summary>
        private static void DumpPlayerSkeleton(GameObject player)
        {
            var vis = player ? player.GetComponent<VisEquipment>() : null;
            if (!vis || !vis.m_bodyModel)
            {
                Plugin.Log.LogWarning("Skeleton dump: no Player prefab");
                return;
            }

            // If there is no "Visual" child, the player root is used as the reference space.
            var root = player.transform.Find("Visual") ?? player.transform;
            var world2local = root.worldToLocalMatrix;
            var body = vis.m_bodyModel;
            var inv = CultureInfo.InvariantCulture;

            // Invariant culture keeps '.' as the decimal separator in every locale, and "0.#####"
            // drops trailing zeros: 1.5 becomes "1.5" and 0.123456 becomes "0.12346".
            string V(Vector3 v) => $"[{v.x.ToString("0.#####", inv)},{v.y.ToString("0.#####", inv)},{v.z.ToString("0.#####", inv)}]";
            string Q(Quaternion q) => $"[{q.x.ToString("0.#####", inv)},{q.y.ToString("0.#####", inv)},{q.z.ToString("0.#####", inv)},{q.w.ToString("0.#####", inv)}]";

            var sb = new StringBuilder();
            sb.Append("{\n  \"space\": \"Player/Visual local (Unity, left-handed, Y up, +Z forward)\",\n");
            sb.Append("  \"rootBone\": \"" + body.rootBone?.name + "\",\n  \"bones\": [\n");

            var bones = body.bones;
            for (int i = 0; i < bones.Length; i++)
            {
                var t = bones[i];
                // Destroyed or null bone entries are skipped.
                if (!t) continue;
                // This maps bone space into root-local space, so column 3 is the bone origin and
                // rotation and lossyScale are also relative to the root.
                var m = world2local * t.localToWorldMatrix;
                sb.Append("    {\"name\": \"" + t.name + "\", \"parent\": \"" + t.parent?.name + "\", ")
                  .Append("\"position\": " + V(m.GetColumn(3)) + ", \"rotation\": " + Q(m.rotation) + ", \"scale\": " + V(m.lossyScale) + "}")
                  .Append(i < bones.Length - 1 ? ",\n" : "\n");
            }
            sb.Append("  ],\n");

            var mesh = body.sharedMesh;
            // Vertex data can only be read if the mesh allows CPU access; otherwise the flag is
            // false and "body" stays an empty array.
            sb.Append("  \"bodyMeshReadable\": " + (mesh && mesh.isReadable ? "true" : "false") + ",\n  \"body\": [");
            if (mesh && mesh.isReadable)
            {
                var m = world2local * body.transform.localToWorldMatrix;
                var verts = mesh.vertices;
                // For 1000 vertices this writes indices 0, 4, … 996, which is 250 points, with a
                // comma before each point except the first.
                for (int i = 0; i < verts.Length; i += 4) // every fourth vertex is enough
                    sb.Append(i > 0 ? "," : "").Append(V(m.MultiplyPoint3x4(verts[i])));
            }
            sb.Append("]\n}\n");

            var path = Path.Combine(PluginDir, "player_skeleton.json");
            File.WriteAllText(path, sb.ToString());
            // The logged count is the array length, including any null bones skipped above.
            Plugin.Log.LogInfo($"Wrote player skeleton ({bones.Length} bones) to {path}");
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
        private static class DumpSkeletonAtMenuPatch
        {
            private static void Postfix(FejdStartup __instance) => TryDump(__instance.m_playerPrefab);
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class DumpSkeletonInWorldPatch
        {
            /// <summary>
            /// If no prefab named "Player" exists, Find gives null and the dump logs a warning
            /// instead of writing a file.
            /// </summary>
            private static void Postfix(ZNetScene __instance) =>
                TryDump(__instance.m_prefabs.Find(go => go && go.name == "Player"));
        }
    }
}
