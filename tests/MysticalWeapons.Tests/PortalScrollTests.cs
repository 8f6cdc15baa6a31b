/*
 * Drives the hearth-portal scroll from start to finish in a running world. Each test starts the
 * world, moves the local player to Away, reads scrolls, and steps frames in 0.05 s ticks, then
 * checks the portal ZDOs, the player's position, the inventory and the log. The constructor saves
 * the player's position and custom spawn point. Dispose cancels any cast, removes every portal
 * end, spawned object and leftover scroll, restores the spawn point and bed record, then heals the
 * player and moves him back, so the tests can share one world in any order. Portal ends are found
 * by scanning every ZDO of the portal prefab, and the home end is the one with HomeKey set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MysticalWeapons.Items;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MysticalWeapons.Tests
{
    // The Scroll of Hearth Portal read by the local player: the cast, the two portal ends, Haldor and the bed.
    public class PortalScrollTests : IDisposable
    {
        /// <summary>
        /// Key in the player's custom data that holds the remembered bed; the tests read it, cut it
        /// short and restore it directly.
        /// </summary>
        const string BedRecord = "mw_portal_bed2";
        /// <summary>
        /// Every cast starts here, away from the world origin where the home end stands when no
        /// custom spawn point is set.
        /// </summary>
        static readonly Vector3 Away = new Vector3(30f, 0f, -40f);
        static Player P => World.Player;
        static Inventory Inv => P.GetInventory();
        static string Scroll => World.Shared("PortalScroll").m_name;
        /// <summary>
        /// Status-effect hash of the reading cast. Dispose uses it to cancel the cast, and the
        /// tests use it to check the cast has ended or runs only once.
        /// </summary>
        static int Cast => "SE_PortalScroll".GetStableHashCode();
        static PlayerProfile Profile => Game.instance.GetPlayerProfile();
        readonly List<GameObject> _spawned = new List<GameObject>();
        readonly Vector3 _was;
        /// <summary>
        /// Null when the profile had no custom spawn point, so Dispose clears the spawn point
        /// instead of setting it.
        /// </summary>
        readonly Vector3? _spawn;

        public PortalScrollTests()
        {
            World.Start();
            (_was, _spawn) = (P.transform.position, Profile.HaveCustomSpawnPoint() ? Profile.GetCustomSpawnPoint() : null);
            // Each test begins at Away with no rotation; the near end forms 2 m ahead of this
            // spot.
            P.transform.SetPositionAndRotation(Away, Quaternion.identity);
        }

        public void Dispose()
        {
            // Cancels a cast that is still running, then releases all input so a pending move or
            // dodge does not carry into the cleanup waits.
            P.GetSEMan().RemoveStatusEffect(Cast);
            Still();
            Wait(0.7f); // a teleport lands, a dodge ends
            // Ends are found by their ZDOs, so ends that remain only as data are removed too.
            foreach (var zdo in Ends()) TownPortal.Remove(zdo);
            // Unity's bool conversion skips objects that are already destroyed.
            foreach (var go in _spawned) if (go) ZNetScene.instance.Destroy(go);
            // ToList collects the matches first, so the inventory does not change while it is
            // being enumerated.
            foreach (var item in Inv.GetAllItems().Where(i => i.m_shared.m_name == Scroll).ToList()) Inv.RemoveItem(item);
            if (_spawn.HasValue) Profile.SetCustomSpawnPoint(_spawn.Value);
            else Profile.ClearCustomSpawnPoint();
            P.m_customData.Remove(BedRecord);
            P.SetSleeping(false);
            // Undoes any damage taken in the interruption test, so it does not carry into the next
            // test.
            P.Heal(1000f);
            P.transform.SetPositionAndRotation(_was, Quaternion.identity);
            // A short wait lets the move back take effect before the next test starts.
            Wait(0.1f);
        }

        /// <summary>
        /// Adds n scrolls and returns the stack; calling ConsumeItem on that stack starts a
        /// reading.
        /// </summary>
        static ItemDrop.ItemData Give(int n = 1) => Inv.AddItem(World.Item("PortalScroll").Prefab, n);
        static int Scrolls => Inv.CountItems(Scroll);
        /// <summary>
        /// Steps fixed 0.05 s frames, with the count rounded: 3.2 s is 64 frames and 0.7 s is 14.
        /// </summary>
        static void Wait(float seconds) { for (int i = Mathf.RoundToInt(seconds / 0.05f); i > 0; i--) Frame.Step(0.05f); }

        static List<ZDO> Ends()
        {
            var found = new List<ZDO>();
            int sector = 0;
            // The iterative scan returns false until it has walked every sector, filling found as
            // it goes; the empty loop body just keeps calling it.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(TownPortal.PrefabName, found, ref sector)) { }
            return found;
        }

        /// <summary>
        /// Single fails the test unless exactly one home end, or exactly one near end, exists.
        /// </summary>
        static ZDO Home => Ends().Single(z => z.GetBool(TownPortal.HomeKey));
        static ZDO Near => Ends().Single(z => !z.GetBool(TownPortal.HomeKey));

        // Reads a scroll standing at Away and waits until both ends stand; reading never spends it.
        static void ReadAndOpen()
        {
            // ConsumeItem returns false because reading starts a cast and does not spend the
            // scroll. The 3.2 s wait covers the read, the near end forming and home opening, as
            // the reading test traces.
            Assert.False(P.ConsumeItem(Inv, Give()));
            Wait(3.2f);
        }

        static void Enter(Vector3 where)
        {
            P.transform.position = where + Vector3.right * 5f; // out of every footprint first
            Wait(0.1f);
            // Stepping out and back in makes the step into the portal a fresh arrival rather than
            // standing still inside it.
            P.transform.position = where;
            Wait(0.1f);
        }

        /// <summary>
        /// Two vectors count as equal within 1 cm, and the failure message prints both.
        /// </summary>
        static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, $"{expected} != {actual}");

        [Fact]
        public void ScrollIsALightTeleportableStackWithAFittedBoxAPortalPrefabAndHaldorSellsItOnce()
        {
            var shared = World.Shared("PortalScroll");
            // The scroll stacks to 20, weighs 0.1 and is teleportable.
            Assert.Equal((20, 0.1f, true), (shared.m_maxStackSize, shared.m_weight, shared.m_teleportable));
            var prefab = World.Item("PortalScroll").Prefab;
            // Exactly one non-trigger collider may exist; it must be a BoxCollider, and it must be
            // the one Floating uses.
            var box = Assert.IsType<BoxCollider>(Assert.Single(prefab.GetComponentsInChildren<Collider>(true), c => !c.isTrigger));
            Assert.Same(box, prefab.GetComponent<Floating>().GetCollider());
            // The box is the scroll mesh's own bounds, seen from the box.
            var model = prefab.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == "PortalScroll_model");
            // Each mesh vertex is carried from the model's local space to world space and then
            // into the box's local space, so it can be compared with the box's center and size.
            var corners = model.sharedMesh.vertices.Select(v => box.transform.InverseTransformPoint(model.transform.TransformPoint(v))).ToList();
            // The componentwise minimum and maximum of those points must match the box corners,
            // center minus or plus size / 2.
            AssertNear(corners.Aggregate(Vector3.Min), box.center - box.size / 2f);
            AssertNear(corners.Aggregate(Vector3.Max), box.center + box.size / 2f);

            var gate = ZNetScene.instance.GetPrefab(TownPortal.PrefabName);
            // The portal prefab is persistent, so its ZDOs are kept with the world.
            Assert.True(gate.GetComponent<ZNetView>().m_persistent);
            var systems = gate.transform.Find("swirl").GetComponentsInChildren<ParticleSystem>(true);
            // One child system, named void, must start with a color whose brightest channel is
            // below 0.1; every other system must start more blue than red.
            Assert.Contains(systems, s => s.name == "void" && s.main.startColor.colorMax.maxColorComponent < 0.1f);
            Assert.All(systems.Where(s => s.name != "void"), s => Assert.True(s.main.startColor.colorMax.b > s.main.startColor.colorMax.r));
            // The force field's reach must equal the configured mist-clearing radius.
            Assert.Equal(PortalScroll.MistClearRadius.Value, gate.GetComponentInChildren<ParticleSystemForceField>(true).endRange);
            Assert.True(gate.GetComponentInChildren<Demister>(true));

            var haldor = ZNetScene.instance.GetPrefab("Haldor");
            var sold = Assert.Single(haldor.GetComponent<Trader>().m_items, t => t.m_prefab.gameObject == prefab);
            // Haldor sells it for 250, gated on the global key defeated_gdking.
            Assert.Equal((250, "defeated_gdking"), (sold.m_price, sold.m_requiredGlobalKey));
            // Each Haldor that starts has it once, whether his copy brought it or not.
            var spawned = new[] { Object.Instantiate(haldor), Object.Instantiate(haldor) };
            _spawned.AddRange(spawned);
            // The second copy loses its scroll entry before its first frame. The check below then
            // shows the entry is added back at start, and that the first copy does not get a
            // duplicate.
            spawned[1].GetComponent<Trader>().m_items.RemoveAll(t => t.m_prefab.gameObject == prefab);
            Wait(0.1f);
            Assert.All(spawned, h => Assert.Single(h.GetComponent<Trader>().m_items, t => t.m_prefab.gameObject == prefab));
        }

        [Fact]
        public void ReadingCastsShowsProgressPosesFormsTheNearEndThenOpensHomeAndSpendsOne()
        {
            // Starting seated shows that the reading keeps the current emote at first.
            P.StartEmote("sit");
            var scroll = Give(2);
            Assert.False(P.ConsumeItem(Inv, scroll));
            Wait(0.5f);
            P.GetActionProgress(out var name, out var progress, out _);
            Assert.Equal("Reading Scroll of Hearth Portal", name);
            // After 0.5 s of a 3 s read, the progress is about 0.167, within 0.02.
            Assert.Equal(0.5f / 3f, progress, 0.02f);
            Assert.Equal("sit", P.GetEmote());
            Wait(1.4f);
            // At 1.9 s the pose has switched to point, but no end stands yet.
            Assert.Equal("point", P.GetEmote());
            Assert.Empty(Ends());
            Wait(0.2f);
            // By 2.1 s the near end stands 2 m in front of the player.
            AssertNear(Away + Vector3.forward * 2f, Assert.Single(Ends()).GetPosition());
            // Both scrolls remain while the ends form; one is spent 1 s later, at about 3.1 s.
            Assert.Equal(2, Scrolls);
            Wait(1f);
            Assert.Equal(1, Scrolls);
            Wait(0.1f);
            // No custom spawn: home is 2 m over the world's start location, then laid on the floor; each end leads to the other.
            AssertNear(Vector3.zero, Home.GetPosition());
            // Home links to the near end by its ZDO id. The near end targets the point 2 m above
            // the start location, and home targets the near end's position.
            Assert.Equal(Near.m_uid, Home.GetZDOID(TownPortal.PairKey));
            AssertNear(Vector3.up * 2f, Near.GetVec3(TownPortal.TargetKey, Vector3.zero));
            AssertNear(Near.GetPosition(), Home.GetVec3(TownPortal.TargetKey, Vector3.zero));
            P.GetActionProgress(out name, out _, out _);
            // Once the pair is open, the action progress is cleared.
            Assert.Null(name);
        }

        [Fact]
        public void EndsGrowSendThePlayerAcrossSettleAfterArrivalAndTheOwnerClosesThemAtHome()
        {
            ReadAndOpen();
            var swirl = ZNetScene.instance.FindInstance(Home).transform.Find("swirl");
            var full = ZNetScene.instance.GetPrefab(TownPortal.PrefabName).transform.Find("swirl").localScale;
            // Right after opening, home's swirl is below 90% of the prefab's full height, which
            // shows it is still growing.
            Assert.True(swirl.localScale.y < full.y * 0.9f);
            Enter(Vector3.zero); // the home end is still forming
            AssertNear(Vector3.zero, P.transform.position);
            P.transform.position = Away;
            Wait(1f);
            // After another second the swirl has reached the prefab's full scale.
            AssertNear(full, swirl.localScale);

            Enter(Near.GetPosition());
            // Crossing lands 1.5 m forward and 1 m above the near end's target.
            AssertNear(Near.GetVec3(TownPortal.TargetKey, Vector3.zero) + new Vector3(0f, 1f, 1.5f), P.transform.position);
            // Stepping back right after arriving is refused with the settling message, and the
            // player stays where he is.
            var log = World.Capture(() => Enter(Vector3.zero));
            Assert.Contains("The portal is still settling", log);
            AssertNear(Vector3.zero, P.transform.position);
            // After 3 s the home end sends the player to 1.5 m behind the near end and 1 m up, and
            // both of the owner's ends close once he arrives.
            Wait(3f);
            var near = Near.GetPosition();
            Enter(Vector3.zero);
            AssertNear(near + Vector3.back * 1.5f + Vector3.up, P.transform.position);
            Assert.Empty(Ends());
        }

        [Fact]
        public void NoTeleportWorldsAndUnteleportableLoadsAreStoppedWithTheGamesMessage()
        {
            ReadAndOpen();
            var near = Near.GetPosition();
            // The NoTeleport key is removed in finally, so later tests are not blocked even if the
            // entry throws.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoTeleport);
            string log;
            try { log = World.Capture(() => Enter(near)); }
            finally { ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoTeleport); }
            Assert.Contains("$msg_blocked", log);
            AssertNear(near, P.transform.position);

            // Carrying iron ore is refused with the game's no-teleport message, and the player
            // does not move.
            var ore = Inv.AddItem(ObjectDB.instance.GetItemPrefab("Iron"), 1);
            try { log = World.Capture(() => Enter(near)); }
            finally { Inv.RemoveItem(ore); }
            Assert.Contains("$msg_noteleport", log);
            AssertNear(near, P.transform.position);
        }

        [Fact]
        public void TheSpawnBedIsRememberedWhenItWakesOrIsUsedAndHomeStandsBeforeIt()
        {
            var bedPrefab = ZNetScene.instance.GetPrefab("bed");
            var first = new Vector3(-20f, 3f, 10f);
            // When a bed is placed at the custom spawn point, the record holds seven invariant
            // numbers: spawn x y z, bed x y z, then the bed's yaw, here 90.
            Profile.SetCustomSpawnPoint(first);
            var bed = Object.Instantiate(bedPrefab, first, Quaternion.Euler(0f, 90f, 0f));
            _spawned.Add(bed);
            var record = P.m_customData[BedRecord].Split(' ').Select(t => float.Parse(t, CultureInfo.InvariantCulture));
            Assert.Equal(new[] { -20f, 3f, 10f, -20f, 3f, 10f, 90f }, record.Select(f => (float)Math.Round(f, 3)));

            var other = Object.Instantiate(bedPrefab, new Vector3(-30f, 5f, 20f), Quaternion.Euler(0f, 180f, 0f));
            _spawned.Add(other);
            // Using a second bed moves the record to that bed.
            Assert.True(other.GetComponent<Bed>().Interact(P, false, false));
            ReadAndOpen();
            Wait(1f);
            // On the bed's level, 1.5 m in front of it, facing the way it faces, not laid on the floor below.
            AssertNear(new Vector3(-30f, 5f, 18.5f), Home.GetPosition());
            Assert.Equal(180f, Home.GetRotation().eulerAngles.y, 0.01f);
            // AtBedKey marks a home end placed in front of a bed rather than at the spawn point.
            Assert.True(Home.GetBool(TownPortal.AtBedKey));

            // A sleeper who just got up waits before the bed end takes him.
            P.SetSleeping(true);
            Wait(0.1f);
            P.SetSleeping(false);
            // A point 0.8 m behind the home end is inside its footprint, and a player who has just
            // woken up is refused there.
            var log = World.Capture(() => Enter(Home.GetPosition() + Vector3.back * 0.8f));
            Assert.Contains("The portal is still settling", log);
            // After 10 s the same step carries him to the near end.
            Wait(10f);
            var near = Near.GetPosition();
            Enter(Home.GetPosition() + Vector3.back * 0.8f);
            AssertNear(near + Vector3.back * 1.5f + Vector3.up, P.transform.position);
        }

        // Reads a scroll, lets the near end start forming, then does the thing; true when the portal still opened.
        bool Survives(Action interrupt)
        {
            // Counts the scroll that Give is about to add, so before is the total including it.
            int before = Scrolls + 1;
            Assert.False(P.ConsumeItem(Inv, Give()));
            // At 2.1 s the near end has appeared but home has not opened; home opens at about 3.1
            // s.
            Wait(2.1f);
            Assert.Single(Ends());
            interrupt();
            // Another 1.2 s takes an uninterrupted cast past opening. If the pair opened, both
            // ends exist and one scroll is spent; otherwise no end remains and no scroll was
            // spent.
            Wait(1.2f);
            bool opened = Ends().Count == 2;
            Assert.Equal(opened ? before - 1 : before, Scrolls);
            Assert.Equal(opened, Ends().Count > 0);
            // Whichever way it ends, the cast effect must be gone.
            Assert.False(P.GetSEMan().HaveStatusEffect(Cast));
            // Performs the same reset as Dispose so the next call starts clean at Away.
            Still();
            Wait(0.7f);
            foreach (var zdo in Ends()) TownPortal.Remove(zdo);
            P.transform.position = Away;
            P.Heal(1000f);
            return opened;
        }

        /// <summary>
        /// Sets one frame's controls: a move direction and the dodge flag, with every other input
        /// off.
        /// </summary>
        static void Still(Vector3 move = default, bool dodge = false) => P.SetControls(move, false, false, false, false, false, false, dodge);
        /// <summary>
        /// A hit of the given type and damage with nothing else set.
        /// </summary>
        static void Hit(HitData.HitType type, float damage) => P.Damage(new HitData(damage) { m_hitType = type });

        [Fact]
        public void DriftMoveInputDodgeAndDamagingHitsCancelButSmallShiftsAndBurningDoNot()
        {
            // A 0.35 m drift cancels the read, as do move input, a dodge and a 2-point enemy hit.
            // A 0.25 m shift together with drowning, burning, smoke and a 0.05 enemy hit does not.
            Assert.False(Survives(() => P.transform.position += Vector3.right * 0.35f));
            Assert.False(Survives(() => Still(move: Vector3.forward)));
            Assert.False(Survives(() => Still(dodge: true)));
            Assert.False(Survives(() => Hit(HitData.HitType.EnemyHit, 2f)));
            Assert.True(Survives(() =>
            {
                P.transform.position += Vector3.right * 0.25f;
                Hit(HitData.HitType.Drowning, 1f);
                Hit(HitData.HitType.Burning, 1f);
                Hit(HitData.HitType.Smoke, 1f);
                Hit(HitData.HitType.EnemyHit, 0.05f);
            }));
        }

        [Fact]
        public void ReadingAgainDuringACastNeitherRestartsNorSpendsIt()
        {
            var scroll = Give(3);
            Assert.False(P.ConsumeItem(Inv, scroll));
            Wait(1.5f);
            // Reading the same stack again at 1.5 s keeps a single cast that is not restarted; it
            // opens at the usual 3.2 s and spends only one of the three scrolls.
            Assert.False(P.ConsumeItem(Inv, scroll));
            Assert.Single(P.GetSEMan().GetStatusEffects(), se => se.NameHash() == Cast);
            Wait(1.7f);
            Assert.Equal(2, Ends().Count);
            Assert.Equal(2, Scrolls);
        }

        [Fact]
        public void OpeningSpendsTheReadScrollOrAnotherAndWithoutOneOrAHomeNothingOpens()
        {
            var read = Give();
            Assert.False(P.ConsumeItem(Inv, read));
            Wait(1f);
            // The scroll being read is removed mid-cast, and the pair still opens by spending the
            // other one.
            Inv.RemoveItem(read);
            var other = Give();
            Wait(2.2f);
            Assert.Equal(2, Ends().Count);
            Assert.False(Inv.ContainsItem(other));

            var pair = Ends();
            read = Give();
            Assert.False(P.ConsumeItem(Inv, read));
            Wait(2.2f);
            // Removing the only scroll after the near end forms leaves nothing to spend, so the
            // forming end closes and the earlier pair remains.
            Inv.RemoveItem(read);
            Wait(1f);
            Assert.Equal(pair, Ends()); // the forming end is gone, the earlier pair stands

            var start = Game.instance.m_StartLocation;
            // A start location that doesn't exist, with no custom spawn point, leaves no place for
            // home. Nothing opens, the earlier pair stays, and the scroll is not spent.
            Game.instance.m_StartLocation = "Nowhere";
            string log;
            try { log = World.Capture(() => ReadAndOpen()); }
            finally { Game.instance.m_StartLocation = start; }
            Assert.Contains("no bed and no world start found; no portal opened", log);
            Assert.Equal(pair, Ends());
            Assert.Equal(1, Scrolls);
        }

        [Fact]
        public void ANewPairClosesTheOwnersOlderOnesAndALoadedEndClosesOlderEndsOfItsOwner()
        {
            ReadAndOpen();
            var first = Ends();
            // Their area unloads: the ends stay only as data, and still close.
            foreach (var zdo in first) Object.Destroy(ZNetScene.instance.FindInstance(zdo).gameObject);
            ReadAndOpen();
            Assert.Equal(2, Ends().Count);
            // The newer pair closes the older ends even though only their data remained.
            Assert.All(first, z => Assert.False(z.IsValid()));

            // Another player's ends, as they arrive over the network: one opened at the same tick stays.
            long owner = 4242, now = ZNet.instance.GetTime().Ticks;
            ZDO Bare(long opened)
            {
                // Made as raw ZDOs with an owner, an opened time and a ready time, the way a
                // remote player's ends arrive.
                var zdo = ZDOMan.instance.CreateNewZDO(Away + Vector3.left * 10f, TownPortal.PrefabName.GetStableHashCode());
                zdo.Set(TownPortal.OwnerKey, owner);
                zdo.Set(TownPortal.OpenedKey, opened);
                zdo.Set(TownPortal.ReadyKey, opened);
                return zdo;
            }
            // Ends opened at the same tick both stay, while the one opened a tick earlier is
            // closed once the newer ones load.
            var (same, older, again) = (Bare(now), Bare(now - 1L), Bare(now));
            Wait(0.2f);
            Assert.True(ZNetScene.instance.FindInstance(same));
            Assert.False(older.IsValid());
            Assert.True(again.IsValid());
        }

        [Fact]
        public void PairsCloseAfterTheTimeoutNeverWithZeroAndAnUnlinkedEndAfterTenSeconds()
        {
            var limit = PortalScroll.TimeoutMinutes.Value;
            try
            {
                // 0.1 minutes is 6 s. The pair opens at about 3.1 s into ReadAndOpen, so it still
                // stands at 8.7 s and is gone by 9.7 s.
                PortalScroll.TimeoutMinutes.Value = 0.1f;
                ReadAndOpen();
                Wait(5.5f);
                Assert.Equal(2, Ends().Count);
                Wait(1f);
                Assert.Empty(Ends());
                // Zero turns the timeout off: both ends still stand 7 s after opening.
                PortalScroll.TimeoutMinutes.Value = 0f;
                ReadAndOpen();
                Wait(7f);
                Assert.Equal(2, Ends().Count);
            }
            finally { PortalScroll.TimeoutMinutes.Value = limit; }

            // BeginOpen alone makes a single end with no partner. It still stands at 10.5 s and is
            // gone by 11.5 s.
            var lone = TownPortal.BeginOpen(Away + Vector3.left * 10f, Vector3.forward, 1f);
            Wait(10.5f);
            Assert.True(lone.IsValid());
            Wait(1f);
            Assert.False(lone.IsValid());
        }

        [Fact]
        public void TheBedRecordIsCultureFreeAndIgnoredWhenCutShortOrLeftByAnotherBed()
        {
            var at = new Vector3(-20.25f, 3.5f, 10.75f);
            var bed = Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), at, Quaternion.Euler(0f, 90f, 0f));
            _spawned.Add(bed);
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            try
            {
                // Commas are the current decimal separator while the bed is used and the portal
                // opens, and the fractional coordinates still round-trip, which shows the record
                // does not depend on culture.
                CultureInfo.CurrentCulture = comma;
                bed.GetComponent<Bed>().Interact(P, false, false);
                ReadAndOpen();
            }
            finally { CultureInfo.CurrentCulture = culture; }
            // At a yaw of 90 the bed faces +x, so home stands 1.5 m along x.
            AssertNear(at + Vector3.right * 1.5f, Home.GetPosition());

            var record = P.m_customData[BedRecord];
            // Dropping the last field, the yaw, leaves six numbers. The record is ignored, and
            // home falls back to the bed's spawn point laid on the floor at y 0.
            P.m_customData[BedRecord] = record.Substring(0, record.LastIndexOf(' '));
            ReadAndOpen();
            Assert.False(Home.GetBool(TownPortal.AtBedKey));
            AssertNear(new Vector3(at.x, 0f, at.z), Home.GetPosition());

            P.m_customData[BedRecord] = record;
            // The record is whole again, but the spawn point no longer matches its recorded spawn,
            // so it is ignored and home is (5, 0, 5).
            Profile.SetCustomSpawnPoint(new Vector3(5f, 4f, 5f));
            ReadAndOpen();
            Assert.False(Home.GetBool(TownPortal.AtBedKey));
            AssertNear(new Vector3(5f, 0f, 5f), Home.GetPosition());
        }
    }
}
