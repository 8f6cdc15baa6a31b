// Stand-in for the base game's prefabs (not the game's assets): the items, stations, creatures and effects the
// plug-in looks up by name, built plainly from box meshes and small generated textures under one inactive holder.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using IT = ItemDrop.ItemData.ItemType;
using Anim = ItemDrop.ItemData.AnimationState;
using Skill = Skills.SkillType;

public static class BasePrefabs
{
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    private static Transform s_holder;

    // name kind [damage]: the kind picks type, skill, animation and model shape.
    private const string ItemTable = @"
Wood mat; FineWood mat; Gold mat; ElderBark mat; Stone mat; Iron mat; Silver mat; BlackMetal mat; FlametalNew mat; Obsidian mat;
Crystal mat; SurtlingCore mat; LeatherScraps mat; LinenThread mat; GreydwarfEye mat; WolfHairBundle mat; WolfPelt mat;
WolfFang mat; Bloodbag mat; GemstoneBlue mat; Thunderstone mat; Wisp mat; Eitr mat; BarkaBranch mat; ElakingHairBundle mat;
TrophyBonemass trophy; TrophyDragonQueen trophy; TrophyGoblinKing trophy; TrophyFader trophy;
SwordIron sword slash:55; SwordSilver sword slash:75,spirit:25; SwordBlackmetal sword slash:85; SwordMistwalker sword slash:95,frost:15;
SwordIronFire sword slash:55,fire:30; SwordNiedhogg sword slash:125; SwordNiedhoggLightning sword slash:125,lightning:30;
KnifeButcher knife slash:12; KnifeSkollAndHati dual slash:60,pierce:60,poison:30; FistFenrirClaw fist slash:65,blunt:20;
SpearBronze spear pierce:40; SpearElderbark spear pierce:55; SpearWolfFang spear pierce:70; SpearCarapace spear pierce:95;
Battleaxe axe2 slash:70,chop:70; BattleaxeBlackmetal axe2 slash:95,chop:95; BattleaxeSkullSplittur axe2 slash:135,chop:135;
SledgeIron sledge blunt:95; SledgeDemolisher sledge blunt:135,pickaxe:80; THSwordKrom sword2 slash:120; THSwordSlayer sword2 slash:140;
StaffSkeleton staff; StaffLightning staff lightning:12; StaffGreenRoots staff pierce:10,poison:20; StaffShield staff;
StaffIceShards staff frost:20,pierce:10; StaffFireball staff fire:80,blunt:30; StaffThunderBlood staff lightning:40;
Wishbone utility; BeltStrength utility; Demister utility; MeadHealthMinor mead; MeadStaminaMinor mead;
CapeLinen cape; CapeDeerHide cape; CapeLox cape;
HelmetDrake helmet; HelmetFlametal helmet; HelmetPadded helmet; HelmetMage helmet; HelmetTrollLeather helmet;
ArmorFlametalChest chest; ArmorPaddedCuirass chest; ArmorMageChest chest; ArmorMageChest_Ashlands chest; ArmorTrollLeatherChest chest;
ArmorFlametalLegs legs; ArmorPaddedGreaves legs; ArmorMageLegs legs; ArmorTrollLeatherLegs legs";

