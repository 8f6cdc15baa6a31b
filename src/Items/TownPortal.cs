/*
 * Builds a blue portal prefab from the swirl of the game's wooden portal, opens pairs of linked
 * ends for a player, and closes or expires them across the network. BeginOpen places the near end
 * in front of the player. FinishOpen must follow it: it creates the home end at the spawn point
 * and writes into each end the other's position and rotation, plus the owner, opened time and
 * ready time. An owner's older ends close when a newer end of theirs is seen, when a routed close
 * RPC raises the cutoff kept in Cutoffs, or when the configured timeout passes. PortalEnd runs on
 * each loaded end: it grows into shape, removes itself once closed, lays itself on the ground and
 * teleports the local player who steps in.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MysticalWeapons.Items
{
    /// <summary>Marks the end of a portal opened by <see cref="PortalScroll"/>.</summary>
    internal static class TownPortal
    {
        public const string PrefabName = "PortalScroll_Portal";

        private const string SourcePrefab = "portal_wood";
        private const string SourceEffect = "_target_found_red";

        /// <summary>
        /// ZDO keys shared by both ends. OpenedKey and ReadyKey hold ZNet time ticks, OwnerKey
        /// holds the player ID, and PairKey holds the other end's ZDO id.
        /// </summary>
        internal const string TargetKey = "mw_portal_target";
        internal const string TargetRotKey = "mw_portal_target_rot";
        internal const string PairKey = "mw_portal_pair";
        internal const string OwnerKey = "mw_portal_owner";
        internal const string SnapKey = "mw_portal_snap";
        internal const string HomeKey = "mw_portal_home";
        internal const string AtBedKey = "mw_portal_at_bed";
        internal const string OpenedKey = "mw_portal_opened";
        internal const string ReadyKey = "mw_portal_ready";
        // Where the player's bed stands, written by the client when the bed is his spawn.
        private const string BedDataKey = "mw_portal_bed2";
        /// <summary>
        /// Metres the home end stands in front of the bed base, along the bed's forward direction.
        /// </summary>
        private const float BedFootOffset = 1.5f;
        private const string CloseRpc = "MysticalWeapons_PortalScroll_Close";
        /// <summary>
        /// Metres in front of the player at which the near end is placed.
        /// </summary>
        private const float FieldDistance = 2f;
        // One that never got its partner fades rather than hanging about for ever.
        private const float AbandonedSeconds = 10f;
        /// <summary>
        /// Built once and cached; BeginOpen opens nothing until it exists.
        /// </summary>
        private static GameObject _prefab;

        /// <summary>
        /// Per owner, the opened time below which their ends count as closed. It only grows, and is
        /// cleared when a game starts.
        /// </summary>
        private static readonly Dictionary<long, long> Cutoffs = new Dictionary<long, long>();

        public static GameObject GetOrCreatePrefab(System.Func<string, GameObject> findVanilla)
        {
            if (_prefab) return _prefab;

            GameObject source = findVanilla(SourcePrefab);
            Transform effect = source ? source.transform.Find(SourceEffect) : null;
            // Nothing is cached on failure, so the next call tries again.
            if (!effect)
            {
                Plugin.Log.LogError("PortalScroll_Portal: vanilla '" + SourcePrefab + "/" + SourceEffect + "' not found");
                return null;
            }

            GameObject prefab = MysticalItem.NewPrefab(PrefabName);
            // Persistent, so ends stay in the world save until they are removed.
            prefab.AddComponent<ZNetView>().m_persistent = true;
            prefab.AddComponent<PortalEnd>();

            GameObject swirl = Object.Instantiate(effect.gameObject, prefab.transform);
            swirl.name = "swirl";
            swirl.SetActive(true);
            Object.DestroyImmediate(swirl.GetComponent<EffectFade>());
            swirl.transform.localPosition = Vector3.up * 0.52f;
            swirl.transform.localRotation = Quaternion.identity;
            // (0.75, 1.2, 0.25) × 0.82 gives a local scale of 0.615 × 0.984 × 0.205.
            swirl.transform.localScale = new Vector3(0.75f, 1.2f, 0.25f) * 0.82f;

            // Records the depth factor given to each system so that its children can undo it.
            Dictionary<Transform, float> applied = new Dictionary<Transform, float>();
            // Each dark system ends up three times as deep in z, and every other one keeps its own
            // depth, because a child divides by the factors already applied to its ancestors. This
            // relies on parents being listed before their children. Example: a void system under a
            // void parent gets 3 / 3 = 1 and is left alone, while a coloured one under it gets 1 /
            // 3.
            foreach (ParticleSystem ps in swirl.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The swirl root keeps the scale set above.
                if (ps.transform == swirl.transform) continue;
                float parentZ = 1f;
                for (Transform p = ps.transform.parent; p != swirl.transform; p = p.parent)
                    if (applied.TryGetValue(p, out float f)) parentZ *= f;
                float fix = (IsVoid(ps) ? 3f : 1f) / parentZ;
                // Systems that need no change are not recorded, so their children see a factor of
                // 1 from them.
                if (!Mathf.Approximately(fix, 1f))
                {
                    ps.transform.localScale = Vector3.Scale(ps.transform.localScale, new Vector3(1f, 1f, fix));
                    applied[ps.transform] = fix;
                }
            }
            Recolour(swirl);

            // The demister is optional; without it the prefab is still built.
            AddDemister(prefab, findVanilla);
            _prefab = prefab;

            Plugin.Log.LogInfo("PortalScroll_Portal: swirl from " + SourcePrefab + "/" + SourceEffect + ", recoloured blue");
            return _prefab;
        }

        private const string WispSource = "Demister";

        /// <summary>
        /// Copies the mist-clearing area from the Demister item's ball and widens it to the
        /// configured radius. The radius is read only here, when the prefab is first built, so a
        /// later config change does not reach the cached prefab.
        /// </summary>
        private static void AddDemister(GameObject root, System.Func<string, GameObject> findVanilla)
        {
            float radius = PortalScroll.MistClearRadius.Value;
            // A radius of zero or less means no mist clearing at all.
            if (radius <= 0f) return;
            GameObject wisp = findVanilla(WispSource);
            // The chain runs from the item, to its equip status effect, to that effect's ball
            // prefab, to the Demister inside it. Any missing link leaves area null.
            SE_Demister mist = wisp ? wisp.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_equipStatusEffect as SE_Demister : null;
            Demister area = mist && mist.m_ballPrefab ? mist.m_ballPrefab.GetComponentInChildren<Demister>(true) : null;
            if (!area || !area.GetComponent<ParticleSystemForceField>())
            {
                Plugin.Log.LogWarning("PortalScroll_Portal: no '" + WispSource + "' demister to copy; portals won't clear mist");
                return;
            }
            GameObject cloud = Object.Instantiate(area.gameObject, root.transform);
            cloud.name = "demister";
            cloud.transform.localPosition = Vector3.up;
            cloud.transform.localRotation = Quaternion.identity;
            ParticleSystemForceField field = cloud.GetComponent<ParticleSystemForceField>();
            float built = field.endRange;
            // The force field's endRange is set to the radius; the original value is only logged.
            field.endRange = radius;
            Plugin.Log.LogInfo(PrefabName + ": clears mist like '" + wisp.name + "' (" + area.name
                + ", its radius " + built.ToString("0.#") + " m, ours " + radius.ToString("0.#") + " m)");
        }

        private static bool IsVoid(ParticleSystem ps)
        {
            // Particles whose brightest start-colour channel is under 0.1 count as dark. Recolour
            // keeps their colour, and GetOrCreatePrefab triples their depth.
            return ps.main.startColor.colorMax.maxColorComponent < 0.1f;
        }

        private static void Recolour(GameObject go)
        {
            Color inner = new Color(0.30f, 0.42f, 1.0f);
            Color outer = new Color(0.55f, 0.45f, 1.0f);

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Hierarchy scaling lets the transform scale that Form animates also shrink and
                // grow the particles.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;

                bool dark = IsVoid(ps);
                if (!dark)
                    main.startColor = new ParticleSystem.MinMaxGradient(inner, outer);

                ParticleSystem.ColorOverLifetimeModule cl = ps.colorOverLifetime;
                if (cl.enabled && !dark)
                {
                    // White colour keys with the old alpha keys keep the fade but let the new blue
                    // start colour show. A missing gradient falls back to a new Gradient's alpha
                    // keys.
                    Gradient g = new Gradient();
                    g.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        (cl.color.gradient ?? new Gradient()).alphaKeys);
                    cl.color = g;
                }

                ParticleSystem.TrailModule tr = ps.trails;
                if (tr.enabled)
                {
                    tr.colorOverLifetime = new ParticleSystem.MinMaxGradient(new Color(0.6f, 0.7f, 1.0f));
                    tr.inheritParticleColor = true;
                }

                // The upward gush is carried by custom data, not by the main colour.
                ParticleSystem.CustomDataModule cd = ps.customData;
                if (cd.enabled && cd.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color)
                {
                    // The gush runs from a bright pale blue to a deep blue at full alpha, and its
                    // start speed drops to 0.35.
                    Gradient up = new Gradient();
                    up.SetKeys(
                        new[] { new GradientColorKey(new Color(1.6f, 1.8f, 3.0f), 0f), new GradientColorKey(new Color(0.35f, 0.4f, 1.8f), 1f) },
                        new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                    cd.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(up));
                    main.startSpeed = 0.35f;
                }
            }

            // Every light gets the same blue at intensity 3; Form later scales up from this value.
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                light.color = new Color(0.35f, 0.45f, 1.0f);
                light.intensity = 3f;
            }
        }

        /// <summary>
        /// The near end, a little in front of the player, facing him. It grows from nothing
        /// over <paramref name="formSeconds"/>.
        /// </summary>
        public static ZDO BeginOpen(Vector3 from, Vector3 facing, float formSeconds)
        {
            // Returns null and opens nothing if the prefab is not built or there is no running
            // network scene.
            if (!_prefab || !ZNetScene.instance || ZDOMan.instance == null) return null;

            // A facing with squared length of 0.01 or less (0.1 m or shorter) falls back to world
            // forward.
            facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
            Vector3 field = from + facing * FieldDistance;
            // Looks for the floor from 2 m above the chosen spot. If none is found, the player's
            // height is kept.
            if (ZoneSystem.instance.FindFloor(field + Vector3.up * 2f, out float ground))
                field.y = ground;

            // LookRotation(-facing) turns the end back toward the player. Instantiating a ZNetView
            // prefab gives it its ZDO.
            GameObject go = Object.Instantiate(_prefab, field, Quaternion.LookRotation(-facing));
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            // Times are ZNet ticks, 10,000,000 per second, so formSeconds 2 puts ready 20,000,000
            // ticks after opened. With no owner yet, IsClosed treats this end as abandoned 10 s
            // after ready unless FinishOpen links it.
            long now = ZNet.instance.GetTime().Ticks;
            zdo.Set(OpenedKey, now);
            zdo.Set(ReadyKey, now + (long)(formSeconds * 10000000f));
            return zdo;
        }

        /// <summary>
        /// The far end, at the player's spawn point or the world's start. Its first Update
        /// snaps it to the ground. If the spawn is his bed, the far end goes in front of it
        /// (<see cref="BedPose"/>).
        /// </summary>
        public static bool FinishOpen(Player player, ZDO field, float formSeconds)
        {
            // Without a home point the near end is removed again and false is returned.
            if (!HomePoint(out Vector3 spawn))
            {
                Plugin.Log.LogWarning(PrefabName + ": no bed and no world start found; no portal opened");
                Remove(field);
                return false;
            }

            Vector3 far = field.GetPosition();
            Quaternion farRot = field.GetRotation();
            // farRot × forward is -facing, so farRot × back is the player's facing. The home end
            // therefore faces the way the player faced when opening.
            Quaternion toField = Quaternion.LookRotation(farRot * Vector3.back);

            bool bed = BedPose(player, spawn, out Vector3 bedBase, out Quaternion bedRot);
            if (bed)
            {
                toField = bedRot;
                spawn = bedBase + bedRot * Vector3.forward * BedFootOffset;
            }

            long owner = player.GetPlayerID();
            long now = ZNet.instance.GetTime().Ticks;
            // A second scroll, or one used again, closes the portal already standing.
            Close(owner, now);

            int prefab = PrefabName.GetStableHashCode();
            // Created as a bare ZDO rather than an instantiated object. SetPrefab and Persistent
            // give it the portal prefab's hash and keep it in the save.
            ZDO home = ZDOMan.instance.CreateNewZDO(spawn, prefab);
            home.SetPrefab(prefab);
            home.Persistent = true;
            home.SetRotation(toField);
            // SnapKey asks the owning PortalEnd to lay this end on the ground. HomeKey marks the
            // end whose use closes the pair. AtBedKey switches on the bed footprint and the bed
            // handling.
            home.Set(SnapKey, true);
            home.Set(HomeKey, true);
            home.Set(AtBedKey, bed);
            // The near end becomes ready now, and the home end grows for formSeconds from now.
            // Each end's target is the other end's pose.
            Link(field, home, spawn, toField, owner, now, now);
            Link(home, field, far, farRot, owner, now, now + (long)(formSeconds * 10000000f));
            Plugin.Log.LogInfo(PrefabName + ": opened " + far + " <-> " + spawn + (bed ? " (over the bed)" : "") + " for " + player.GetPlayerName());
            return true;
        }

        /// <summary>One end knows where it goes, and when it was opened - and when it is ready to be used.</summary>
        private static void Link(ZDO end, ZDO other, Vector3 otherPos, Quaternion otherRot, long owner, long opened, long ready)
        {
            end.Set(TargetKey, otherPos);
            end.Set(TargetRotKey, otherRot);
            end.Set(PairKey, other.m_uid);
            end.Set(OwnerKey, owner);
            end.Set(OpenedKey, opened);
            end.Set(ReadyKey, ready);
        }

        /// <summary>
        /// Sent to everybody: every end of this owner's opened before <paramref name="before"/>
        /// is closed wherever it is loaded.
        /// </summary>
        public static void Close(long owner, long before)
        {
            // Target 0 routes the call to everybody.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, CloseRpc, owner, before);
        }

        private static void RPC_Close(long sender, long owner, long before)
        {
            // The cutoff is raised first, so ends of this owner that load on this peer later also
            // read as closed.
            Cutoff(owner, before);

            List<ZDO> found = new List<ZDO>();
            int sector = 0;
            // Walks the sectors one call at a time until the iterator reports it is done,
            // collecting every ZDO of the portal prefab this peer knows of.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, found, ref sector));

            foreach (ZDO zdo in found)
            {
                // Any end that reads as closed is removed here, including abandoned and timed-out
                // ones of other owners.
                if (!IsClosed(zdo)) continue;
                Remove(zdo);
            }
        }

        /// <summary>Every end their owner opened before this one closes.</summary>
        internal static void Seen(ZDO zdo)
        {
            // Unlinked ends have owner 0 and raise nothing.
            long owner = zdo.GetLong(OwnerKey, 0L);
            if (owner != 0L)
                Cutoff(owner, zdo.GetLong(OpenedKey, 0L));
        }

        private static void Cutoff(long owner, long before)
        {
            // Keeps the largest cutoff, so a lower one never reopens anything.
            if (!Cutoffs.TryGetValue(owner, out long already) || before > already)
                Cutoffs[owner] = before;
        }

        internal static bool IsClosed(ZDO zdo)
        {
            // An unlinked end closes once more than 10 s (100,000,000 ticks) have passed since its
            // ready time.
            if (zdo.GetLong(OwnerKey, 0L) == 0L)
                return ZNet.instance.GetTime().Ticks - zdo.GetLong(ReadyKey, 0L) > (long)(AbandonedSeconds * 10000000f);

            long opened = zdo.GetLong(OpenedKey, 0L);
            // The end must be strictly older than the cutoff: cutoff N closes an end opened at N -
            // 1 but not one opened at N.
            if (Cutoffs.TryGetValue(zdo.GetLong(OwnerKey, 0L), out long cutoff) && opened < cutoff)
                return true;

            // A null TimeoutMinutes, or one at or under zero, means no timeout. 600,000,000 ticks
            // make a minute, so 5 minutes is 3,000,000,000 ticks after opening.
            float limitMinutes = PortalScroll.TimeoutMinutes?.Value ?? 0f;
            if (limitMinutes <= 0f) return false;
            return ZNet.instance.GetTime().Ticks - opened > (long)(limitMinutes * 600000000f);
        }

        internal static void Remove(ZDO zdo)
        {
            // A loaded end is destroyed through its object after claiming ownership. An unloaded
            // one is destroyed as a ZDO after setting this session as its owner.
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view)
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
            }
            else
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        /// <summary>
        /// Where the bed stands and which way it faces, if the remembered bed is the one
        /// whose spawn point is <paramref name="spawn"/>.
        /// </summary>
        private static bool BedPose(Player player, Vector3 spawn, out Vector3 bedBase, out Quaternion rot)
        {
            bedBase = Vector3.zero;
            rot = Quaternion.identity;
            if (!player.m_customData.TryGetValue(BedDataKey, out string text))
                return false;
            // The text comes from RememberBed.Remember: spawn x y z, bed x y z and bed yaw, in the
            // invariant culture.
            string[] parts = text.Split(' ');
            if (parts.Length != 7) return false;

            float[] v = new float[7];
            for (int i = 0; i < 7; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return false;
            // The remembered bed must have its spawn within 0.1 m of this spawn; otherwise the
            // stored pose is ignored.
            if ((new Vector3(v[0], v[1], v[2]) - spawn).sqrMagnitude > 0.01f)
                return false;

            bedBase = new Vector3(v[3], v[4], v[5]);
            // Only the yaw is kept, so the pose is always level.
            rot = Quaternion.Euler(0f, v[6], 0f);
            return true;
        }

        private static bool HomePoint(out Vector3 point)
        {
            PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            // The profile's custom spawn point comes first. Otherwise the start location's icon
            // position, raised 2 m, is used, and the home end's snap lowers it to the ground.
            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                point = profile.GetCustomSpawnPoint();
                return true;
            }
            if (ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out point))
            {
                point += Vector3.up * 2f;
                return true;
            }
            return false;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterClose
        {
            private static void Postfix()
            {
                // Cutoffs from an earlier session are dropped before the close RPC is registered
                // for this one.
                Cutoffs.Clear();
                ZRoutedRpc.instance.Register<long, long>(CloseRpc, RPC_Close);
            }
        }

        /// <summary>
        /// Remembers the bed whose spawn point is the player's custom spawn, with its
        /// position and facing, whenever such a bed loads or is used.
        /// </summary>
        [HarmonyPatch(typeof(Bed))]
        private static class RememberBed
        {
            [HarmonyPostfix, HarmonyPatch("Awake")]
            private static void Loaded(Bed __instance)
            {
                Remember(__instance);
            }

            [HarmonyPostfix, HarmonyPatch("Interact")]
            private static void Used(Bed __instance)
            {
                Remember(__instance);
            }

            private static void Remember(Bed bed)
            {
                Player me = Player.m_localPlayer;
                PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
                // Nothing is stored unless there is a local player, a profile with a custom spawn
                // point, and a spawn transform on the bed.
                if (!me || profile == null || !profile.HaveCustomSpawnPoint() || !bed.m_spawnPoint) return;

                Vector3 spawn = bed.m_spawnPoint.position;
                // Only a bed whose spawn point lies within 0.1 m of the profile's custom spawn is
                // recorded.
                if ((profile.GetCustomSpawnPoint() - spawn).sqrMagnitude > 0.01f) return;

                Transform t = bed.transform;
                // The R format round-trips each float, and the invariant culture keeps the dot
                // decimal separator that BedPose parses.
                me.m_customData[BedDataKey] = string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R} {3:R} {4:R} {5:R} {6:R}",
                    spawn.x, spawn.y, spawn.z, t.position.x, t.position.y, t.position.z, t.eulerAngles.y);
            }
        }
    }

    /// <summary>
    /// One end of a scroll's portal. It snaps itself to the ground, grows into shape, closes
    /// when its owner's portal is replaced or times out, and sends a player who walks in.
    /// </summary>
    internal class PortalEnd : MonoBehaviour
    {
        /// <summary>
        /// Metres in front of the target end at which the traveller lands.
        /// </summary>
        private const float ExitDistance = 1.5f;
        // At a bed, the footprint is the bedroll's, not the mark on the ground.
        private const float BedReach = 0.9f;
        /// <summary>
        /// Seconds of Time.time during which stepping in only shows the settling message.
        /// </summary>
        private const float ArrivalGrace = 3f;
        private const float GetUpGrace = 10f;

        private ZNetView _nview;
        // Being inside on the first frame is not having walked in.
        private bool _seen;
        private bool _inside;
        private bool _atBed;
        /// <summary>
        /// Static, so every loaded end shares one arrival timer, one get-up timer and one record of
        /// the last local player.
        /// </summary>
        private static float _arrivalUntil;
        private static float _getUpUntil;
        private static Player _lastPlayer;

        private bool _formed;
        private Transform _swirl;
        private Vector3 _swirlScale;
        private ParticleSystem[] _systems;
        /// <summary>
        /// Original emission rates, light intensities and volumes, captured once so that Form can
        /// scale from them.
        /// </summary>
        private float[] _rates;
        private Light[] _lights;
        private float[] _intensities;
        private AudioSource[] _hums;
        private float[] _volumes;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Without a ZDO the component is switched off and never updates.
            if (_nview.GetZDO() == null) { enabled = false; return; }
            // Seeing this end raises its owner's cutoff to its opened time, so any older end of
            // the same owner on this peer now reads as closed.
            TownPortal.Seen(_nview.GetZDO());
            // Read once; only FinishOpen sets this flag, when it creates the home end.
            _atBed = _nview.GetZDO().GetBool(TownPortal.AtBedKey, false);
        }

        private void Update()
        {
            if (!_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();

            // Form runs every frame until the end is fully grown.
            if (!_formed) Form(zdo);

            // Only the ZDO's owner removes a closed end or snaps it.
            if (_nview.IsOwner())
            {
                if (TownPortal.IsClosed(zdo))
                {
                    TownPortal.Remove(zdo);
                    return;
                }
                if (zdo.GetBool(TownPortal.SnapKey, false))
                    Snap(zdo);
            }

            Player me = Player.m_localPlayer;
            if (!me) return;

            // An unformed end cannot be entered. The reach along local z is 0.9 m at a bed and 0.6
            // m elsewhere.
            bool isInside = _formed && Inside(me.transform.position, _atBed ? BedReach : 0.6f);
            // True only on the frame the player steps in, never on the first frame.
            bool steppedIn = _seen && isInside && !_inside;
            _seen = true;
            _inside = isInside;

            // A sleeper has to stand first.
            if (me.InBed() || me.IsAttached() || me != _lastPlayer)
                _getUpUntil = Time.time + GetUpGrace;
            // Any teleport keeps the arrival grace at least 3 s ahead, and Max keeps a longer one
            // already set.
            if (me.IsTeleporting())
                _arrivalUntil = Mathf.Max(_arrivalUntil, Time.time + ArrivalGrace);
            // A different local Player object restarts the 10 s get-up wait set above. That wait
            // is also renewed every frame the player is in bed or attached, so a bed end works
            // only 10 s after standing up.
            _lastPlayer = me;

            // Dead players are never sent.
            if (!steppedIn || me.IsDead()) return;
            // During either grace, the player must step out and back in once it ends, since only
            // the frame of stepping in counts.
            if (Time.time < _arrivalUntil || (_atBed && Time.time < _getUpUntil))
            {
                me.Message(MessageHud.MessageType.Center, "The portal is still settling");
                return;
            }
            Send(me, zdo);
        }

        /// <summary>
        /// Grows the swirl, its emission, lights and sound from almost nothing between the
        /// opened and ready times stored in the ZDO.
        /// </summary>
        private void Form(ZDO zdo)
        {
            // Found and measured once. With no swirl child the end counts as formed straight away.
            if (!_swirl)
            {
                _swirl = transform.Find("swirl");
                if (!_swirl)
                {
                    _formed = true;
                    return;
                }
                _swirlScale = _swirl.localScale;
                _systems = _swirl.GetComponentsInChildren<ParticleSystem>(true);
                _rates = System.Array.ConvertAll(_systems, s => s.emission.rateOverTimeMultiplier);
                _lights = _swirl.GetComponentsInChildren<Light>(true);
                _intensities = System.Array.ConvertAll(_lights, l => l.intensity);
                _hums = _swirl.GetComponentsInChildren<AudioSource>(true);
                _volumes = System.Array.ConvertAll(_hums, a => a.volume);
            }

            long opened = zdo.GetLong(TownPortal.OpenedKey, 0L);
            long ready = zdo.GetLong(TownPortal.ReadyKey, 0L);
            // The fraction of the way from opened to ready in ZNet time. A ready time not after
            // the opened time means fully formed at once.
            float t = ready <= opened ? 1f
                : Mathf.Clamp01((float)(ZNet.instance.GetTime().Ticks - opened) / (ready - opened));
            _formed = t >= 1f;
            // Smoothstep easing: t = 0.25 gives e = 0.15625, and t = 0.5 gives 0.5.
            float e = t * t * (3f - 2f * t);

            // Scale grows from 7% of full size. Emission never drops below 15% of its rate, so the
            // swirl shows from the start.
            _swirl.localScale = Vector3.Lerp(_swirlScale * 0.07f, _swirlScale, e);
            for (int i = 0; i < _systems.Length; i++)
            {
                ParticleSystem.EmissionModule em = _systems[i].emission;
                em.rateOverTimeMultiplier = _rates[i] * Mathf.Max(0.15f, e);
            }
            for (int i = 0; i < _lights.Length; i++)
                _lights[i].intensity = _intensities[i] * e;
            for (int i = 0; i < _hums.Length; i++)
                _hums[i].volume = _volumes[i] * e;
        }

        /// <summary>Is there a bed near this place?</summary>
        private static bool BedNear(Vector3 pos)
        {
            // Any collider within 2.5 m whose parents include a Bed counts.
            foreach (Collider col in Physics.OverlapSphere(pos, 2.5f))
                if (col.GetComponentInParent<Bed>()) return true;
            return false;
        }

        /// <summary>"In its footprint" means within the disc in front of the swirl.</summary>
        private bool Inside(Vector3 pos, float reach)
        {
            // A box in the end's own space: 0.8 m either side in x, reach either way along z, and
            // from 0.5 m below to 2.5 m above its origin.
            Vector3 local = transform.InverseTransformPoint(pos);
            return Mathf.Abs(local.x) < 0.8f && Mathf.Abs(local.z) < reach && local.y > -0.5f && local.y < 2.5f;
        }

        private static void Send(Player player, ZDO zdo)
        {
            // The world-wide no-teleport key and the player's own teleport check each stop the
            // trip with the game's message.
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoTeleport))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return;
            }
            if (!player.IsTeleportable(false))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return;
            }
            Vector3 target = zdo.GetVec3(TownPortal.TargetKey, Vector3.zero);
            // Zero means no target was linked, as for a near end whose FinishOpen never ran.
            if (target == Vector3.zero) return;

            Quaternion rot = zdo.GetQuaternion(TownPortal.TargetRotKey, Quaternion.identity);
            // Lands 1 m up and 1.5 m in front of the target end, facing the way that end faces.
            // This is beyond that end's 0.6 m or 0.9 m reach, so arriving does not count as
            // stepping in.
            player.TeleportTo(target + rot * Vector3.forward * ExitDistance + Vector3.up, rot, true);
            _arrivalUntil = Time.time + ArrivalGrace;

            // Walking back in at home closes this portal.
            long owner = zdo.GetLong(TownPortal.OwnerKey, 0L);
            // Cutoff opened + 1 closes this end, its partner (opened at the same tick) and
            // anything older: opened N gives cutoff N + 1. This happens only at the home end, for
            // its owner.
            if (zdo.GetBool(TownPortal.HomeKey, false) && owner == player.GetPlayerID())
                TownPortal.Close(owner, zdo.GetLong(TownPortal.OpenedKey, 0L) + 1L);
        }

        /// <summary>
        /// Lays it on the ground once the area is loaded. At a bed that is already there it
        /// stays where it was placed.
        /// </summary>
        private void Snap(ZDO zdo)
        {
            Vector3 pos = transform.position;
            // Waits, trying again each owner frame, until the area around the end is loaded.
            if (!ZNetScene.instance.IsAreaReady(pos)) return;

            // Near an existing bed the placed height is kept and snapping ends.
            if (_atBed && BedNear(pos))
            {
                zdo.Set(TownPortal.SnapKey, false);
                return;
            }

            // The floor is sought from 1 m above. If none is found the flag is still cleared, so
            // the end stays where it is.
            if (ZoneSystem.instance.FindFloor(pos + Vector3.up, out float ground))
            {
                pos.y = ground;
                transform.position = pos;
                zdo.SetPosition(pos);
            }
            zdo.Set(TownPortal.SnapKey, false);
        }
    }
}
