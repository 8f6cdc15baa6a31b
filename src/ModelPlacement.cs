using UnityEngine;

namespace MysticalWeapons
{
    /// <summary>
    /// Settings for aligning, sizing and cleaning a custom model fitted onto a player.
    /// </summary>
    internal struct ModelPlacement
    {
        public bool AutoAlign;

        public bool FitToOriginal;

        public Vector3 Rotation;
        public Vector3 Offset;

        public float Scale;

        public Vector3 Stretch;

        public bool CleanMaterials;

        // Dual-wield copies ride the forearm bone instead of the hand.
        public bool WristMounted;
    }
}