    // kind: item type, skill, animation, attack animation, max quality
    private static readonly Dictionary<string, (IT type, Skill skill, Anim anim, string swing, int quality)> Kinds =
        new Dictionary<string, (IT, Skill, Anim, string, int)>
        {
            ["mat"] = (IT.Material, Skill.None, Anim.Unarmed, "", 1),
            ["trophy"] = (IT.Trophy, Skill.None, Anim.Unarmed, "", 1),
            ["sword"] = (IT.OneHandedWeapon, Skill.Swords, Anim.OneHanded, "swing_longsword", 4),
            ["knife"] = (IT.OneHandedWeapon, Skill.Knives, Anim.Knives, "knife_stab", 4),
            ["dual"] = (IT.TwoHandedWeapon, Skill.Knives, Anim.Knives, "dual_knives", 4),
            ["fist"] = (IT.TwoHandedWeapon, Skill.Unarmed, Anim.Unarmed, "fist_punch", 4),
            ["spear"] = (IT.OneHandedWeapon, Skill.Spears, Anim.OneHanded, "spear_poke", 4),
            ["axe2"] = (IT.TwoHandedWeapon, Skill.Axes, Anim.TwoHandedAxe, "battleaxe_attack", 4),
            ["sledge"] = (IT.TwoHandedWeapon, Skill.Clubs, Anim.TwoHandedClub, "swing_sledge", 4),
            ["sword2"] = (IT.TwoHandedWeapon, Skill.Swords, Anim.Greatsword, "greatsword", 4),
            ["staff"] = (IT.TwoHandedWeapon, Skill.ElementalMagic, Anim.Staves, "staff_fireball", 4),
            ["utility"] = (IT.Utility, Skill.None, Anim.Unarmed, "", 1),
            ["mead"] = (IT.Consumable, Skill.None, Anim.Unarmed, "", 1),
            ["cape"] = (IT.Shoulder, Skill.None, Anim.Unarmed, "", 4),
            ["helmet"] = (IT.Helmet, Skill.None, Anim.Unarmed, "", 4),
            ["chest"] = (IT.Chest, Skill.None, Anim.Unarmed, "", 4),
            ["legs"] = (IT.Legs, Skill.None, Anim.Unarmed, "", 4),
        };

    // result station ("-" for none) resources
    private const string RecipeTable = @"
SwordIron forge Iron:20,Wood:2; HelmetPadded forge Iron:10,LinenThread:20; Battleaxe forge Iron:30,ElderBark:4;
CapeLinen piece_workbench LinenThread:20,Silver:1; ArmorTrollLeatherChest piece_workbench LeatherScraps:10;
SwordNiedhogg blackforge BlackMetal:10,FlametalNew:20; KnifeSkollAndHati blackforge BlackMetal:10,Eitr:20;
StaffLightning piece_magetable Eitr:16,Thunderstone:1; MeadHealthMinor - Bloodbag:2";

    // Player bones: name, parent, offset from the parent.
    private static readonly (string bone, string parent, Vector3 at)[] Skeleton =
    {
        ("Hips", "Armature", new Vector3(0f, 1f, 0f)), ("Spine", "Hips", new Vector3(0f, 0.1f, 0f)),
        ("Spine1", "Spine", new Vector3(0f, 0.15f, 0f)), ("Spine2", "Spine1", new Vector3(0f, 0.15f, 0f)),
        ("Neck", "Spine2", new Vector3(0f, 0.15f, 0f)), ("Head", "Neck", new Vector3(0f, 0.1f, 0f)),
        ("LeftShoulder", "Spine2", new Vector3(-0.08f, 0.1f, 0f)), ("LeftArm", "LeftShoulder", new Vector3(-0.12f, 0f, 0f)),
        ("LeftForeArm", "LeftArm", new Vector3(-0.28f, 0f, 0f)), ("LeftHand", "LeftForeArm", new Vector3(-0.25f, 0f, 0f)),
        ("LeftHandIndex1", "LeftHand", new Vector3(-0.08f, 0f, 0f)),
        ("RightShoulder", "Spine2", new Vector3(0.08f, 0.1f, 0f)), ("RightArm", "RightShoulder", new Vector3(0.12f, 0f, 0f)),
        ("RightForeArm", "RightArm", new Vector3(0.28f, 0f, 0f)), ("RightHand", "RightForeArm", new Vector3(0.25f, 0f, 0f)),
        ("RightHandIndex1", "RightHand", new Vector3(0.08f, 0f, 0f)),
        ("LeftUpLeg", "Hips", new Vector3(-0.1f, -0.05f, 0f)), ("LeftLeg", "LeftUpLeg", new Vector3(0f, -0.45f, 0f)),
        ("LeftFoot", "LeftLeg", new Vector3(0f, -0.42f, 0f)), ("LeftToeBase", "LeftFoot", new Vector3(0f, -0.05f, 0.12f)),
        ("RightUpLeg", "Hips", new Vector3(0.1f, -0.05f, 0f)), ("RightLeg", "RightUpLeg", new Vector3(0f, -0.45f, 0f)),
        ("RightFoot", "RightLeg", new Vector3(0f, -0.42f, 0f)), ("RightToeBase", "RightFoot", new Vector3(0f, -0.05f, 0.12f)),
    };

