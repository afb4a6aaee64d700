using MelonLoader;
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.Rendering;
using Il2CppScheduleOne;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Trash;

namespace MixingStationMkIII
{
    // Two upgraded trash grabbers, both cloned from the base game's Trash Grabber and added to the
    // registry and the shop. The Mk II is the vanilla model darkened, with a second pair of prongs and
    // a bigger bin. The Mk III hides the vanilla body and bins and mounts a vacuum model in their place,
    // which pulls the trash in front of it into the bin while the secondary button is held.
    //
    // Capacity is set through the game's own GetCapacity, which the native UI reads too.
    internal static class TrashGrabbers
    {
        public const string SourceId = "trashgrabber";
        public const int VanillaCapacity = 20;

        private static GameObject _holder;

        private const string Marker = "SM Trash Grabber";

        /// <summary>Avatar asset path prefix that routes the avatar equip to one of our grabbers by id,
        /// with the vanilla avatar equippable loaded behind it.</summary>
        public const string AvatarPrefix = "SM:";

        public static string VanillaAvatarPath;

        /// <summary>When set, the vacuum runs without input and logs its scans.</summary>
        public static bool TestHold;

        /// <summary>
        /// A null id gives null, as does any id not in All.
        /// </summary>
        public static GrabberSpec Get(string id)
            => id == null ? null : All.FirstOrDefault(s => s.Id == id);

        public static void EnsureRegistered()
        {
            var registry = Singleton<Registry>.Instance;
            // If the registry isn't ready yet, nothing is registered. AddShopListings calls this
            // again.
            if (registry == null) return;

            var vanilla = Registry.GetItem(SourceId)?.TryCast<StorableItemDefinition>();

            foreach (var spec in All)
            {
                try
                {
                    // Already in the registry, as on a later call: only the definition is picked
                    // up again.
                    if (Registry.ItemExists(spec.Id))
                    {
                        spec.Def ??= Registry.GetItem(spec.Id)?.TryCast<StorableItemDefinition>();
                        continue;
                    }
                    if (vanilla == null) { Mod.Log.Warning($"{spec.Name}: the trash grabber wasn't found; not registered."); continue; }

                    var clone = UnityEngine.Object.Instantiate(vanilla);
                    clone.name = spec.Name.Replace(" ", "");
                    clone.hideFlags = HideFlags.DontUnloadUnusedAsset;

                    clone.ID = spec.Id;
                    clone.Name = spec.Name;
                    clone.Description = spec.Description;
                    clone.BasePurchasePrice = spec.Price;
                    clone.RequiresLevelToPurchase = true;
                    clone.RequiredRank = ModItems.Rank(ModConfig.Str(spec.Key + "Rank"), ModConfig.Int(spec.Key + "RankTier"), spec.FallbackRank);

                    var icon = ModIcons.Load(spec.Icon, spec.Name + " Icon");
                    if (icon != null) clone.Icon = icon;

                    // One inactive holder for all cloned prefabs, kept across scene loads.
                    // Children under an inactive parent stay inactive, so the templates neither
                    // run nor show.
                    if (_holder == null || _holder.WasCollected)
                    {
                        _holder = new GameObject("Schedule Maintenance grabber prefabs");
                        _holder.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(_holder);
                    }

                    if (vanilla.Equippable != null)
                    {
                        var eq = UnityEngine.Object.Instantiate(vanilla.Equippable.gameObject, _holder.transform);
                        eq.name = $"{Marker} {spec.Id} (equipped)";
                        // Any spec other than Mk2 is styled as the Mk III.
                        if (spec == Mk2) StyleMk2(eq.transform); else StyleMk3(eq.transform);
                        clone.Equippable = eq.GetComponent<Equippable>();
                    }

                    // Third person: a styled copy of the vanilla avatar equippable, reached through our
                    // asset path prefix.
                    var srcAv = vanilla.Equippable?.TryCast<Equippable_Viewmodel>()?.AvatarEquippable;
                    var dstEq = clone.Equippable?.TryCast<Equippable_Viewmodel>();
                    if (srcAv != null && dstEq != null)
                    {
                        // The first vanilla avatar path seen is what BeforeAvatarEquip swaps back
                        // in.
                        if (VanillaAvatarPath == null) VanillaAvatarPath = srcAv.AssetPath;
                        var av = UnityEngine.Object.Instantiate(srcAv.gameObject, _holder.transform);
                        av.name = $"{Marker} {spec.Id} (avatar)";
                        StyleAvatar(av.transform, spec);
                        var asset = av.GetComponent<AvatarEquippable>();
                        // BeforeAvatarEquip recognises the prefix plus our id at equip time.
                        asset.AssetPath = AvatarPrefix + spec.Id;
                        dstEq.AvatarEquippable = asset;
                    }

                    if (vanilla.StoredItem != null)
                    {
                        var st = UnityEngine.Object.Instantiate(vanilla.StoredItem.gameObject, _holder.transform);
                        st.name = $"{Marker} {spec.Id} (stored)";
                        if (spec == Mk2) Darken(st.transform); else StoredMk3(st.transform);
                        clone.StoredItem = st.GetComponent<Il2CppScheduleOne.Storage.StoredItem>();
                    }

                    registry.AddToRegistry(clone);
                    spec.Def = clone;
                    Mod.Log.Msg($"Registered '{spec.Id}' (cloned from '{SourceId}'), ${spec.Price}, rank {clone.RequiredRank.Rank} {clone.RequiredRank.Tier}, holds {spec.Capacity}.");
                }
                catch (Exception e) { Mod.Log.Error($"Failed to register {spec.Name}: {e}"); }
            }
        }

