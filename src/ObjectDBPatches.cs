using HarmonyLib;

namespace MysticalWeapons
{
    /// <summary>
    /// Runs right after ObjectDB.Awake. RegisterItems guards on the base game being present
    /// and is not one-shot, so a pass that finds the database still empty just waits for the
    /// next one.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDBAwakePatch
    {
        /// <summary>
        /// The first pass can find the database empty; the later copy pass covers that case.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => Plugin.RegisterItems(__instance);
    }

    /// <summary>
    /// CopyOtherDB pours the vanilla database into this one, then we add our items on top.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDBCopyPatch
    {
        /// <summary>
        /// Runs after the copy, so our entries land on top of the vanilla content just poured in.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => Plugin.RegisterItems(__instance);
    }

    /// <summary>
    /// Adds the items' networked prefabs once ZNetScene has loaded its own.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetSceneAwakePatch
    {
        /// <summary>
        /// Shares ZNetScene.Awake with the skeleton dump patch; the two do not depend on each
        /// other.
        /// </summary>
        private static void Postfix(ZNetScene __instance) => Plugin.RegisterNetPrefabs(__instance);
    }
}