    public static List<GameObject> Build()
    {
        if (s_holder) return Prefabs;
        var holder = new GameObject("BasePrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        s_holder = holder.transform;

        var hitFx = Fx("vfx_HitSparks", "sparks", new Color(1f, 0.8f, 0.4f), "gnista");

        foreach (var row in Rows(ItemTable)) Items.Add(Item(row[0], row[1], row.Length > 2 ? row[2] : "", hitFx));
        Prefabs.AddRange(Items);
        BuildSpecials();
        BuildWorld();
        foreach (var row in Rows(RecipeTable))
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + row[0];
            recipe.m_item = Find(row[0]).GetComponent<ItemDrop>();
            recipe.m_craftingStation = recipe.m_repairStation = row[1] != "-" ? Find(row[1]).GetComponent<CraftingStation>() : null;
            recipe.m_resources = row[2].Split(',').Select(r => r.Split(':')).Select(kv => new Piece.Requirement
            { m_resItem = Find(kv[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(kv[1]), m_amountPerLevel = 1 }).ToArray();
            Recipes.Add(recipe);
        }
        return Prefabs;
    }

    private static IEnumerable<string[]> Rows(string table) =>
        table.Split(';').Select(r => r.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)).Where(r => r.Length > 0);

    private static GameObject Find(string name) => Prefabs.First(p => p.name == name);

    private static GameObject Prefab(string name, bool add = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_holder, false);
        if (add) Prefabs.Add(go);
        return go;
    }

    // ---- items ----