        public static void AddShopListings(ShopInterface shop)
        {
            // Registers first, in case the registry wasn't ready earlier.
            EnsureRegistered();
            foreach (var spec in All)
                try { ModItems.AddListing(shop, spec.Def, SourceId, spec.Price); }
                catch (Exception e) { Mod.Log.Error($"Failed to add the {spec.Name} listing: {e}"); }
        }

        // The Mk II is a darker copy of the Mk I's gun: its materials are shared with the vanilla, so
        // tinting in place would dye the player's grabber too; one dark copy per vanilla material.
        private static readonly Dictionary<string, Material> DarkMats = new();

        private static Material Dark(Material m, Color tint)
        {
            if (m == null) return null;
            // Copies are cached by material name. A copy Unity has destroyed is made again.
            if (DarkMats.TryGetValue(m.name, out var d) && d != null && !d.WasCollected) return d;
            d = new Material(m) { name = m.name + " (MkII)", hideFlags = HideFlags.DontUnloadUnusedAsset };
            foreach (var p in new[] { "_BaseColor", "_Color" })
                if (d.HasProperty(p)) d.SetColor(p, d.GetColor(p) * tint);
            DarkMats[m.name] = d;
            return d;
        }

        // Darkens the grabber and small bin materials; the colour comes through as a tint.
        private static void Darken(Transform root)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                var dirty = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var n = mats[i]?.name ?? "";
                    // Already darkened copies are skipped, so darkening a model twice doesn't
                    // darken it further.
                    if (n.Contains("(MkII)")) continue;
                    if (n.StartsWith("trash grabber")) { mats[i] = Dark(mats[i], new Color(0.30f, 0.31f, 0.34f)); dirty = true; }
                    else if (n.StartsWith("small bin")) { mats[i] = Dark(mats[i], new Color(0.22f, 0.23f, 0.25f)); dirty = true; }
                }
                // sharedMaterials hands back a copy of the array, so changes only take effect once
                // assigned back.
                if (dirty) r.sharedMaterials = mats;
            }
        }

        public static readonly GrabberSpec Mk2 = new GrabberSpec
        {
            Id = "trashgrabbermk2", Name = "Trash Grabber MkII",
            Key = "TrashGrabberMk2",
            Icon = "grabber_mk2_icon.png", FallbackRank = ERank.Peddler,
            Description = "A heavier-duty trash grabber with a four-pronged claw and a bigger bin. Holds twice as much trash."
        };

        public static readonly GrabberSpec Mk3 = new GrabberSpec
        {
            Id = "trashgrabbermk3", Name = "Trash Grabber MkIII",
            Key = "TrashGrabberMk3",
            Icon = "grabber_mk3_icon.png", FallbackRank = ERank.Bagman,
            Description = "A high-powered trash vacuum. Hold right click to suck up nearby trash in front of you. Holds all the trash you could ever suck."
        };

        public static readonly GrabberSpec[] All = { Mk2, Mk3 };

        /// <summary>Styles an avatar equippable for the third-person hand, once: a "SM Styled" child
        /// marks it as done.</summary>
        public static void StyleAvatar(Transform av, GrabberSpec spec)
        {
            // The marker child keeps a model from being styled twice when the equip hook sees one
            // that is already styled.
            if (av.Find("SM Styled") == null)
            {
                new GameObject("SM Styled").transform.SetParent(av, false);
                if (spec == Mk2) StyleMk2(av); else StyleMk3(av, avatar: true);
            }
        }

        /// <summary>Swaps our avatar path for the vanilla one and hands back the grabber id for the
        /// styling pass after the equip, or null for any other path.</summary>
        public static string BeforeAvatarEquip(ref string assetPath)
        {
            if (assetPath == null || !assetPath.StartsWith(AvatarPrefix)) return null;
            var id = assetPath.Substring(AvatarPrefix.Length);
            // The literal path is used only if no registration has recorded the vanilla one.
            assetPath = VanillaAvatarPath ?? "Tools/TrashGrabber/TrashGrabber_AvatarEquippable";
            return id;
        }

        public static void AfterAvatarEquip(string id, AvatarEquippable result)
        {
            var spec = Get(id); if (spec == null || result == null) return;
            try { StyleAvatar(result.transform, spec); } catch (Exception e) { Mod.Log.Warning($"{spec.Name} third-person model: {e.Message}"); }
        }

        private static void StyleMk2(Transform eq)
        {
            var t = eq.Find("Trash Grabber/trash grabber");
            if (t != null)
            {
                Bracket.Build(t);
                foreach (var side in new[] { "GrabberL", "GrabberR" })
                {
                    var p = t.Find(side); if (p == null) continue;
                    var c = UnityEngine.Object.Instantiate(p.gameObject, t);
                    c.name = side + " MkII";
                    // Each copy is its prong turned -90° about local x, which puts the second pair
                    // at right angles to the first.
                    c.transform.localPosition = ProngTurn * p.localPosition;
                    c.transform.localRotation = ProngTurn * p.localRotation;
                    c.transform.localScale = p.localScale;
                    // Only renderers stay active on the copies. They move solely through
                    // SyncProngs following the vanilla prongs.
                    foreach (var b in c.GetComponentsInChildren<Behaviour>(true))
                        if (b.TryCast<Renderer>() == null) b.enabled = false;
                }
            }
            Darken(eq);
            // A bigger bin.
            foreach (var n in new[] { "Small Bin", "Bin_Raised" })
            {
                // Each bin grows 15% on every axis.
                var bin = eq.Find(n); if (bin != null) bin.localScale *= 1.15f;
            }
        }

        /// <summary>Hides the vanilla grabber and bins and mounts the vacuum model where the grabber sat;
        /// on the avatar it sits a little further back and larger.</summary>
        private static void StyleMk3(Transform eq, bool avatar = false)
        {
            var grabber = eq.Find("Trash Grabber");
            foreach (var n in new[] { "Trash Grabber", "Small Bin", "Bin_Raised" })
            {
                var part = eq.Find(n); if (part == null) continue;
                foreach (var r in part.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = false;
                    // forceRenderingOff keeps the parts hidden even if a renderer is enabled
                    // again.
                    r.forceRenderingOff = true;
                }
            }
            // The vanilla parts stay hidden even when no grabber is found to mount the vacuum on.
            if (grabber == null) return;

            var vac = new GameObject("SM Vacuum") { layer = grabber.gameObject.layer };
            vac.transform.SetParent(eq, false);
            vac.transform.localPosition = grabber.localPosition;
            vac.transform.localRotation = grabber.localRotation;
            if (avatar)
            {
                // On the avatar, the vacuum moves 0.2 m back along the grabber's own forward axis
                // and grows 15%.
                vac.transform.localPosition += grabber.localRotation * new Vector3(0f, 0f, -0.2f);
                vac.transform.localScale = Vector3.one * 1.15f;
            }
            var parts = Vac.Build(vac.transform);
            // Every built part takes the grabber's layer so it renders with the rest of the
            // equippable.
            foreach (var t in vac.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = vac.layer;
            if (parts.TryGetValue("Fan", out var fan) && Vac.TryAnchor("FanPos", out var fanPos, out _))
                fan.transform.localPosition = fanPos;
        }

        /// <summary>Replaces the stored (placed) grabber with the vacuum model, scaled to the footprint
        /// of the vanilla one and stood on its base.</summary>
        private static void StoredMk3(Transform root)
        {
            var rends = root.GetComponentsInChildren<Renderer>(true);
            if (rends.Length == 0) return;
            // Bounds are in the root's local space, grown from the first renderer's centre.
            var bounds = new Bounds(root.InverseTransformPoint(rends[0].bounds.center), Vector3.zero);
            foreach (var r in rends)
            {
                bounds.Encapsulate(root.InverseTransformPoint(r.bounds.min));
                bounds.Encapsulate(root.InverseTransformPoint(r.bounds.max));
                r.enabled = false;
                r.forceRenderingOff = true;
            }
            var vac = new GameObject("SM Vacuum") { layer = rends[0].gameObject.layer };
            vac.transform.SetParent(root, false);
            var span = Math.Max(bounds.size.x, bounds.size.z);
            // The vacuum is sized to the wider side of the footprint, with a floor of 0.05. A span
            // of 0.6 gives scale 0.5.
            var scale = Math.Max(0.05f, span / 1.2f);
            vac.transform.localScale = Vector3.one * scale;
            // Turned 90° about y when the footprint is wider in x, so the vacuum's length follows
            // the long side.
            vac.transform.localRotation = bounds.size.x >= bounds.size.z ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            // Centred on the footprint, with its origin 0.33 scaled units above the lowest point.
            vac.transform.localPosition = new Vector3(bounds.center.x, bounds.min.y + 0.33f * scale, bounds.center.z);
            Vac.Build(vac.transform);
        }

        // The Mk II claw bracket, built onto the vanilla claw.
        private static readonly MixingStationMkIII.Model.ModelFile Bracket   = new("grabber_mk2_bracket.bin", "Trash Grabber MkII claw");

        // The Mk III vacuum body.
        private static readonly MixingStationMkIII.Model.ModelFile Vac = new("vacgun.bin", "Trash Grabber MkIII");

        private static readonly Quaternion ProngTurn = Quaternion.AngleAxis(-90f, Vector3.right);

        // Per-equippable state of a held grabber.
        private sealed class Held
        {
            public Equippable_TrashGrabber Eq;
            public Transform[] Prongs = Array.Empty<Transform>();
            public Transform[] Copies = Array.Empty<Transform>();
            public Transform Fan, Muzzle;
            public readonly List<Il2CppScheduleOne.Trash.TrashItem> Targets = new();
            public readonly HashSet<nint> Ignored = new();
            public readonly Dictionary<nint, Il2CppScheduleOne.Trash.TrashItem> Touched = new();
            public readonly Dictionary<nint, Vector3> BaseScale = new();
            public Material LedOn, LedOff;
            public MeshRenderer[] Leds = Array.Empty<MeshRenderer>();
            public AudioSource Hum, Fx;
            public ParticleSystem Dust;

            public float Spin, NextScan, DustAcc, FullBlink;
        }
        private static readonly Dictionary<nint, Held> HeldBy = new();
        private static int _trashCountBefore = -1;

        public static void AfterGetCapacity(Equippable_TrashGrabber eq, ref int result)
        {
            var spec = SpecOf(eq);
            // The game's capacity means room left, not total size. A capacity of 40 holding 12
            // reports 28. Vanilla grabbers keep the game's own result.
            if (spec != null) result = spec.Capacity - eq.trashGrabberInstance.GetTotalSize();
        }

        /// <summary>Shows the fill as a percentage of our grabber's capacity.</summary>
        public static void AfterItemUi(TrashGrabberItemUI ui)
        {
            try
            {
                var inst = ui?.trashGrabberInstance;
                var spec = Get(inst?.ID);
                if (spec != null && ui.ValueLabel != null)
                    ui.ValueLabel.text = Mathf.RoundToInt(inst.GetTotalSize() / (float)spec.Capacity * 100f).ToString() + "%";
            }
            catch { /* cosmetic */ }
        }

        public static void AfterRefreshVisuals(Equippable_TrashGrabber eq)
        {
            var spec = SpecOf(eq);
            if (spec == null) return;
            try
            {
                // Clamped so an over-full bin stays at the maximum content pose.
                var fill = Mathf.Clamp01(eq.trashGrabberInstance.GetTotalSize() / (float)spec.Capacity);
                if (eq.TrashContent != null && eq.TrashContent_Min != null && eq.TrashContent_Max != null)
                {
                    eq.TrashContent.localPosition = Vector3.Lerp(eq.TrashContent_Min.localPosition, eq.TrashContent_Max.localPosition, fill);
                    eq.TrashContent.localScale = Vector3.Lerp(eq.TrashContent_Min.localScale, eq.TrashContent_Max.localScale, fill);
                }
                if (spec == Mk3) Gauge(eq, fill);
            }
            catch (Exception e) { Mod.Log.Warning($"{spec.Name} visuals: {e.Message}"); }
        }

        private static Held State(Equippable_TrashGrabber eq, GrabberSpec spec)
        {
            // State is keyed by the native pointer. An entry whose equippable was collected is
            // rebuilt, since a new object can reuse the address.
            if (HeldBy.TryGetValue(eq.Pointer, out var h) && h.Eq != null && !h.Eq.WasCollected) return h;
            h = new Held { Eq = eq };
            // Stored before the Gauge call below, because Gauge reads the state from HeldBy.
            HeldBy[eq.Pointer] = h;

            if (spec == Mk2)
            {
                // The vanilla prongs and the copies that follow them (SyncProngs).
                var claw = eq.transform.Find("Trash Grabber/trash grabber");
                if (claw != null)
                {
                    h.Prongs = new[] { claw.Find("GrabberL"), claw.Find("GrabberR") };
                    h.Copies = new[] { claw.Find("GrabberL MkII"), claw.Find("GrabberR MkII") };
                }
            }
            else
            {
                var vac = eq.transform.Find("SM Vacuum/SM Model");
                h.Fan = vac?.Find("Fan");
                h.Muzzle = h.Fan; // the vacuum spins and pulls from the fan end
                h.Leds = Enumerable.Range(0, 5).Select(i => vac?.Find($"Led{i}")?.GetComponent<MeshRenderer>()).ToArray();
                // The gauge needs all five LEDs. Otherwise LedOn stays null and Gauge does
                // nothing.
                if (h.Leds.All(x => x != null))
                {
                    h.LedOn = h.Leds[0].sharedMaterial;
                    // The unlit look is a copy of the lit material with its colour dimmed and
                    // emission off. Each held state makes its own copy.
                    h.LedOff = new Material(h.LedOn) { name = "SM Vac LED off" };
                    if (h.LedOff.HasProperty("_BaseColor")) h.LedOff.SetColor("_BaseColor", new Color(0.04f, 0.12f, 0.06f));
                    h.LedOff.DisableKeyword("_EMISSION");
                    if (h.LedOff.HasProperty("_EmissionColor")) h.LedOff.SetColor("_EmissionColor", Color.black);
                }
                SetupAudio(h);
                SetupDust(h, vac);
                Gauge(eq, Mathf.Clamp01(eq.trashGrabberInstance.GetTotalSize() / (float)spec.Capacity));
            }
            return h;
        }

        public static void AfterUpdate(Equippable_TrashGrabber eq)
        {
            var spec = SpecOf(eq);
            if (spec == null) return;
            try
            {
                var h = State(eq, spec);
                if (spec == Mk2) SyncProngs(h); else Vacuum(h, spec, Time.deltaTime);
            }
            catch (Exception e) { Mod.Log.Warning($"{spec.Name}: {e.Message}"); }
        }

        private static void SyncProngs(Held h)
        {
            // Bounded by both arrays; either one is empty when the claw wasn't found.
            for (var i = 0; i < h.Prongs.Length && i < h.Copies.Length; i++)
            {
                var p = h.Prongs[i]; var c = h.Copies[i];
                if (p == null || c == null) continue;
                // Uses the same turn as when the copies were built, so they stay at right angles
                // while the vanilla prongs animate.
                c.localPosition = ProngTurn * p.localPosition;
                c.localRotation = ProngTurn * p.localRotation;
            }
        }

        /// <summary>Lights one LED per fifth of the bin's fill (at least one once anything is in it),
        /// by swapping between the lit and unlit materials.</summary>
        private static void Gauge(Equippable_TrashGrabber eq, float fill)
        {
            if (!HeldBy.TryGetValue(eq.Pointer, out var h) || h.LedOn == null) return;
            // Rounds up to the next fifth, so any trash lights at least one LED. The 0.001 keeps
            // an exact fifth from spilling into the next LED. Fill 0.4 gives ceil(1.999) = 2 lit,
            // 0.41 gives 3, and 1.0 gives 5.
            var lit = fill <= 0f ? 0 : Math.Max(1, Mathf.CeilToInt(fill * 5f - 0.001f));
            for (var i = 0; i < h.Leds.Length; i++)
            {
                var m = i < lit ? h.LedOn : h.LedOff;
                if (h.Leds[i] != null && h.Leds[i].sharedMaterial != m) h.Leds[i].sharedMaterial = m;
            }
        }

        // The vacuum pulls in what's in front of the nozzle while the button is held; the fan spins up
        // and down with it.

        // The vacuum only runs in gameplay: the cursor is free on every menu.
        private static bool InGameplay()
        {
            // If the cursor state can't be read, the vacuum is allowed to run.
            try { return Cursor.lockState == CursorLockMode.Locked; } catch { return true; }
        }

        private static void Vacuum(Held h, GrabberSpec spec, float dt)
        {
            var eq = h.Eq;
            var cam = Camera.main;
            var on = TestHold || (InGameplay() && GameInput.GetButton(GameInput.ButtonCode.SecondaryClick));
            var hasRoom = eq.GetCapacity() > 0;
            // Spin runs from 0 to 1. Held, it reaches full in 0.4 s (2.5 per second); released, it
            // falls to zero in about 0.83 s (1.2 per second). Fan, hum and dust follow it through
            // the wind-down.
            h.Spin = Mathf.MoveTowards(h.Spin, on ? 1f : 0f, dt * (on ? 2.5f : 1.2f));
            // 1500 degrees per second at full spin.
            if (h.Fan != null) h.Fan.Rotate(0f, 0f, 1500f * h.Spin * dt, Space.Self);
            if (h.Hum != null)
            {
                // The loop is stopped only once spin has all but reached zero, so the hum lasts
                // through the wind-down.
                if (h.Spin > 0.01f && !h.Hum.isPlaying) h.Hum.Play();
                if (h.Spin <= 0.01f && h.Hum.isPlaying) h.Hum.Stop();
                // The square root makes the hum audible early in the spin-up: at spin 0.25 the
                // volume is already 0.16 of the 0.32 maximum.
                h.Hum.volume = 0.32f * Mathf.Sqrt(h.Spin);
                // Pitch runs from 0.55 to 1.15 with spin, and is 0.15 higher while held with a
                // full bin.
                h.Hum.pitch = 0.55f + 0.6f * h.Spin + ((on && !hasRoom) ? 0.15f : 0f);
            }

            if (on && !hasRoom)
            {
                // With no room left, this alternates between fill 1.0 (five lit) and 0.8 (four
                // lit) every quarter second, so only the top LED blinks.
                h.FullBlink += dt; Gauge(eq, (h.FullBlink % 0.5f) < 0.25f ? 1f : 0.8f); // blink the top LED while full
            }

            // When not running, full, or without a camera, targets are dropped and everything held
            // is given back before any scan.
            if (!on || !hasRoom || cam == null)
            {
                h.Targets.Clear();
                ReleaseStray(h);
                return;
            }

            // Configured reach in metres, kept between 1 and 25.
            var range = Math.Clamp(ModConfig.Float("TrashGrabberMk3Range"), 1f, 25f);
            var origin = cam.transform.position; var fwd = cam.transform.forward;
            // Without a fan, the mouth is 0.5 m in front of the camera.
            var mouth = h.Muzzle != null ? h.Muzzle.position : origin + fwd * 0.5f;
            var player = PlayerCollider();

            if (Time.time >= h.NextScan)
            {
                // Rescans every 0.12 s. Between scans the last target list keeps being pulled.
                h.NextScan = Time.time + 0.12f;
                h.Targets.Clear();
                var seen = new HashSet<nint>();
                // The sphere spans the whole reach of the cone. For range 10 it sits 5 m ahead
                // with radius 5.5, covering from 0.5 m behind the camera to 10.5 m in front.
                // Triggers are skipped, so trash is found only by its solid colliders.
                var all = Physics.OverlapSphere(origin + fwd * (range * 0.5f), range * 0.5f + 0.5f, ~0, QueryTriggerInteraction.Ignore);
                int colliders = 0, hits = 0, cone = 0, blocked = 0;
                foreach (var c in all)
                {
                    colliders++;
                    var item = c.GetComponentInParent<Il2CppScheduleOne.Trash.TrashItem>();
                    // An item with several colliders is counted once per scan.
                    if (item == null || !seen.Add(item.Pointer)) continue;
                    hits++;
                    var to = item.transform.position - origin;
                    // Diagnostic (hold-to-test only): turned-away vs out-of-range vs obstructed is the
                    // whole question when a test barely pulls anything in.
                    if (TestHold)
                        Mod.Log.Msg($"VACUUM item {item.name} at {item.transform.position} dist {to.magnitude:0.00} angle {Vector3.Angle(fwd, to):0} bag {item.TryCast<Il2CppScheduleOne.Trash.TrashBag>() != null} dragged {item.IsBeingDragged()}");
                    if (item.TryCast<Il2CppScheduleOne.Trash.TrashBag>() != null) continue; // you don't suck someone's bag up
                    if (item.IsBeingDragged()) continue; // the player's hand grab wins: no tug-of-war
                    // Kept only within range and within 28 degrees of the view direction.
                    if (to.magnitude > range || Vector3.Angle(fwd, to) > 28f) continue;
                    cone++;
                    // Line of sight: a wall in front shouldn't hoover through it. Start the ray a little
                    // past the player's own collider, and let other trash and hits close to the item
                    // not count as blockers.
                    var start = origin + to.normalized * 0.45f;
                    // hit.distance is measured from the ray start, 0.45 m out, so only non-trash
                    // hits more than 0.3 m short of the item count as blockers. For an item 5 m
                    // away, a hit blocks only within 4.25 m of the start, which is 4.7 m from the
                    // camera.
                    if (Physics.Linecast(start, item.transform.position, out var hit, ~0, QueryTriggerInteraction.Ignore)
                        && hit.collider.GetComponentInParent<Il2CppScheduleOne.Trash.TrashItem>() == null
                        && hit.distance < to.magnitude - 0.75f)
                    {
                        blocked++;
                        if (TestHold) Mod.Log.Msg($"VACUUM blocked by {hit.collider.name} (layer {hit.collider.gameObject.layer}, parent {hit.collider.transform.root.name}) at {hit.distance:0.00} of {to.magnitude:0.00}");
                        continue;
                    }
                    h.Targets.Add(item);
                }
                if (TestHold) Mod.Log.Msg($"VACUUM scan: {colliders} colliders, {hits} trash, {cone} in the cone, {blocked} blocked, {h.Targets.Count} targets; cam {origin} fwd {fwd} mouth {mouth}");
            }

            // Walks backward because targets are removed inside the loop.
            for (var i = h.Targets.Count - 1; i >= 0; i--)
            {
                var item = h.Targets[i];
                if (item == null || item.WasCollected) { h.Targets.RemoveAt(i); continue; }
                // The item stops colliding with the player while it is pulled in.
                var pos = item.transform.position;
                var to = mouth - pos; var dist = to.magnitude;
                // Done once per item. Its colliders stop colliding with the player's controller,
                // and the scale it had before any shrink is recorded so it can be restored.
                if (!h.Ignored.Contains(item.Pointer) && player != null)
                {
                    foreach (var c in item.GetComponentsInChildren<Collider>())
                        Physics.IgnoreCollision(c, player, true);
                    h.Ignored.Add(item.Pointer);
                    h.BaseScale[item.Pointer] = item.transform.localScale;
                }
                h.Touched[item.Pointer] = item;
                // Suck it in: shrink toward the mouth as it gets close.
                if (h.BaseScale.TryGetValue(item.Pointer, out var full))
                    item.transform.localScale = full * Mathf.Lerp(0.15f, 1f, Mathf.Clamp01((dist - 0.15f) / 1.1f));
                // Swallowed: at the mouth, into the bin when there's room; stop once the bin is full.
                if (dist < 0.22f)
                {
                    h.Targets.RemoveAt(i);
                    // Refreshes the fill visuals and the gauge at once, after every swallow.
                    if (item.Size <= eq.GetCapacity()) { eq.PickupTrash(item); PlaySwallow(h); AfterRefreshVisuals(eq); }
                    // The remaining targets are left for the next frame, where the no-room branch
                    // clears them.
                    if (eq.GetCapacity() <= 0) break;
                    continue;
                }
                var rb = item.GetComponent<Rigidbody>() ?? item.GetComponentInChildren<Rigidbody>();
                if (rb != null && !rb.isKinematic)
                {
                    rb.WakeUp();
                    // Pulled toward the mouth, faster when close, with a slight swirl around the line;
                    // near the nozzle the velocity is steered harder and gravity is off.
                    var pull = Mathf.Lerp(18f, 7f, Mathf.Clamp01(dist / range));
                    // The swirl is perpendicular to the pull and to up, and adding i gives each
                    // target its own phase. It vanishes when the pull points straight up or down.
                    var swirl = Vector3.Cross(to.normalized, Vector3.up) * Mathf.Sin(Time.time * 9f + i) * 0.8f;
                    var target = to.normalized * pull + swirl;
                    // Velocity changes by at most 140 m/s² within 1.5 m of the mouth and 45 m/s²
                    // further out, so items accelerate over several frames.
                    rb.velocity = Vector3.MoveTowards(rb.velocity, target, (dist < 1.5f ? 140f : 45f) * dt);
                    // Gravity stays off until ReleaseStray turns it back on.
                    if (dist < 1.5f) rb.useGravity = false;
                    h.Touched[item.Pointer] = item; // in our care until it escapes or is swallowed
                }
            }
            ReleaseStray(h);
            EmitDust(h, dt);
        }

        /// <summary>Gives back the items that are no longer in the pull's care (left the cone, or went
        /// out of range): their gravity comes back and the sizing shrink lifts, so nothing dangles
        /// frozen in mid-air - and the player stops being ignorable.</summary>
        private static void ReleaseStray(Held h)
        {
            if (h.Touched.Count == 0) return;
            var player = PlayerCollider();
            // The keys are copied because entries are removed while looping.
            foreach (var key in h.Touched.Keys.ToList())
            {
                h.Touched.TryGetValue(key, out var item);
                // Items that are still targeted stay in care.
                if (item != null && !item.WasCollected && h.Targets.Any(t => t != null && t.Pointer == key)) continue;
                h.Touched.Remove(key);
                // For destroyed items, only the bookkeeping is dropped.
                if (item == null || item.WasCollected) { h.Ignored.Remove(key); h.BaseScale.Remove(key); continue; }
                var rb = item.GetComponent<Rigidbody>() ?? item.GetComponentInChildren<Rigidbody>();
                if (rb != null) rb.useGravity = true;
                // Restores the scale recorded before the first shrink.
                if (h.BaseScale.Remove(key, out var full)) item.transform.localScale = full;
                if (h.Ignored.Remove(key) && player != null)
                    foreach (var c in item.GetComponentsInChildren<Collider>())
                        Physics.IgnoreCollision(c, player, false);
            }
        }

        private static Collider PlayerCollider()
        {
            try { return PlayerSingleton<PlayerMovement>.Instance?.Controller; }
            catch { return null; }
        }

        // On eject the Mk III counts the world's trash before the eject; afterwards the newest item is
        // launched from the mouth and the gulp plays.

        public static void BeforeEject(Equippable_TrashGrabber eq)
        {
            // Reset first, so an eject from any other grabber leaves AfterEject with nothing to
            // do.
            _trashCountBefore = -1;
            if (SpecOf(eq) != Mk3) return; // Mk III only

            try { _trashCountBefore = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Trash.TrashManager>.Instance._trashItems.Count; }
            catch { /* best effort */ }
        }

        public static void AfterEject(Equippable_TrashGrabber eq)
        {
            if (_trashCountBefore < 0) return;
            try
            {
                var all = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Trash.TrashManager>.Instance._trashItems;
                // Only acts when the eject actually added an item to the world. The last list
                // entry is taken as the ejected item.
                if (all.Count <= _trashCountBefore) return;
                if (!HeldBy.TryGetValue(eq.Pointer, out var vh) || vh.Muzzle == null) return;
                var item = all[all.Count - 1];

                var cam = Camera.main;
                var dir = cam != null ? cam.transform.forward : vh.Muzzle.forward;
                var pos = vh.Muzzle.position + dir * 0.3f;

                // Forget the player for the fling.
                var player = PlayerCollider();
                if (player != null)
                    foreach (var c in item.GetComponentsInChildren<Collider>())
                        Physics.IgnoreCollision(c, player, true);

                item.transform.position = pos;
                var rb = item.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Moves both the transform and the rigidbody, so the physics step starts from
                    // the mouth.
                    rb.position = pos;
                    // Keeps the speed the game gave the item but points it along the view. A
                    // nearly still item leaves at 6 m/s.
                    rb.velocity = rb.velocity.magnitude > 0.1f ? dir * rb.velocity.magnitude : dir * 6f;
                }
                vh.Fx?.PlayOneShot(GulpClip(), 0.35f);
            }
            catch (Exception e) { Mod.Log.Warning($"Trash Grabber MkIII eject: {e.Message}"); }
            finally { _trashCountBefore = -1; }
        }

        // Synthesized sounds, made once.
        private static AudioClip _humClip, _gulpClip;

        /// <summary>A synthesized fan hum: a few harmonics over filtered noise, crossfaded at the seam
        /// into a two-second loop at 44.1kHz.</summary>
        private static AudioClip HumClip()
        {
            if (_humClip != null && !_humClip.WasCollected) return _humClip;
            // A two-second loop of 88,200 samples, plus 0.2 s (8,820 samples) generated past its
            // end for the crossfade.
            const int len = 44100 * 2, seam = 44100 / 5;
            var full = new float[len + seam];
            // A fixed seed makes the same clip on every run.
            var rnd = new System.Random(7);
            float r1 = 0f, r2 = 0f; // one-pole lows: the fan's roar and the deeper rumble
            for (var i = 0; i < full.Length; i++)
            {
                var t = i / 44100.0;
                var tone = 0.30 * Math.Sin(2 * Math.PI * 110 * t) // 110 Hz: the main hum
                         + 0.18 * Math.Sin(2 * Math.PI * 220.5 * t)
                         + 0.10 * Math.Sin(2 * Math.PI * 441 * t)
                         + 0.06 * Math.Sin(2 * Math.PI * 882 * t + 1.3);
                var w = (float)(rnd.NextDouble() * 2 - 1);
                // Two chained one-pole low-pass filters over white noise. r1 follows the noise at
                // 0.18 per sample, and r2 follows r1 at 0.05 for a darker rumble.
                r1 += (w - r1) * 0.18f; r2 += (r1 - r2) * 0.05f;
                full[i] = (float)(tone * 0.55 + r1 * 0.55 + r2 * 0.9);
            }
            var loop = new float[len];
            for (var i = 0; i < len; i++)
            {
                loop[i] = full[i];
                // The first 0.2 s fades from the audio that follows the loop's end into the loop's
                // own start. At i = 0 it equals full[len], the sample right after the loop's last
                // one, so the wrap has no click.
                if (i < seam) { var f = i / (float)seam; loop[i] = full[i] * f + full[len + i] * (1 - f); }
            }
            _humClip = AudioClip.Create("SM Vacuum Hum", len, 1, 44100, false);
            _humClip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(loop), 0);
            _humClip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _humClip;
        }

        /// <summary>A short gulp: filtered noise and a rising tone - it has swallowed the trash.</summary>
        private static AudioClip GulpClip()
        {
            if (_gulpClip != null && !_gulpClip.WasCollected) return _gulpClip;
            // 0.22 s at 44,100 Hz.
            const int len = 9702; // 220ms
            var s = new float[len];
            var rnd = new System.Random(3);
            float lp = 0f, ph = 0f;
            for (var i = 0; i < len; i++)
            {
                float t = i / (float)len;
                var env = Mathf.Sin(Mathf.PI * Mathf.Min(1f, t * 3f)) * (1f - t);
                var noise = (float)(rnd.NextDouble() * 2 - 1);
                lp += (noise - lp) * (0.08f + 0.5f * t); // brightens as it goes
                // Phase is accumulated because the frequency sweeps from 90 Hz to 350 Hz across
                // the clip.
                ph += 2 * Mathf.PI * (90 + 260 * t) / 44100f;
                s[i] = env * (lp * 0.9f + Mathf.Sin(ph) * 0.35f * (1f - t));
            }
            _gulpClip = AudioClip.Create("SM Vacuum Gulp", len, 1, 44100, false);
            _gulpClip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(s), 0);
            _gulpClip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _gulpClip;
        }

        private static void SetupAudio(Held h)
        {
            try
            {
                var vac = h.Eq.transform.Find("SM Vacuum"); if (vac == null) return;
                var like = h.Eq.GetComponentsInChildren<AudioSource>(true).FirstOrDefault();
                AudioSource Make(string name)
                {
                    var g = new GameObject(name); g.transform.SetParent(vac, false);
                    var s = g.AddComponent<AudioSource>();
                    s.playOnAwake = false; s.spatialBlend = 0f; // on you, not somewhere in the gun
                    // Routed through the same mixer group as the grabber's own audio, when it has
                    // any.
                    if (like != null) s.outputAudioMixerGroup = like.outputAudioMixerGroup;
                    return s;
                }
                h.Hum = Make("SM Vacuum Hum"); h.Hum.clip = HumClip(); h.Hum.loop = true; h.Hum.volume = 0f;
                h.Fx = Make("SM Vacuum Fx");
            }
            catch (Exception e) { Mod.Log.Warning($"Trash Grabber MkIII sound unavailable: {e.Message}"); }
        }

        private static void PlaySwallow(Held h)
        {
            try
            {
                if (h.Fx == null) return;
                h.Fx.pitch = UnityEngine.Random.Range(0.85f, 1.2f);
                h.Fx.PlayOneShot(GulpClip(), 0.55f);
            }
            catch { /* sound is garnish */ }
        }

        /// <summary>A particle system for the dust drawn into the fan; particles are only emitted by
        /// hand (EmitDust).</summary>
        private static void SetupDust(Held h, Transform vac)
        {
            try
            {
                if (vac == null) return;
                var go = new GameObject("SM Vacuum Dust") { layer = vac.gameObject.layer };
                go.transform.SetParent(vac, false);
                var ps = go.AddComponent<ParticleSystem>();
                // A zero emission rate means the only particles are those from EmitDust.
                try { var em = ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(0f); }
                catch { ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); } // setter not surfaced via interop
                var rend = go.GetComponent<ParticleSystemRenderer>();
                if (_dustMat == null || _dustMat.WasCollected)
                    _dustMat = PrismEffects.Additive("SM Vacuum Dust", HeliosEffects.Dot());
                rend.sharedMaterial = _dustMat;
                rend.shadowCastingMode = ShadowCastingMode.Off;
                ps.Play();
                h.Dust = ps;
            }
            catch (Exception e) { Mod.Log.Warning($"Trash Grabber MkIII dust unavailable: {e.Message}"); }
        }

        private static Material _dustMat;

        private static void EmitDust(Held h, float dt)
        {
            if (h.Dust == null || h.Fan == null) return;
            // 70 particles a second at full spin. The leftover fraction carries into the next
            // frame.
            h.DustAcc += dt * 70f * h.Spin;
            var local = h.Dust.transform.InverseTransformPoint(h.Fan.position);
            while (h.DustAcc >= 1f)
            {
                h.DustAcc -= 1f;
                var start = local + new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f),
                                                UnityEngine.Random.Range(-0.25f, 0.25f),
                                                UnityEngine.Random.Range(0.6f, 1.3f)); // up into the pull
                var life = UnityEngine.Random.Range(0.18f, 0.3f);
                var toward = (local - start) / life; // arrives at the fan as it expires
                var b = UnityEngine.Random.Range(150, 230);
                // Dust is drawn at alpha 160. b is at least 150, so b - 20 can't wrap below zero.
                h.Dust.Emit(start, toward, UnityEngine.Random.Range(0.008f, 0.02f), life, new Color32((byte)b, (byte)b, (byte)(b - 20), 160));
            }
        }

        /// <summary>Forgets the state of every held grabber.</summary>
        public static void Clear() { HeldBy.Clear(); }

        /// <summary>Which of our trash grabbers an equippable is, or null for the base game's.</summary>
        public static GrabberSpec SpecOf(Equippable_TrashGrabber eq)
        {
            // Any failure reading the instance counts as a vanilla grabber.
            try { return Get(eq?.trashGrabberInstance?.ID); } catch { return null; }
        }
    }
}
