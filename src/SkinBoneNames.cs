/*
 * A component lists the character bones that a skinned weapon mesh was bound to. A Harmony postfix
 * on VisEquipment's AttachArmor uses it to rebind each such mesh to the wearer's body bones. Bones
 * are matched by name, and a name the body lacks falls back to the body's root bone.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons
{
    /// <summary>The names of the character bones a weapon model's skin is bound to, read back out of the obj's bp lines.</summary>
    public class SkinBoneNames : MonoBehaviour
    {
        /// <summary>
        /// The position in this array is the bone index that the mesh's bone weights refer to, so
        /// the order must match the bind poses.
        /// </summary>
        public string[] Names;
    }

    /// <summary>Binds skinned weapon models to the bones of the character wearing them.</summary>
    [HarmonyPatch]
    internal static class AttachArmorPatch
    {
        /// <summary>
        /// Static for the whole session, so each missing bone name is logged once, however often
        /// armour is attached.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(VisEquipment), "AttachArmor");

        /// <summary>
        /// If the method cannot be found, Harmony skips the patch instead of failing.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(VisEquipment __instance, List<GameObject> __result)
        {
            if (__result == null || !__instance.m_bodyModel) return;
            SkinnedMeshRenderer body = __instance.m_bodyModel;
            foreach (GameObject go in __result)
            {
                if (!go) continue;
                foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    SkinBoneNames map = smr.GetComponent<SkinBoneNames>();
                    if (!map || map.Names == null) continue;
                    Dictionary<string, Transform> present = new Dictionary<string, Transform>();
                    // The body's bones are indexed by name each time, so renamed or changed bones
                    // on the body are picked up on the next attach.
                    foreach (Transform t in body.bones) if (t) present[t.name] = t;
                    Transform[] bones = new Transform[map.Names.Length];
                    for (int i = 0; i < bones.Length; i++)
                        if (!present.TryGetValue(map.Names[i], out bones[i]))
                        {
                            bones[i] = body.rootBone;
                            if (Warned.Add(map.Names[i])) Plugin.Log.LogWarning($"Armor bone '{map.Names[i]}' not found on the player");
                        }
                    smr.bones = bones;
                    // Each weapon mesh gets the body's root and bounds, grown by 0.5 on every
                    // axis, so its culling box covers the whole body and some margin.
                    smr.rootBone = body.rootBone;
                    Bounds bounds = body.localBounds;
                    bounds.Expand(0.5f);
                    smr.localBounds = bounds;
                }
            }
        }
    }
}
