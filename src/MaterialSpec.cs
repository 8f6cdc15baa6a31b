using UnityEngine;

namespace MysticalWeapons
{
    /// <summary>
    /// Look of one submesh: a base colour, gloss and emission, with optional borrowed textures.
    /// </summary>
    internal struct MaterialSpec
    {
        public Color Color, Emission;
        public float Gloss;
        // Optional vanilla prefab to borrow a texture from, with its tiling and gloss, plus an optional
        // grain with its repeats and strength.
        public string Texture;
        public float Tiling;
        public float TexturedGloss;
        public string Grain;
        public float GrainRepeats, GrainStrength;

        public MaterialSpec(Color color, float gloss = 0.6f, Color emission = default)
        {
            Color = color;
            Gloss = gloss;
            Emission = emission;
            Texture = null;
            Tiling = 1f;
            // Equal to the plain gloss until Borrow sets its own value.
            TexturedGloss = gloss;
            Grain = null;
            GrainRepeats = 1f;
            GrainStrength = 0f;
        }

        /// <summary>
        /// A struct copy, so the original spec is left unchanged.
        /// </summary>
        public MaterialSpec Borrow(string prefab, float tiling, float gloss) { var s = this; s.Texture = prefab; s.Tiling = tiling; s.TexturedGloss = gloss; return s; }
        public MaterialSpec WithGrain(string prefab, float repeats, float strength) { var s = this; s.Grain = prefab; s.GrainRepeats = repeats; s.GrainStrength = strength; return s; }
    }
}
