using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MysticalWeapons.Armor
{
    /// <summary>
    /// The brotherhood armour's three-piece bonus: while the local player crouches, hostile
    /// creatures in range glow through walls, on this screen only.
    /// </summary>
    internal static class EagleVision
    {
        /// <summary>
        /// The set status effect. The glow is a shade over each creature's own materials, put back
        /// when it leaves range, when the player stands up and when the effect ends.
        /// </summary>
        internal class Effect : SE_Stats
        {
            public ConfigEntry<float> Range;
            public ConfigEntry<Color> HostileColour;
            public ConfigEntry<Color> StarredColour;
            public ConfigEntry<float> InSightOpacity;
            public ConfigEntry<bool> Message;
            public ConfigEntry<float> MessageCooldown;

            // Shades are shared per colour, keyed by the material they stand in for.
            private static readonly Dictionary<Color, Dictionary<Material, Material>> Shades = new Dictionary<Color, Dictionary<Material, Material>>();
            // Static so that a new copy of the effect doesn't repeat the message within the cooldown.
            private static float _lastMessage = float.MinValue;
            // What stands between the eye and a creature: the world, not other creatures.
            private static readonly int Blockers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

            private readonly Dictionary<Character, Dictionary<Renderer, Material[]>> _marked = new Dictionary<Character, Dictionary<Renderer, Material[]>>();
            private bool _seeing;

            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                var player = m_character as Player;
                if (!player || player != Player.m_localPlayer || !BrotherhoodPiece.Crouched(player))
                {
                    _seeing = false;
                    ClearAll();
                    return;
                }
                if (!_seeing)
                {
                    _seeing = true;
                    if (Message.Value && Time.time - _lastMessage >= MessageCooldown.Value)
                    {
                        _lastMessage = Time.time;
                        player.Message(MessageHud.MessageType.Center, m_name);
                    }
                }

                var inRange = new HashSet<Character>();
                foreach (var creature in Character.GetAllCharacters())
                {
                    if (!creature || creature.IsDead() || !BaseAI.IsEnemy(player, creature)) continue;
                    if (Vector3.Distance(creature.transform.position, player.transform.position) > Range.Value) continue;
                    inRange.Add(creature);
                    var colour = creature.GetLevel() > 1 ? StarredColour.Value : HostileColour.Value;
                    // In plain sight the glow is faint, so which way it faces still shows.
                    if (!Physics.Linecast(player.GetEyePoint(), creature.GetCenterPoint(), Blockers)) colour.a = InSightOpacity.Value;
                    Mark(creature, colour);
                }
                foreach (var creature in new List<Character>(_marked.Keys))
                    if (!inRange.Contains(creature)) Unmark(creature);
            }

            public override void Stop()
            {
                base.Stop();
                ClearAll();
            }

            private void Mark(Character creature, Color colour)
            {
                if (!Shades.TryGetValue(colour, out var shades)) Shades[colour] = shades = new Dictionary<Material, Material>();
                if (!_marked.TryGetValue(creature, out var original)) _marked[creature] = original = new Dictionary<Renderer, Material[]>();
                foreach (var renderer in creature.GetComponentsInChildren<Renderer>())
                {
                    // Particles keep their own look; each renderer's own materials are saved once.
                    if (renderer is ParticleSystemRenderer) continue;
                    if (!original.TryGetValue(renderer, out var own)) original[renderer] = own = renderer.sharedMaterials;
                    renderer.sharedMaterials = ModelUtil.Spectral(own, colour, "EagleVision", shades);
                }
            }

            private void Unmark(Character creature)
            {
                if (_marked.TryGetValue(creature, out var original))
                    foreach (var pair in original)
                        if (pair.Key) pair.Key.sharedMaterials = pair.Value;
                _marked.Remove(creature);
            }

            private void ClearAll()
            {
                foreach (var creature in new List<Character>(_marked.Keys)) Unmark(creature);
            }
        }
    }
}
