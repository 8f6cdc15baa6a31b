using System;
using System.IO;
using System.Linq;
using BepInEx;
using MysticalWeapons.Example;
using UnityEngine;
using Xunit;

// One started game per test run: the plug-in patches the game once, as the loader does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MysticalWeapons.Tests
{
    internal static class World
    {
        private static bool _started;

        // A config file edited before the start, as a user would; the rest of the keys keep their defaults.
        private const string EditedConfig = @"
[Shardblade]
Recipe = Iron:5, malformed ,Nope:3,Crystal:1,Silver:x

[Anduril]
Recipe = SwordIron:1,TrophyGoblinKing:3
Damage = Slash:12.5,bogus:3,fire:2

[ElderWand]
EitrCost = 25
";

        public static void Start()
        {
            if (_started) return;
            _started = true;
            var root = Path.Combine(Path.GetTempPath(), "mw-tests-" + Guid.NewGuid().ToString("N"));
            Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, EditedConfig);
            // The cape's lining mask is read once, when the cape is made: lined on its left half only.
            var mask = new Texture2D(4, 1);
            mask.SetPixels(new[] { Color.red, Color.red, Color.black, Color.black });
            var maskFile = Path.Combine(ModelUtil.CustomModelDir, "textures", "BrotherhoodCape_LiningMask.png");
            Directory.CreateDirectory(Path.GetDirectoryName(maskFile));
            File.WriteAllBytes(maskFile, mask.EncodeToPNG());
            try { Host.Start(); }
            finally { File.Delete(maskFile); }
        }

        public static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

        public static Player Player => Host.Player;

        public static MysticalItem Item(string prefabName) => Plugin.Items.First(i => i.PrefabName == prefabName);

        public static ItemDrop.ItemData.SharedData Shared(string prefabName) =>
            Item(prefabName).Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

        public static Recipe RecipeOf(string prefabName) =>
            ObjectDB.instance.m_recipes.First(r => r && r.m_item && r.m_item.name == prefabName);

        /// <summary>Runs the action with the console captured, and returns what it printed.</summary>
        public static string Capture(Action action)
        {
            var old = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { action(); }
            finally { Console.SetOut(old); }
            return text.ToString();
        }

        public static void Step(int frames = 1) => Host.Step(frames);

        /// <summary>Whether a Greydwarf that far ahead of the player, facing him or away, notices him in its first frame.</summary>
        public static bool Noticed(float distance, bool facingAway = false)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), Player.transform.position + Vector3.forward * distance, Quaternion.Euler(0f, facingAway ? 0f : 180f, 0f));
            Step();
            var noticed = go.GetComponent<BaseAI>().IsAlerted();
            ZNetScene.instance.Destroy(go);
            return noticed;
        }

        /// <summary>Walks (or runs) forward for a second and steps back: the distance covered, the stamina spent and the Sneak gained.</summary>
        public static (double, double, double) Walk(bool run = false)
        {
            Player.AddStamina(1000f);
            var (from, stamina, sneak) = (Player.transform.position, Player.GetStamina(), Player.GetSkillLevel(Skills.SkillType.Sneak));
            Player.SetControls(Vector3.forward, false, false, false, false, false, run, false);
            Step(60);
            Player.SetControls(Vector3.zero, false, false, false, false, false, false, false);
            var walked = (Math.Round((Player.transform.position - from).magnitude, 3), Math.Round(stamina - Player.GetStamina(), 3), Math.Round(Player.GetSkillLevel(Skills.SkillType.Sneak) - sneak, 3));
            Player.transform.position = from;
            Player.GetSkills().SetSkillLevel(Skills.SkillType.Sneak, sneak);
            return walked;
        }
    }
}