    private static GameObject Item(string name, string kindName, string damage, EffectList hitFx)
    {
        var (type, skill, anim, swing, quality) = Kinds[kindName];
        var go = Prefab(name, false);
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        go.AddComponent<Floating>();
        Color colour = ColourOf(name);
        var mesh = Box(kindName == "mat" || kindName == "trophy" ? new Vector3(0.3f, 0.2f, 0.3f) : new Vector3(0.08f, 1f, 0.08f));
        var attach = Child(go.transform, "attach");
        var material = MaterialOf(name, colour);
        if (skill != Skill.None) material.SetFloat("_Metallic", 1f); // weapons and tools are metal
        Model(attach, "model", mesh, material);

        var shared = drop.m_itemData.m_shared;
        drop.m_itemData.m_dropPrefab = go;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_skillType = skill;
        shared.m_animationState = anim;
        shared.m_maxQuality = quality;
        // Stack size here follows only the item type (50 for materials, 10 for trophies and
        // consumables, 1 for the rest), so every material stacks alike, unlike the game, where
        // stack sizes differ between items of the same type.
        shared.m_maxStackSize = type == IT.Material ? 50 : type == IT.Trophy || type == IT.Consumable ? 10 : 1;
        // Weight here is fixed per type (1 for materials, 2 for everything else), unlike the game,
        // where each item has its own weight.
        shared.m_weight = type == IT.Material ? 1f : 2f;
        shared.m_icons = new[] { Icon(name, colour) };
        shared.m_damages = ParseDamage(damage);
        shared.m_damagesPerLevel = ParseDamage(string.Join(",", damage.Split(',').Where(d => d.Contains(':')).Select(d => d.Split(':')[0] + ":6")));
        if (skill != Skill.None)
        {
            shared.m_useDurability = true;
            shared.m_maxDurability = 200f;
            shared.m_hitEffect = hitFx;
            shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = swing, m_attackStamina = 15f, m_attackRange = 1.8f };
            shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = swing + "_secondary", m_attackStamina = 30f, m_damageMultiplier = 2f };
        }
        if (type == IT.Helmet || type == IT.Chest || type == IT.Legs || type == IT.Shoulder) Armour(go, name, type, colour);
        if (type == IT.Consumable)
            shared.m_consumeStatusEffect = Effect<SE_Stats>(name == "MeadHealthMinor" ? "Potion_health_minor" : "Potion_stamina_minor");
        return go;
    }

    // Worn pieces: the body paint on chest and legs, and a skinned piece on the bone it covers.
    private static void Armour(GameObject go, string name, IT type, Color colour)
    {
        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        // Every helmet, chest and legs piece gets the same armour of 20 and every cape 1, unlike
        // the game, where each armour piece has its own value.
        shared.m_armor = type == IT.Shoulder ? 1f : 20f;
        shared.m_armorPerLevel = 2f;
        shared.m_equipDuration = 1f;
        if (type == IT.Chest || type == IT.Legs)
        {
            var paint = MaterialOf(name + "_paint", colour);
            paint.SetTexture(type == IT.Chest ? "_ChestTex" : "_LegsTex", Texture(name + "_paint", colour, 32));
            shared.m_armorMaterial = paint;
        }
        if (type == IT.Helmet) return; // worn as its attach model
        var skin = Child(go.transform, "attach_skin");
        string bone = type == IT.Legs ? "Hips" : "Spine1";
        var mesh = Skinned(Box(type == IT.Legs ? new Vector3(0.4f, 0.9f, 0.3f) : new Vector3(0.45f, 0.45f, 0.3f)), bone);
        var smr = Child(skin, name + "_" + bone).gameObject.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        var material = MaterialOf(name + "_worn", colour);
        material.SetColor("_EmissionColor", type == IT.Chest ? colour * 0.3f : Color.black);
        material.SetTexture("_BumpMap", Texture(name + "_bump", new Color(0.5f, 0.5f, 1f), 16));
        if (type == IT.Shoulder)
        {
            material.SetFloat("_Cull", 0f);
            material.SetTexture("_StyleTex", Texture(name + "_style", colour, 16));
        }
        smr.sharedMaterial = material;
    }

    // ---- what particular items carry ----

    private static void BuildSpecials()
    {
        // Swords with their effects in the attach bone.
        var niedhogg = Find("SwordNiedhogg").transform.Find("attach");
        Particles(niedhogg, "embers", new Color(1f, 0.3f, 0.2f), "ember");
        Lamp(niedhogg, "glow", new Color(1f, 0.4f, 0.3f));
        var thundering = Find("SwordNiedhoggLightning").transform.Find("attach");
        var lightning = Particles(thundering, "Lightning", new Color(0.6f, 0.8f, 1f), "lightning_spark");
        Particles(lightning.transform, "smoke", new Color(0.3f, 0.3f, 0.4f), "wispysmoke");
        Particles(lightning.transform, "fangglow", new Color(0.4f, 0.6f, 1f), "DraugrFangGlow");
        Lamp(thundering, "glow", new Color(0.5f, 0.7f, 1f));
        var fire = Find("SwordIronFire").transform.Find("attach");
        Particles(fire, "flames", new Color(1f, 0.5f, 0.1f), "flame_sword");
        Particles(fire, "sparks", new Color(1f, 0.8f, 0.3f), "gnista_sword");
        Particles(fire, "smoke", new Color(0.2f, 0.2f, 0.2f), "smoke_soft");
        Lamp(fire, "glow", new Color(1f, 0.5f, 0.1f));
        // Legs with the flametal's glow on them.
        var flametal = Find("ArmorFlametalLegs").transform.Find("attach_skin");
        Particles(flametal, "embers", new Color(1f, 0.45f, 0.1f), "ember");
        Lamp(flametal, "glow", new Color(1f, 0.45f, 0.1f));
        Shared("Iron").m_teleportable = false; // ore stays behind at a portal

        // Two knives: loose in the attach bone, skinned for the hands, crossed on the back.
        var knives = Find("KnifeSkollAndHati");
        var attach = knives.transform.Find("attach");
        Object.DestroyImmediate(attach.Find("model").gameObject);
        var blade = Box(new Vector3(0.05f, 0.45f, 0.02f));
        var steel = MaterialOf("KnifeSkollAndHati", ColourOf("KnifeSkollAndHati"));
        foreach (var side in new[] { "Skoll", "Hati" })
        {
            var knife = Model(attach, side, blade, steel);
            knife.transform.localPosition = new Vector3(side == "Skoll" ? -0.1f : 0.1f, 0f, 0f);
            Particles(knife.transform, "UpgraderGlow", new Color(0.4f, 0.9f, 1f), "glow");
        }
        var skinned = Skinned(Box(new Vector3(0.25f, 0.45f, 0.02f)), "RightHand");
        var smr = Child(Child(knives.transform, "attach_skin"), "knives").gameObject.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = skinned;
        smr.sharedMaterial = steel;
        var back = Child(knives.transform, "attach_back");
        foreach (var side in new[] { "Skoll", "Hati" }) Model(back, side, blade, steel);

        // Staffs fire or spawn a prefab of their own.
        var skeleton = Creature("Skeleton_Friendly", "$enemy_skeleton", 40f);
        skeleton.AddComponent<Tameable>();
        // Plain creatures to fight: an undead one and a forest monster.
        var backstab = Fx("fx_backstab", "blood", new Color(0.6f, 0f, 0f), "blood");
        foreach (var (creature, faction) in new[] { ("Draugr", Character.Faction.Undead), ("Greydwarf", Character.Faction.ForestMonsters) })
        {
            var monster = Creature(creature, "$enemy_" + creature.ToLowerInvariant(), 100f);
            monster.GetComponent<Character>().m_faction = faction;
            monster.GetComponent<Character>().m_backstabHitEffects = backstab;
            monster.AddComponent<MonsterAI>();
        }
        var summon = Projectile("staff_skeleton_projectile", "", 0f);
        var spawner = Child(summon.transform, "spawn").gameObject.AddComponent<SpawnAbility>();
        spawner.m_spawnPrefab = new[] { skeleton };
        spawner.m_maxSpawned = 3;
        spawner.m_setMaxInstancesFromWeaponLevel = true;
        spawner.m_levelUpSettings = new List<SpawnAbility.LevelUpSettings>
        {
            new SpawnAbility.LevelUpSettings { m_skill = Skill.BloodMagic, m_skillLevel = 10, m_setLevel = 2, m_maxSpawns = 2 },
            new SpawnAbility.LevelUpSettings { m_skill = Skill.BloodMagic, m_skillLevel = 60, m_setLevel = 3, m_maxSpawns = 3 },
        };
        var staffSkeleton = Find("StaffSkeleton");
        var equiped = Child(staffSkeleton.transform.Find("attach"), "equiped");
        var flames = Particles(equiped, "flames", new Color(0.5f, 0.9f, 1f, 0.8f), "flame_staff");
        var col = flames.colorOverLifetime;
        col.enabled = true;
        var fade = new Gradient();
        fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(fade);
        Particles(equiped, "sparks", new Color(0.7f, 1f, 1f), "gnista_staff");
        Staff("StaffSkeleton", summon, null, Skill.BloodMagic, "staff_summon");
        Shared("StaffSkeleton").m_attack.m_attackHealthPercentage = 40f; // blood magic costs health
        Staff("StaffLightning", Projectile("staff_lightning_projectile", "lightning:12", 0f), null, Skill.ElementalMagic, "staff_lightning");
        Staff("StaffThunderBlood", Find("staff_lightning_projectile"), null, Skill.BloodMagic, "staff_lightning");
        Staff("StaffFireball", Projectile("staff_fireball_projectile", "fire:80,blunt:30", 0f), null, Skill.ElementalMagic, "staff_fireball");
        Staff("StaffIceShards", Projectile("staff_iceshard_projectile", "frost:20,pierce:10", 0f), null, Skill.ElementalMagic, "staff_rapidfire");
        var roots = Prefab("staff_greenroots_spawn");
        roots.AddComponent<ZNetView>();
        roots.AddComponent<Aoe>().m_damage = ParseDamage("pierce:10,poison:20");
        Staff("StaffGreenRoots", null, roots, Skill.ElementalMagic, "staff_summon");
        var ward = Prefab("staff_shield_aoe");
        ward.AddComponent<Aoe>().m_statusEffect = "Staff_shield";
        var shield = Effect<SE_Shield>("Staff_shield");
        shield.m_ttl = 120f;
        shield.m_absorbDamage = 300f;
        Staff("StaffShield", ward, null, Skill.BloodMagic, "staff_shield");

        // Utility items.
        var ball = Prefab("demister_ball");
        var field = Child(ball.transform, "effects");
        field.gameObject.AddComponent<Demister>();
        field.gameObject.AddComponent<ParticleSystemForceField>().endRange = 6f;
        Particles(field, "wisp", new Color(0.8f, 0.9f, 1f), "wisp");
        Lamp(field, "light", new Color(0.8f, 0.9f, 1f));
        var demister = Effect<SE_Demister>("Demister");
        demister.m_ballPrefab = ball;
        Shared("Demister").m_equipStatusEffect = demister;
        var belt = Effect<SE_Stats>("BeltStrength");
        belt.m_addMaxCarryWeight = 150f;
        Shared("BeltStrength").m_equipStatusEffect = belt;

        // The two effects looked up in the scene.
        var chain = Prefab("ChainLightning");
        chain.AddComponent<Aoe>().m_damage = ParseDamage("lightning:30");
        var strike = Prefab("fx_chainlightning_hit");
        Particles(strike.transform, "bolt", new Color(0.6f, 0.8f, 1f), "lightning_spark");
        Lamp(strike.transform, "flash", new Color(0.6f, 0.8f, 1f));
    }

    private static void Staff(string name, GameObject projectile, GameObject spawn, Skill skill, string animation)
    {
        var shared = Shared(name);
        shared.m_skillType = skill;
        shared.m_attack = new Attack
        {
            m_attackType = projectile ? Attack.AttackType.Projectile : Attack.AttackType.None, m_attackAnimation = animation,
            m_attackProjectile = projectile, m_spawnOnTrigger = spawn, m_attackStamina = 0f, m_attackEitr = 20f,
            m_projectileVel = 30f, m_projectiles = 1, m_attackOriginJoint = "RightHand", m_attackHeight = 1.5f,
        };
        shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
    }

    private static GameObject Projectile(string name, string damage, float ttl)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Projectile>().m_damage = ParseDamage(damage);
        Particles(go.transform, "trail", ColourOf(name), "flame_projectile");
        return go;
    }

    private static GameObject Creature(string name, string displayName, float health)
    {
        var go = Figure(name);
        go.layer = LayerMask.NameToLayer("character");
        var character = go.AddComponent<Humanoid>();
        character.m_name = displayName;
        character.m_health = health;
        return go;
    }

    private static GameObject Figure(string name)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>();
        Body(go);
        Model(Child(go.transform, "Visual"), "body", Box(new Vector3(0.5f, 1.8f, 0.4f)), MaterialOf(name, ColourOf(name)));
        return go;
    }

    private static ItemDrop.ItemData.SharedData Shared(string name) => Find(name).GetComponent<ItemDrop>().m_itemData.m_shared;

    private static T Effect<T>(string name) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = "$se_" + name.ToLowerInvariant();
        StatusEffects.Add(se);
        return se;
    }

    // ---- the world: stations, the portal, a bed, the trader, the player ----

    private static void BuildWorld()
    {
        foreach (var station in new[] { "forge", "piece_workbench", "blackforge", "piece_magetable" })
        {
            var go = Building(station, new Vector3(1.5f, 1.2f, 1f));
            go.AddComponent<CraftingStation>().m_name = "$piece_" + station.Replace("piece_", "");
        }

        var portal = Building("portal_wood", new Vector3(2f, 3f, 0.3f));
        var found = Child(portal.transform, "_target_found_red");
        found.gameObject.SetActive(false);
        found.gameObject.AddComponent<EffectFade>();
        Particles(found, "swirl", new Color(1f, 0.2f, 0.1f), "portal_swirl");
        var dark = Particles(found, "void", new Color(0.02f, 0f, 0.05f), "portal_void");
        Particles(dark.transform, "sparks", new Color(1f, 0.4f, 0.2f), "gnista_portal");
        Lamp(found, "light", new Color(1f, 0.3f, 0.2f));
        Child(found, "hum").gameObject.AddComponent<AudioSource>();

        var bed = Building("bed", new Vector3(1f, 0.5f, 2f));
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed.transform, "spawnpoint");

        var trader = Figure("Haldor").AddComponent<Trader>();
        trader.m_items.Add(new Trader.TradeItem { m_prefab = Find("BeltStrength").GetComponent<ItemDrop>(), m_price = 950 });
        trader.m_items.Add(new Trader.TradeItem { m_prefab = Find("MeadHealthMinor").GetComponent<ItemDrop>(), m_price = 60, m_stack = 5, m_requiredGlobalKey = "defeated_eikthyr" });

        BuildPlayer();
    }

    private static GameObject Building(string name, Vector3 size)
    {
        var go = Prefab(name);
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Piece>();
        go.AddComponent<BoxCollider>().size = size;
        Model(go.transform, "model", Box(size), MaterialOf(name, ColourOf(name)));
        return go;
    }

    // A body skinned to a plain humanoid skeleton: one box per bone, weighted fully to it.
    private static void BuildPlayer()
    {
        var go = Prefab("Player");
        go.AddComponent<ZNetView>();
        go.layer = LayerMask.NameToLayer("character");
        Body(go);
        var visual = Child(go.transform, "Visual");
        var bones = new Dictionary<string, Transform> { ["Armature"] = Child(visual, "Armature") };
        foreach (var (bone, parent, at) in Skeleton)
        {
            bones[bone] = Child(bones[parent], bone);
            bones[bone].localPosition = at;
        }
        var body = Child(visual, "body");
        var list = Skeleton.Select(s => bones[s.bone]).ToArray();
        var parts = Skeleton.Select(s => Skinned(Box(new Vector3(0.12f, 0.12f, 0.12f)), s.bone)).ToArray();
        var mesh = new Mesh { name = "body" };
        mesh.vertices = parts.SelectMany(p => p.vertices).ToArray();
        mesh.normals = parts.SelectMany(p => p.normals).ToArray();
        mesh.uv = parts.SelectMany(p => p.uv).ToArray();
        mesh.triangles = parts.SelectMany((p, i) => p.triangles.Select(t => t + i * p.vertexCount)).ToArray();
        mesh.boneWeights = parts.SelectMany(p => p.boneWeights).ToArray();
        mesh.bindposes = BindPoses;
        mesh.RecalculateBounds();
        var smr = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = list;
        smr.rootBone = bones["Hips"];
        smr.sharedMaterial = MaterialOf("PlayerBody", new Color(0.85f, 0.7f, 0.6f));
        go.AddComponent<ZSyncAnimation>();
        var player = go.AddComponent<Player>();
        player.m_baseEitr = 60f;
        player.m_dodgeEffects = Fx("vfx_dodge", "dust", new Color(0.7f, 0.65f, 0.55f), "dust");
        var vis = go.AddComponent<VisEquipment>();
        vis.m_bodyModel = smr;
        vis.m_leftHand = Child(bones["LeftHand"], "LeftHand_Attach");
        vis.m_rightHand = Child(bones["RightHand"], "RightHand_Attach");
        vis.m_helmet = Child(bones["Head"], "Helmet_attach");
        vis.m_backShield = Child(bones["Spine2"], "BackShield_attach");
        vis.m_backMelee = Child(bones["Spine2"], "BackOneHanded_attach");
        vis.m_visual = visual.gameObject;
    }

    // ---- building blocks ----

    // A body's collider, standing on the ground.
    private static void Body(GameObject go)
    {
        var box = go.AddComponent<BoxCollider>();
        (box.size, box.center) = (new Vector3(0.5f, 1.8f, 0.4f), new Vector3(0f, 0.9f, 0f));
    }

    // An effect prefab of one particle system, as an effect list.
    private static EffectList Fx(string name, string particles, Color colour, string material)
    {
        var fx = Prefab(name);
        Particles(fx.transform, particles, colour, material);
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx } } };
    }

    // Where a bone rests in the body's space (the skeleton's offsets summed up to the root).
    private static Vector3 Rest(string bone)
    {
        var at = Vector3.zero;
        for (int i = Array.FindIndex(Skeleton, s => s.bone == bone); i >= 0; i = Array.FindIndex(Skeleton, s => s.bone == Skeleton[i].parent))
            at += Skeleton[i].at;
        return at;
    }

    private static Matrix4x4[] BindPoses => Skeleton.Select(s => Matrix4x4.Translate(-Rest(s.bone))).ToArray();

    // A worn piece is skinned like the body (same bone order), so the wearer's bones drive it: the box sits at the bone's rest place, all on that bone.
    private static Mesh Skinned(Mesh mesh, string bone)
    {
        int index = Array.FindIndex(Skeleton, s => s.bone == bone);
        mesh.vertices = mesh.vertices.Select(v => v + Rest(bone)).ToArray();
        mesh.boneWeights = Enumerable.Repeat(new BoneWeight { boneIndex0 = index, weight0 = 1f }, mesh.vertexCount).ToArray();
        mesh.bindposes = BindPoses;
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Transform Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    private static GameObject Model(Transform parent, string name, Mesh mesh, Material material)
    {
        var t = Child(parent, name);
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        return t.gameObject;
    }

    private static ParticleSystem Particles(Transform parent, string name, Color colour, string material)
    {
        var t = Child(parent, name);
        var ps = t.gameObject.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startColor = colour;
        main.startSizeMultiplier = 0.2f;
        main.startLifetimeMultiplier = 1f;
        var emission = ps.emission;
        emission.rateOverTimeMultiplier = 20f;
        var mat = new Material(Shader.Find("Particles/Standard Unlit")) { name = material };
        mat.SetColor("_TintColor", colour);
        mat.SetTexture("_MainTex", Texture(material, colour, 8));
        t.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = mat;
        return ps;
    }

    private static void Lamp(Transform parent, string name, Color colour)
    {
        var light = Child(parent, name).gameObject.AddComponent<Light>();
        light.color = colour;
        light.intensity = 1.5f;
        light.range = 4f;
    }

    private static Material MaterialOf(string name, Color colour)
    {
        var mat = new Material(Shader.Find("Custom/Creature")) { name = name + "_mat" };
        mat.SetColor("_Color", Color.white);
        mat.SetColor("_EmissionColor", Color.black);
        mat.SetTexture("_MainTex", Texture(name, colour, 16));
        return mat;
    }

    // A small texture of the colour with a fixed grain, so its shading is not flat.
    private static Texture2D Texture(string name, Color colour, int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name + "_d" };
        var rng = new System.Random(name.GetStableHashCode());
        var pixels = new Color[size * size];
        for (int i = 0; i < pixels.Length; i++)
        {
            float v = 0.8f + 0.4f * (float)rng.NextDouble();
            pixels[i] = new Color(Mathf.Clamp01(colour.r * v), Mathf.Clamp01(colour.g * v), Mathf.Clamp01(colour.b * v), 1f);
        }
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    private static Sprite Icon(string name, Color colour)
    {
        var tex = Texture(name + "_icon", colour, 32);
        var sprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static Color ColourOf(string name)
    {
        int h = name.GetStableHashCode();
        return Color.HSVToRGB((h & 0xffff) / 65536f, 0.5f, 0.8f);
    }

    private static HitData.DamageTypes ParseDamage(string spec)
    {
        object d = new HitData.DamageTypes();
        foreach (var kv in spec.Split(',').Select(p => p.Split(':')).Where(kv => kv.Length == 2))
            typeof(HitData.DamageTypes).GetField("m_" + kv[0]).SetValue(d, float.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture));
        return (HitData.DamageTypes)d;
    }

    // An axis-aligned box of the size, centred on the origin, with a face each of four vertices.
    private static Mesh Box(Vector3 size)
    {
        var h = size * 0.5f;
        var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
        foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, v = Vector3.Cross(n, u);
            int first = verts.Count;
            foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            {
                verts.Add(Vector3.Scale(n + u * a + v * b, h));
                normals.Add(n);
                uvs.Add(new Vector2((a + 1f) / 2f, (b + 1f) / 2f));
            }
            tris.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
        }
        var mesh = new Mesh { name = "box" };
        mesh.vertices = verts.ToArray();
        mesh.normals = normals.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }
}
