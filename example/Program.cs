// The host's part (not the loader's or the game's code): starts the plug-in as the loader would and the game stand-in
// around it, prints the mystical items that reached the item database, saves their icons, then runs typed console commands.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MysticalWeapons.Example
{
    public static class Host
    {
        public static MysticalWeapons.Plugin Plugin { get; private set; }
        public static Player Player { get; private set; }

        // The loader's part, then the game's: main menu, world (item database, net scene, game), console, local player.
        // Once per process: the plug-in's patches and the base prefabs are global, as in the game.
        public static void Start(int frames = 5)
        {
            if (Plugin) return;
            Plugin = new GameObject("BepInEx_Manager").AddComponent<MysticalWeapons.Plugin>();

            BasePrefabs.Build();
            var playerPrefab = BasePrefabs.Prefabs.First(go => go.name == "Player");

            var menu = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            menu.m_playerPrefab = playerPrefab;
            Frame.Step(); // runs FejdStartup.Start
            Object.Destroy(menu.gameObject); // the menu scene gives way to the world

            // Fields are filled while inactive, so Awake (and the plug-in's patches on it) sees them.
            var db = Inactive<ObjectDB>("_ObjectDB");
            db.m_items = new List<GameObject>(BasePrefabs.Items);
            db.m_recipes = new List<Recipe>(BasePrefabs.Recipes);
            db.m_StatusEffects = new List<StatusEffect>(BasePrefabs.StatusEffects);
            db.gameObject.SetActive(true);

            var scene = Inactive<ZNetScene>("_ZNetScene");
            scene.m_prefabs = new List<GameObject>(BasePrefabs.Prefabs);
            scene.gameObject.SetActive(true);

            new GameObject("_GameMain").AddComponent<Game>();
            Frame.Step(); // runs Game.Start, which spawns the local player from the net scene's Player prefab
            Player = Player.m_localPlayer;
            Terminal.InitTerminal();
            Step(frames);
        }

        // Runs one typed console line as the game's console would, then lets a few frames pass.
        public static bool Run(string line, int frames = 3)
        {
            bool known = Terminal.RunCommand(line);
            Step(frames);
            return known;
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) Frame.Step();
        }

        // The recipes the plug-in added: those named "Recipe_*" that the base game did not bring.
        public static List<Recipe> MysticalRecipes() =>
            ObjectDB.instance.m_recipes.Where(r => r && r.name.StartsWith("Recipe_") && !BasePrefabs.Recipes.Contains(r)
                && r.m_item && ObjectDB.instance.m_items.Contains(r.m_item.gameObject)).ToList();

        // The sprite's region of its texture, as PNG bytes.
        public static byte[] IconPng(Sprite icon)
        {
            var r = icon.rect;
            int x0 = (int)r.x, y0 = (int)r.y, w = (int)r.width, h = (int)r.height;
            var tex = new Texture2D(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    tex.SetPixel(x, y, icon.texture.GetPixel(x0 + x, y0 + y));
            tex.Apply();
            return tex.EncodeToPNG();
        }

        static T Inactive<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go.AddComponent<T>();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            Host.Start();

            var recipes = Host.MysticalRecipes();
            System.Console.WriteLine($"{recipes.Count} mystical items in the item database:");
            Directory.CreateDirectory("icons");
            foreach (var recipe in recipes)
            {
                var name = recipe.m_item.name;
                var station = recipe.m_craftingStation ? $"{recipe.m_craftingStation.name} level {recipe.m_minStationLevel}" : "by hand";
                var parts = recipe.m_resources.Select(q => $"{(q.m_resItem ? q.m_resItem.name : "?")} x{q.m_amount}"
                    + (q.m_amountPerLevel > 0 ? $" (+{q.m_amountPerLevel} per level)" : ""));
                var trophy = recipe.m_resources.FirstOrDefault(q => q.m_resItem && q.m_resItem.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy);
                System.Console.WriteLine($"  {name} ({station}): {string.Join(", ", parts)}" + (trophy != null ? $"; boss trophy {trophy.m_resItem.name}" : ""));

                var icons = recipe.m_item.m_itemData.m_shared.m_icons;
                if (icons != null && icons.Length > 0 && icons[0])
                    File.WriteAllBytes(Path.Combine("icons", name + ".png"), Host.IconPng(icons[0]));
            }

            string line;
            while ((line = System.Console.ReadLine()) != null)
                if (line.Trim().Length > 0) Host.Run(line.Trim());
        }
    }
}
