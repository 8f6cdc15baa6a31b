/*
 * Defines the leg piece of the Shardplate set by supplying its prefab name, source prefabs,
 * display name, default recipe and description to the shared base piece.
 */
using UnityEngine;

namespace MysticalWeapons.Armor
{
    /// <summary>
    /// Shardplate Greaves — heavy legplates.
    /// </summary>
    internal class ShardplateGreaves : ShardplatePiece
    {
        public override string PrefabName => "ShardplateGreaves";
        public override string[] SourcePrefabs => new[] { "ArmorFlametalLegs", "ArmorPaddedGreaves" };
        public override string DisplayName => "Shardplate Greaves";

        /// <summary>
        /// Comma-separated Item:Amount pairs; this one asks for 15 Silver, 15 BlackMetal and 8
        /// Crystal.
        /// </summary>
        protected override string DefaultRecipe => "Silver:15,BlackMetal:15,Crystal:8";

        /// <summary>
        /// The blank line and Unity rich-text size tag set the model credit apart at 80% size.
        /// </summary>
        public override string Description =>
            "Heavy legplates that feel like nothing. A Shardbearer can leap a wall and land running." +
            "\n\n<size=80%>Model: \"Shardplate\" by Tovrin Ashdale, CC BY 4.0</size>";
    }
}
