/*
 * Gives players tiers of status effects according to how many pieces of a named armor set they
 * have equipped, and appends a summary of each set to item tooltips. Each constructed set adds
 * itself to a static list that both Harmony patches walk. SetBonus fills a tier map keyed by piece
 * count, and Register puts those effects into the ObjectDB. After each
 * Humanoid.UpdateEquipmentStatusEffects, the sets are recounted for the locally owned player: tier
 * effects are added or removed, and the icons of all but the highest reached tier are hidden.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons;

internal class ArmorSet
{
    /// <summary>
    /// Every constructed set stays here for the life of the process, and constructing the same set
    /// twice lists it twice.
    /// </summary>
    private static readonly List<ArmorSet> Sets = new();
    public readonly string Name;
    private readonly string[] _pieceOrder;
    private readonly HashSet<string> _pieces;
    private readonly HashSet<string> _shownOn = new();
    /// <summary>
    /// Sorted by piece count so tiers are walked in ascending order, which ShowTopIcon relies on to
    /// find the highest reached tier.
    /// </summary>
    private readonly SortedDictionary<int, StatusEffect> _tiers = new();

    public ArmorSet(string name, params string[] piecePrefabNames)
    {
        Name = name;
        _pieceOrder = piecePrefabNames;
        _pieces = new HashSet<string>(piecePrefabNames);
        Sets.Add(this);
    }

    public void SetBonus(int pieces, StatusEffect effect)
    {
        // Calling again with the same piece count replaces the earlier effect for that tier.
        _tiers[pieces] = effect;
    }

    /// <summary>
    /// Also lists this set and its bonuses in the tooltip of an item that is not one of its pieces.
    /// </summary>
    public void ShowOn(string prefabName)
    {
        _shownOn.Add(prefabName);
    }

    public void Register(ObjectDB db)
    {
        // Skips missing effects and ones already present, so calling it again adds no duplicates.
        foreach (var tier in _tiers.Values)
            if (tier && !db.m_StatusEffects.Contains(tier))
                db.m_StatusEffects.Add(tier);
    }

    // ----- runtime: track which pieces are worn and apply / remove the bonus effects -----

    private int CountWorn(Humanoid wearer)
    {
        var worn = 0;
        foreach (var item in wearer.GetInventory().GetEquippedItems())
            if (item.m_dropPrefab && _pieces.Contains(item.m_dropPrefab.name)) worn++;
        return worn;
    }

    private void Apply(Humanoid wearer)
    {
        var worn = CountWorn(wearer);
        var seman = wearer.GetSEMan();
        foreach (var tier in _tiers)
        {
            if (!tier.Value) continue;
            int hash = tier.Value.NameHash();
            // Example: with tiers at 2 and 4 pieces and 3 worn, the 2-piece effect is added if
            // absent and the 4-piece effect is removed if present.
            var wanted = worn >= tier.Key;
            if (wanted && !seman.HaveStatusEffect(hash))
                seman.AddStatusEffect(tier.Value, false, 0, 0f, -1);
            else if (!wanted && seman.HaveStatusEffect(hash))
                seman.RemoveStatusEffect(hash, true);
        }

        // Runs after the adds and removes so that instances created just now also get their icon
        // set.
        ShowTopIcon(seman, worn);
    }

    /// <summary>
    /// Only the highest-reached tier shows its icon in the player's status bar.
    /// </summary>
    private void ShowTopIcon(SEMan seman, int worn)
    {
        StatusEffect best = null;
        foreach (var tier in _tiers)
            if (tier.Value && worn >= tier.Key) best = tier.Value;

        foreach (var tier in _tiers)
        {
            if (!tier.Value) continue;
            var instance = seman.GetStatusEffect(tier.Value.NameHash());
            // Changes the live instance held by SEMan, not the template, so the template's icon
            // stays available to restore when this tier becomes the top one again.
            if (instance) instance.m_icon = ReferenceEquals(tier.Value, best) ? tier.Value.m_icon : null;
        }
    }

    private string Tooltip()
    {
        var worn = new HashSet<string>();
        // Counts always come from the local player's equipment, whichever item is being shown.
        var inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
        if (inventory != null)
            foreach (var item in inventory.GetEquippedItems())
                if (item.m_dropPrefab) worn.Add(item.m_dropPrefab.name);
        var count = _pieceOrder.Count(worn.Contains);
        var text = new StringBuilder();
        text.Append($"\n\n<color={HeaderColour}>{Name} ({count}/{_pieceOrder.Length})</color>");
        foreach (var prefab in _pieceOrder)
        {
            var pieceObj = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            // Falls back to the raw prefab name when there is no ObjectDB or the prefab has no
            // ItemDrop.
            var pieceName = pieceObj && pieceObj.GetComponent<ItemDrop>() ? pieceObj.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : prefab;
            text.Append(worn.Contains(prefab) ? $"\n  {pieceName}" : $"\n  <color={MissingColour}>{pieceName}</color>");
        }

        foreach (var tier in _tiers)
        {
            if (!tier.Value) continue;
            var active = count >= tier.Key;
            text.Append($"\n<color={(active ? HaveColour : MissingColour)}>({tier.Key}) {tier.Value.m_name}</color>");
            text.Append(active ? $"\n  {tier.Value.m_tooltip}" : $"\n  <color={MissingColour}>{tier.Value.m_tooltip}</color>");
        }

        return text.ToString();
    }

    private const string HeaderColour = "#7CD36B";
    private const string HaveColour = "orange";
    private const string MissingColour = "#8A8A8A";

    [HarmonyPatch]
    private static class TooltipPatch
    {
        // Find the static ItemData.GetTooltip by name rather than by its full signature.
        private static MethodBase TargetMethod()
        {
            return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                .FirstOrDefault(m => m.Name == "GetTooltip" && m.IsStatic);
        }

        // Skip the patch when no such method exists.
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(ItemDrop.ItemData __0, ref string __result)
        {
            // Items without a drop prefab get no set text.
            var piece = __0 != null && __0.m_dropPrefab ? __0.m_dropPrefab.name : null;
            if (piece == null) return;
            foreach (var set in Sets)
                if (set._pieces.Contains(piece) || set._shownOn.Contains(piece))
                    __result = __result.TrimEnd() + set.Tooltip();
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    private static class EquipmentPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            // Limited to locally owned players with an inventory, so effects are not applied to
            // other characters or remote players.
            if (!(__instance is Player) || !__instance.IsOwner() || __instance.GetInventory() == null) return;
            foreach (var set in Sets) set.Apply(__instance);
        }
    }
}
