/*
 * Registers a boost skateboard by cloning the first stock off-road board found in the registry,
 * sells it through the skateboard seller's dialogue, and runs its boost effects every frame.
 * OnEquippableUpdate finds a ridden board whose equippable name starts with the marker and builds
 * a Ride for it, keyed by the board's native pointer. Setup swaps in the mod's deck model, records
 * the board's stock speed, push, turn and grip, and adds nozzle trails, a light and an ember
 * system. Update then ticks each tracked ride, where a 0–1 boost level scales the board's fields
 * from those recorded values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Experimental;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne.Storage;
using MixingStationMkIII.Model;
using UnityEngine;
using UnityEngine.Rendering;

namespace MixingStationMkIII;

/// <summary>
/// An off-road skateboard with twin rocket boosters. The item is cloned from
/// the stock off-road board, dressed with the mod's own model, and while the
/// boost key is held the board gains speed, handling and a push along its
/// heading, with flame trails, a glow and embers at the nozzles.
/// </summary>
internal static class BoostBoard
{
    /// <summary>
    /// The registered item ID; the source search in EnsureRegistered skips this ID so the board
    /// never clones itself.
    /// </summary>
    public const string Id = "boostboard";
    /// <summary>
    /// The equipped clone is named "SM Boost Board (equipped)", so its instances match this prefix
    /// and other boards do not.
    /// </summary>
    private const string Marker = "SM Boost Board";

    /// <summary>
    /// Cached definition; it stays null until registration succeeds or an existing registry entry
    /// is adopted.
    /// </summary>
    private static StorableItemDefinition _def;
    /// <summary>
    /// Inactive parent that is kept across scene loads; cloned prefabs parented here stay inactive
    /// and survive scene changes.
    /// </summary>
    private static GameObject _holder;
    private static Material _flameMat;
    private static Material _emberMat;
    /// <summary>
    /// When true, Setup turns every built model 180° about Y.
    /// </summary>
    private static bool _flipModels;

    private static readonly ModelFile Model = new("boostboard.bin", "Boost Board");
    /// <summary>
    /// One Ride per live board, keyed by the board's native pointer.
    /// </summary>
    private static readonly Dictionary<nint, Ride> Rides = new();

    /// <summary>
    /// Per-board state. The Base fields hold stock values taken before any scaling, Boost ramps
    /// between 0 and 1, and EmberAcc carries the fractional ember count from frame to frame.
    /// </summary>
    private sealed class Ride
    {
        public Skateboard Board;
        public float BaseTop;
        public float BasePush;
        public float BaseTurn;
        public float BaseGrip;
        public Light Glow;
        public ParticleSystem Embers;
        public float Boost;
        public float EmberAcc;
        public Transform Holder;
        public bool Checked;
        public Transform[] Nozzles = new Transform[0];
        public TrailRenderer[] Trails = new TrailRenderer[0];
    }

    private static bool Alive(Ride ride)
    {
        // A ride counts as alive only if the board, its model holder and every nozzle still exist.
        // A ride with no holder is never alive.
        if (ride.Board != null && !ride.Board.WasCollected && ride.Holder != null && !ride.Holder.WasCollected)
            return ride.Nozzles.All(n => n != null && !n.WasCollected);
        return false;
    }

    private static Vector3 Exhaust(Ride ride) =>
        ride.Holder != null ? ride.Holder.forward : -ride.Board.transform.forward;

    /// <summary>Registers the board item once, cloned from the stock off-road skateboard.</summary>
    public static void EnsureRegistered()
    {
        var registry = Singleton<Registry>.Instance;
        // The registry is not up yet; nothing is cached, so a later call tries again.
        if (registry == null)
            return;

        try
        {
            // If the item is already registered, the existing definition is adopted into the cache
            // and nothing is cloned again.
            if (Registry.ItemExists(Id))
            {
                if (_def is null)
                    _def = Registry.GetItem(Id)?.TryCast<StorableItemDefinition>();
                return;
            }

            var items = registry.GetAllItems();
            StorableItemDefinition source = null;
            // Stops at the first storable item whose skateboard prefab name contains "offroad".
            // The golden skateboard is skipped as well.
            for (int i = 0; i < items.Count && source == null; i++)
            {
                var item = items[i]?.TryCast<StorableItemDefinition>();
                var equippable = item?.Equippable?.TryCast<Skateboard_Equippable>();
                if (equippable?.SkateboardPrefab != null
                    && item.ID != Id
                    && item.ID != GoldenSkateboard.Id
                    && equippable.SkateboardPrefab.gameObject.name.ToLowerInvariant().Contains("offroad"))
                    source = item;
            }

            if (source == null)
            {
                Mod.Log.Warning("Off-road skateboard not found; Boost Board not registered.");
                return;
            }

            // Clones the definition asset. DontUnloadUnusedAsset keeps Unity from unloading the
            // clone during unused-asset cleanup.
            var def = UnityEngine.Object.Instantiate(source);
            def.name = "BoostBoard";
            def.hideFlags = HideFlags.DontUnloadUnusedAsset;
            def.ID = Id;
            def.Name = "Boost Board";
            def.Description = "A reinforced off-road board fitted with twin rocket boosters for bursts of crazzyyy speed.";
            def.BasePurchasePrice = ModConfig.BoostBoardPrice;

            var icon = ModIcons.Load("boostboard_icon.png", "Boost Board Icon");
            if (icon != null)
                def.Icon = icon;

            if (_holder == null || _holder.WasCollected)
            {
                _holder = new GameObject("Schedule Maintenance boost board prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }

            if (source.Equippable != null)
            {
                // The equipped and stored prefabs are also cloned under the inactive holder and
                // dressed there. The new definition points at these clones, so the stock board
                // keeps its own model.
                var equipped = UnityEngine.Object.Instantiate(source.Equippable.gameObject, _holder.transform);
                equipped.name = "SM Boost Board (equipped)";
                Dress(equipped);
                def.Equippable = equipped.GetComponent<Equippable>();
            }

            if (source.StoredItem != null)
            {
                var stored = UnityEngine.Object.Instantiate(source.StoredItem.gameObject, _holder.transform);
                stored.name = "SM Boost Board (stored)";
                Dress(stored);
                def.StoredItem = stored.GetComponent<StoredItem>();
            }

            // The item is added only after all setup is done. An exception before this line is
            // logged, leaves _def null, and lets the next call retry.
            registry.AddToRegistry(def);
            _def = def;
            Mod.Log.Msg($"Registered '{Id}' (cloned from '{source.ID}'), ${ModConfig.BoostBoardPrice}.");
        }
        catch (Exception e)
        {
            Mod.Log.Error($"Failed to register the Boost Board: {e}");
        }
    }

    /// <summary>The board as a line in the skateboard seller's dialogue.</summary>
    public static DialogueController_SkateboardSeller.Option Option()
    {
        // Registers lazily. It returns null when registration failed, so the caller gets no option
        // for the board.
        EnsureRegistered();
        if (_def == null)
            return null;

        return new DialogueController_SkateboardSeller.Option
        {
            Name = _def.Name,
            Price = ModConfig.BoostBoardPrice,
            IsAvailable = true,
            NotAvailableReason = "",
            Item = _def
        };
    }

    /// <summary>
    /// Hides the stock deck planes and builds the mod's model in their place;
    /// returns the built model roots.
    /// </summary>
    public static List<Transform> Dress(GameObject root)
    {
        var models = new List<Transform>();
        // Includes inactive children. A renderer counts as a deck only if it is named "Plane" and
        // one of its materials starts with "offroad skateboard mat". Each deck is hidden and the
        // model is built on the deck's parent, so one model is built for each deck found.
        foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer.gameObject.name != "Plane")
                continue;

            bool deck = false;
            foreach (var material in renderer.sharedMaterials)
            {
                if (material != null && material.name.StartsWith("offroad skateboard mat"))
                    deck = true;
            }
            if (!deck)
                continue;

            renderer.enabled = false;
            var parent = renderer.transform.parent;
            if (parent == null)
                continue;

            // The built model is found again by ModelFile.ChildName. If the build produced no
            // child, nothing is added for that deck.
            Model.Build(parent);
            var model = parent.Find(ModelFile.ChildName);
            if (model != null)
                models.Add(model);
        }
        return models;
    }

    private static Material FlameMat()
    {
        // The material is cached, and rebuilt only once the native object has been collected. The
        // tint is set only when the shader exposes _TintColor.
        if (_flameMat != null && !_flameMat.WasCollected)
            return _flameMat;

        _flameMat = PrismEffects.Additive("SM Boost Flame", HeliosEffects.Streak());
        if (_flameMat != null && _flameMat.HasProperty("_TintColor"))
            _flameMat.SetColor("_TintColor", new Color(0.9f, 0.9f, 0.9f, 0.9f));
        return _flameMat;
    }

    private static Material EmberMat()
    {
        if (_emberMat != null && !_emberMat.WasCollected)
            return _emberMat;

        _emberMat = PrismEffects.Additive("SM Boost Ember", HeliosEffects.Dot());
        return _emberMat;
    }

    private static void Setup(Ride ride)
    {
        var board = ride.Board;
        // Dress runs first and the first built model becomes the holder. The base values are read
        // here, before Tick ever scales the board. Without a model the bases are still recorded,
        // but no effects are built.
        var models = Dress(board.gameObject);
        var holder = ride.Holder = models.FirstOrDefault();

        if (_flipModels)
        {
            foreach (var model in models)
                model.localRotation = Quaternion.Euler(0f, 180f, 0f);
        }

        ride.BaseTop = board.TopSpeed_Kmh;
        ride.BasePush = board.PushForceMultiplier;
        ride.BaseTurn = board.TurnForce;
        ride.BaseGrip = board.LateralFrictionForceMultiplier;

        if (holder == null)
            return;

        var nozzles = new List<Transform>();
        var trails = new List<TrailRenderer>();
        foreach (var anchor in new[] { "NozzleL", "NozzleR" })
        {
            // Nozzle positions come from anchors in the model file. A missing anchor is skipped,
            // so a ride can have zero, one or two nozzles.
            if (!Model.TryAnchor(anchor, out var position, out _))
                continue;

            var nozzle = new GameObject("Boost " + anchor);
            nozzle.transform.SetParent(holder, false);
            nozzle.transform.localPosition = position;
            nozzles.Add(nozzle.transform);

            var trail = nozzle.AddComponent<TrailRenderer>();
            trail.sharedMaterial = FlameMat();
            trail.time = 0.32f;
            trail.minVertexDistance = 0.03f;
            trail.startWidth = 0.075f;
            trail.endWidth = 0f;
            trail.startColor = new Color(1f, 0.85f, 0.4f, 1f);
            trail.endColor = new Color(1f, 0.2f, 0.02f, 0f);
            trail.numCapVertices = 3;
            // Trails start off; Tick turns them on once boost passes 0.15.
            trail.emitting = false;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trails.Add(trail);
        }

        ride.Nozzles = nozzles.ToArray();
        ride.Trails = trails.ToArray();
        // With no nozzles, no light or embers are built.
        if (nozzles.Count <= 0)
            return;

        var light = new GameObject("Boost Light");
        light.transform.SetParent(holder, false);
        // The light sits midway between the first and last nozzle, pushed 0.08 along local Z. With
        // a single nozzle it sits at that nozzle.
        light.transform.localPosition =
            (nozzles[0].localPosition + nozzles[nozzles.Count - 1].localPosition) * 0.5f + new Vector3(0f, 0f, 0.08f);
        ride.Glow = light.AddComponent<Light>();
        ride.Glow.type = LightType.Point;
        ride.Glow.color = new Color(1f, 0.5f, 0.15f);
        ride.Glow.range = 3f;
        // The light starts dark; Tick sets its intensity from the boost level.
        ride.Glow.intensity = 0f;
        ride.Glow.shadows = LightShadows.None;

        try
        {
            var embersObject = new GameObject("Boost Embers");
            embersObject.transform.SetParent(holder, false);
            var embers = embersObject.AddComponent<ParticleSystem>();
            try
            {
                // Emission rate is zero, so the only embers are those Tick emits by hand. If
                // setting the rate throws, emitting is stopped instead. Any other failure is
                // logged and leaves Embers null, and Tick then skips embers.
                var emission = embers.emission;
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            }
            catch
            {
                embers.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            Renderer renderer = embersObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = EmberMat();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            embers.Play();
            ride.Embers = embers;
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Boost Board embers unavailable: " + e.Message);
        }
    }

    /// <summary>Picks up a freshly ridden boost board and sets it up once.</summary>
    public static void OnEquippableUpdate(Skateboard_Equippable eq)
    {
        // Every boost-board equippable update hides the held board, even when the ride already
        // exists.
        if (eq == null || !eq.gameObject.name.StartsWith(Marker))
            return;

        HoverBoards.HideHeld(eq);

        var board = eq.ActiveSkateboard;
        // Nothing is done when the board is tracked and all its parts are alive. A new board, or
        // one with lost parts, is rebuilt.
        if (board == null || board.WasCollected
            || (Rides.TryGetValue(board.Pointer, out var ride) && Alive(ride)))
            return;

        // A rebuilt ride drops the old model with its nozzles, light and embers first, so Setup
        // builds them once.
        var old = ride;
        if (old?.Holder != null)
            UnityEngine.Object.DestroyImmediate(old.Holder.gameObject);
        ride = new Ride { Board = board };
        Rides[board.Pointer] = ride;
        // A failed setup is logged, but the ride stays registered. Any base value left at 0 makes
        // Tick leave that field alone.
        try
        {
            Setup(ride);
        }
        catch (Exception e)
        {
            Mod.Log.Warning("Boost Board setup: " + e.Message);
        }
        // The board's fields are already boosted by then, so a rebuilt ride keeps the stock values
        // that the first one captured.
        if (old != null)
            (ride.BaseTop, ride.BasePush, ride.BaseTurn, ride.BaseGrip) =
                (old.BaseTop, old.BasePush, old.BaseTurn, old.BaseGrip);
    }

    public static void Update(float dt)
    {
        if (Rides.Count == 0)
            return;

        // The keys are copied into a list so that dead boards can be removed during the loop. One
        // board's exception is logged and does not stop the other boards.
        foreach (var key in Rides.Keys.ToList())
        {
            var ride = Rides[key];
            if (ride.Board == null || ride.Board.WasCollected)
            {
                Rides.Remove(key);
                continue;
            }

            try
            {
                Tick(ride, dt);
            }
            catch (Exception e)
            {
                Mod.Log.Warning("Boost Board: " + e.Message);
            }
        }
    }

    private static void Tick(Ride ride, float dt)
    {
        var board = ride.Board;

        bool local = false;
        try
        {
            // Any failure while reading the rider counts as not local, so only the local rider's
            // key can boost.
            local = board.Rider != null && board.Rider.IsLocalPlayer;
        }
        catch
        {
        }

        bool boosting = local && Input.KeyHeld(ModConfig.BoostBoardKey);
        // Boost rises at 4 per second (0 to 1 in 0.25 s) and falls at 2.5 per second (1 to 0 in
        // 0.4 s). For example, with dt 0.02 it moves 0.08 per frame while boosting.
        ride.Boost = Mathf.MoveTowards(ride.Boost, boosting ? 1f : 0f, dt * (boosting ? 4f : 2.5f));

        // Example: config speed 1.2, boost factor 2 and Boost 0.5 give 1.2 × 1.5 = 1.8, so a base
        // top of 30 km/h becomes 54. Handling 1.5 at full boost gives turn ×1.5 and grip ×1.75.
        float speed = ModConfig.BoostBoardSpeed * Mathf.Lerp(1f, ModConfig.BoostBoardBoost, ride.Boost);
        float turn = ride.BaseTurn * (1f + (ModConfig.BoostBoardHandling - 1f) * ride.Boost);
        float grip = ride.BaseGrip * (1f + (ModConfig.BoostBoardHandling - 1f) * 1.5f * ride.Boost);

        // Each frame scales from the captured bases rather than the current values, so the effect
        // never compounds. A field whose base is 0 is never written.
        if (ride.BaseTurn > 0f)
            board.TurnForce = turn;
        if (ride.BaseGrip > 0f)
            board.LateralFrictionForceMultiplier = grip;
        if (ride.BaseTop > 0f)
            board.TopSpeed_Kmh = ride.BaseTop * speed;
        if (ride.BasePush > 0f)
            board.PushForceMultiplier = ride.BasePush * speed;

        try
        {
            // The live settings get the same values; there, push is written whenever the top speed
            // is set. Errors are ignored.
            SkateboardSettings settings = board.CurentSettings;
            if (settings is not null && ride.BaseTop > 0f)
            {
                settings.TopSpeed_Kmh = ride.BaseTop * speed;
                settings.PushForceMultiplier = ride.BasePush * speed;
                if (ride.BaseTurn > 0f)
                    settings.TurnForce = turn;
                if (ride.BaseGrip > 0f)
                    settings.LateralFrictionForceMultiplier = grip;
            }
        }
        catch
        {
        }

        // Flattened onto the ground plane so that thrust pushes horizontally.
        var heading = Vector3.ProjectOnPlane(board.transform.forward, Vector3.up).normalized;

        // Checked every tick, so the model is turned back to face against the board's forward
        // whenever it lines up with it again.
        if (ride.Holder != null && Vector3.Dot(ride.Holder.forward, board.transform.forward) > 0f)
            ride.Holder.localRotation = ride.Holder.localRotation * Quaternion.Euler(0f, 180f, 0f);

        if (boosting && board.Rb != null && board.isGrounded)
        {
            // Converts km/h to m/s. Thrust applies only while grounded and only below the boosted
            // top speed along the heading; for example, 54 km/h is 15 m/s.
            float top = ride.BaseTop * speed / 3.6f;
            if (Vector3.Dot(board.Rb.velocity, heading) < top)
                board.Rb.AddForce(heading * ModConfig.BoostBoardThrust, ForceMode.Acceleration);
        }

        foreach (var trail in ride.Trails)
        {
            if (trail == null)
                continue;
            // Width runs from 0.6 to 1.2 with boost, plus up to 0.15 of noise. The hash offsets
            // the noise so each trail flickers on its own.
            trail.emitting = ride.Boost > 0.15f;
            trail.widthMultiplier = 0.6f + 0.6f * ride.Boost
                + 0.15f * Mathf.PerlinNoise(Time.time * 18f, ((Il2CppSystem.Object)trail).GetHashCode() * 0.01f);
        }

        if (ride.Glow != null)
            ride.Glow.intensity = ride.Boost * (2.2f + 0.8f * Mathf.PerlinNoise(Time.time * 25f, 3.1f));

        if (ride.Embers != null && ride.Boost > 0.2f && ride.Nozzles.Length != 0)
        {
            // At full boost 70 embers per second are emitted. Whole embers go out now and the
            // fraction carries over; for example, dt 0.016 gives 1.12, so 1 ember is emitted and
            // 0.12 is kept.
            ride.EmberAcc += dt * 70f * ride.Boost;
            int count = (int)ride.EmberAcc;
            ride.EmberAcc -= count;

            var back = -heading;
            for (int i = 0; i < count; i++)
            {
                // Embers alternate between the nozzles in turn.
                var nozzle = ride.Nozzles[i % ride.Nozzles.Length];
                var color = Color.Lerp(new Color(1f, 0.3f, 0.03f), new Color(1f, 0.85f, 0.4f), UnityEngine.Random.value);
                var space = ride.Embers.transform;
                // Velocity and position are built in world space, pointing backward from the
                // heading with jitter and a slight lift, then converted into the ember object's
                // local space.
                var velocity = space.InverseTransformDirection(
                    back * UnityEngine.Random.Range(1.2f, 2.6f)
                    + UnityEngine.Random.insideUnitSphere * 0.35f
                    + Vector3.up * 0.15f);
                ride.Embers.Emit(
                    space.InverseTransformPoint(nozzle.position + back * 0.02f),
                    velocity,
                    UnityEngine.Random.Range(0.02f, 0.05f),
                    UnityEngine.Random.Range(0.12f, 0.3f),
                    new Color32((byte)(color.r * 255f), (byte)(color.g * 255f), (byte)(color.b * 255f), 255));
            }
        }
    }

    /// <summary>
    /// Stops tracking all boards. Their current field values and effect objects are left as they
    /// are.
    /// </summary>
    public static void Clear() => Rides.Clear();
}
