/*
 * Turns cloned off-road skateboards into two hoverboard items and drives them while they are
 * ridden. EnsureRegistered clones the stock board's item definition, equipped prefab and stored
 * prefab, and puts the custom model on each copy; Options offers the registered boards in the
 * skateboard shop. OnEquippableUpdate starts a Ride for each board being ridden, keyed by its
 * native pointer. Update runs every frame to repair the model, scale the board's stock handling
 * values and animate the glow and rings. OnFixedUpdate replaces the vertical and horizontal
 * physics with hover flight, and AfterCheckGrounded and BlockJump keep the board treated as
 * grounded and unable to jump. Clear restores every board and empties the ride table.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Experimental;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne.Storage;
using MixingStationMkIII.Model;
using EquippableBase = Il2CppScheduleOne.Equipping.Equippable;
using Math = System.Math;

namespace MixingStationMkIII
{
    // 悬浮滑板：骑行时把自己的模型贴到滑板上。
    // 飞行仍是滑板物理：找身下地面并浮在其上方（由按住的上下键定高），按规格调整滑板的
    // 速度 / 推力 / 转向 / 抓地。
    internal static class HoverBoards
    {
        // ---- 滑板（HoverSpec）：放最前，确保静态初始化时就绪 ----
        public static readonly HoverSpec Proto = new HoverSpec
        {
            Id = "prototypehoverboard",
            Name = "Prototype Hoverboard",
            Icon = "hoverboard_proto_icon.png",
            Marker = "SM Hover Proto",
            Description = "An experimental hoverboard capable of low-altitude flight, rapid acceleration, and limited vertical control.",
            ModelRes = "hoverboard_proto.bin",
            Price = () => ModConfig.ProtoHoverPrice,
            Speed = () => ModConfig.ProtoHoverSpeed,
            Boost = () => ModConfig.ProtoHoverBoost,
            MaxHeight = () => ModConfig.ProtoHoverMax,
            Handling = () => 1.35f,
            TurnRate = 120f,
            Thrust = 9f,
            Grip = 0.12f,
            Glow = new Color(0.2f, 0.8f, 1f)
        };
        /// <summary>
        /// Unlike Proto, MaxHeight is effectively unbounded, and OnFixedUpdate sends this spec
        /// through its absolute-altitude branch instead of the clamped Lift branch.
        /// </summary>
        public static readonly HoverSpec Advanced = new HoverSpec
        {
            Id = "advancedhoverboard",
            Name = "Advanced Hoverboard",
            Icon = "hoverboard_adv_icon.png",
            Marker = "SM Hover Advanced",
            Description = "A fully realized hoverboard built for unrestricted flight, extreme speed, and precise aerial control.",
            ModelRes = "hoverboard_adv.bin",
            Price = () => ModConfig.AdvHoverPrice,
            Speed = () => ModConfig.AdvHoverSpeed,
            Boost = () => ModConfig.AdvHoverBoost,
            MaxHeight = () => 10000f,
            Handling = () => 1.7f,
            Rainbow = true,
            TurnRate = 175f,
            Thrust = 13f,
            Grip = 0.2f,
            Glow = Color.white
        };
        /// <summary>
        /// Every lookup by marker, registration and shop listing walks this array in this order.
        /// </summary>
        public static readonly HoverSpec[] All = { Proto, Advanced };

        /// <summary>
        /// Keyed by the board's native pointer rather than the managed wrapper, so every wrapper of
        /// the same native skateboard finds the same Ride.
        /// </summary>
        private static readonly Dictionary<IntPtr, Ride> Rides = new Dictionary<IntPtr, Ride>();

        /// <summary>
        /// Name of the child object that carries the custom model. Dress looks this name up to
        /// reuse the mount, and Tick looks it up to destroy the mount before a rebuild.
        /// </summary>
        private const string MountName = "SM Hover Mount";

        static HoverBoards()
        {
            // Runs once, after the static spec fields above are built, because the field
            // initializers run before the static constructor.
            foreach (var spec in All) spec.Model = new ModelFile(spec.ModelRes, spec.Name);
        }

        public static bool IsHover(Skateboard board)
        {
            // A board counts as a hoverboard only while it has a Ride whose board is still alive.
            return board != null && Rides.TryGetValue(board.Pointer, out var r) && r.Board != null && !r.Board.WasCollected;
        }

        // ---- 滑板（StorableItemDefinition）目录注册 ----
        // 克隆 vanilla **offroad** 滑板的 StorableItemDefinition，再把 `Equippable` / `StoredItem`
        // 换成带我们模型的副本，以自己的 `ID`（如 "prototypehoverboard"）登入 Registry。
        public static void EnsureRegistered()
        {
            // Nothing is registered before the registry singleton exists; a later call retries
            // because Options calls this each time it runs.
            var registry = Singleton<Registry>.Instance;
            if (registry == null) return;
            foreach (var spec in All)
            {
                try
                {
                    if (Registry.ItemExists(spec.Id))
                    {
                        // An already registered ID is not cloned again, but its definition is
                        // still picked up so Options can list it.
                        spec.Def ??= Registry.GetItem(spec.Id)?.TryCast<StorableItemDefinition>();
                        continue;
                    }
                    StorableItemDefinition template = null;
                    foreach (var candidate in registry.GetAllItems())
                    {
                        // The check sits at the top of the loop body, so the loop stops on the
                        // pass after the off-road board has been found.
                        if (template != null) break;
                        var def = candidate?.TryCast<StorableItemDefinition>();
                        if (def?.Equippable?.TryCast<Skateboard_Equippable>()?.SkateboardPrefab != null && def.ID == "offroadskateboard") template = def;
                    }
                    if (template == null) { Mod.Log.Warning($"Off-road skateboard not found; {spec.Name} not registered."); continue; }
                    // The clone starts with every setting of the off-road board; only the fields
                    // below are replaced.
                    var clone = UnityEngine.Object.Instantiate(template);
                    clone.name = spec.Name.Replace(" ", "");
                    clone.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    clone.ID = spec.Id;
                    clone.Name = spec.Name;
                    clone.Description = spec.Description;
                    clone.BasePurchasePrice = spec.Price();
                    var icon = ModIcons.Load(spec.Icon, spec.Name + " Icon");
                    if (icon != null) clone.Icon = icon;
                    // One shared holder is created lazily and rebuilt if it was collected. It is
                    // inactive so the cloned prefabs under it neither run nor render, and
                    // DontDestroyOnLoad keeps them across scene loads.
                    if (_holder == null || _holder.WasCollected)
                    {
                        _holder = new GameObject("Schedule Maintenance hoverboard prefabs");
                        _holder.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(_holder);
                    }
                    if (template.Equippable != null)
                    {
                        // The equipped and stored prefabs are separate copies, each dressed with
                        // the model, so the item looks right both in hand and in storage.
                        var equipRoot = UnityEngine.Object.Instantiate(template.Equippable.gameObject, _holder.transform);
                        equipRoot.name = spec.Marker + " (equipped)";
                        Dress(equipRoot, spec);
                        clone.Equippable = equipRoot.GetComponent<EquippableBase>();
                    }
                    if (template.StoredItem != null)
                    {
                        var storageRoot = UnityEngine.Object.Instantiate(template.StoredItem.gameObject, _holder.transform);
                        storageRoot.name = spec.Marker + " (stored)";
                        Dress(storageRoot, spec);
                        clone.StoredItem = storageRoot.GetComponent<StoredItem>();
                    }
                    registry.AddToRegistry(clone);
                    spec.Def = clone;
                    // Reports the price returned by the spec's config accessor at the moment of
                    // registration.
                    Mod.Log.Msg($"Registered '{spec.Id}' (cloned from '{template.ID}'), ${spec.Price()}.");
                }
                catch (Exception e) { Mod.Log.Error($"Failed to register the {spec.Name}: {e}"); }
            }
        }

        private static GameObject _holder;

        // ---- 店铺滑板列表：每块已注册的板一条选项 ----
        public static IEnumerable<Il2CppScheduleOne.Dialogue.DialogueController_SkateboardSeller.Option> Options()
        {
            // Registration is retried first, so a board whose registration failed or was skipped
            // is left out of the list instead of being offered with a null item.
            EnsureRegistered();
            foreach (var spec in All)
                if (spec.Def != null)
                    yield return new Il2CppScheduleOne.Dialogue.DialogueController_SkateboardSeller.Option { Name = spec.Def.Name, Price = spec.Price(), IsAvailable = true, NotAvailableReason = "", Item = spec.Def };
        }

        // ---------------------------------------------------------------- 形态 / 改装

        private static readonly Dictionary<HoverSpec, bool> Flip = new Dictionary<HoverSpec, bool>();
        /// <summary>
        /// Native pointers of rainbow materials that already had their glow set up, so
        /// PrismEffects.SetupGlow runs once per material however often boards are dressed.
        /// </summary>
        private static readonly HashSet<IntPtr> _rainbowed = new HashSet<IntPtr>();

        /// <summary>
        /// Hides every renderer that uses the off-road board material. Only the deck mesh named
        /// "Plane" with a parent gets a mount, placed at its parent's position and rotation, and
        /// the model is built under it. Returns the model roots that were built, which may be none.
        /// </summary>
        private static System.Collections.Generic.List<Transform> Dress(GameObject root, HoverSpec spec)
        {
            var models = new System.Collections.Generic.List<Transform>();
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                bool isBoardMesh = false;
                foreach (var m in renderer.sharedMaterials) if (m != null && m.name.StartsWith("offroad skateboard mat")) isBoardMesh = true;
                if (!isBoardMesh) continue;
                renderer.enabled = false;
                if (renderer.gameObject.name != "Plane" || renderer.transform.parent == null) continue;
                var deck = renderer.transform.parent;
                // An existing mount is reused, so dressing the same object again moves and
                // rescales the mount instead of adding a second one.
                var mount = root.transform.Find(MountName);
                if (mount == null) { var m = new GameObject(MountName) { layer = deck.gameObject.layer }; m.transform.SetParent(root.transform, false); mount = m.transform; }
                mount.SetPositionAndRotation(deck.position, deck.rotation);
                var p = root.transform.lossyScale; var c = deck.lossyScale;
                // Divides the deck's world scale by the root's so the mount, as a child of the
                // root, ends up at the deck's world scale. Example: deck x 2 and root x 0.5 give a
                // local x of 4. The 1e-4 floor avoids division by zero on a zero-scaled root.
                mount.localScale = new Vector3(c.x / Math.Max(1e-4f, p.x), c.y / Math.Max(1e-4f, p.y), c.z / Math.Max(1e-4f, p.z));
                var made = spec.Model.Build(mount);
                if (spec.Rainbow) foreach (var mr in made.Values)
                    foreach (var m in mr.sharedMaterials)
                        if (m != null && m.name.EndsWith("PR Rainbow glow") && _rainbowed.Add(m.Pointer))
                            PrismEffects.SetupGlow(m, new global::MixingStationMkIII.Model.MkIIIModel.MatDef { Name = "PR Rainbow glow" });
                var modelRoot = mount.Find(ModelFile.ChildName);
                if (modelRoot != null) models.Add(modelRoot);
            }
            return models;
        }

        // 不靠 “是否换过形态” 判断（形态会在骑行中途被别的方法换掉），而是看实物现在还在不在、可见不可见。
        private static bool Healthy(Ride ride, out string why)
        {
            // Some problems are repaired here rather than failing at once: inactive ancestors up
            // to the board's parent are switched back on, and disabled renderers are re-enabled.
            // Any repair still leaves why set, so the result is false and Tick rebuilds.
            why = null;
            var h = ride.Holder;
            // Holder may be null when Dress found no deck mesh during Setup, and this check
            // catches that.
            if (h == null || h.WasCollected) { why = "no model"; return false; }
            if (!h.IsChildOf(ride.Board.transform)) { why = "model not on the board"; return false; }
            for (var t = h; t != null && t != ride.Board.transform.parent; t = t.parent)
                if (!t.gameObject.activeSelf) { why = "'" + t.name + "' was switched off"; t.gameObject.SetActive(true); }
            var renderers = h.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers.Length == 0) { why = "no renderers"; return false; }
            foreach (var r in renderers)
            {
                // The ??= keeps an earlier reason, such as a switched-off ancestor, instead of
                // replacing it.
                if (!r.enabled || r.forceRenderingOff) { why ??= "renderer disabled"; r.enabled = true; r.forceRenderingOff = false; }
                var filter = r.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null || filter.sharedMesh.WasCollected) { why = "mesh missing"; return false; }
                foreach (var m in r.sharedMaterials)
                    if (m == null || m.WasCollected) { why = "material missing"; return false; }
            }
            // A world scale near zero counts as invisible even when every renderer, mesh and
            // material is present.
            if (h.lossyScale.sqrMagnitude < 1e-4f) { why = "model scaled to nothing"; return false; }
            return why == null;
        }

        // 手持的 `SM Model` 只在未骑行时显示；当前滑板上的模型不动。
        internal static void HideHeld(Skateboard_Equippable eq)
        {
            // Held copies of the model are shown only when the player is not riding. Objects
            // already in the wanted state are skipped, and so is the model on the active board, so
            // riding never hides the board's own model.
            bool held = !eq.IsRiding;
            var own = eq.ActiveSkateboard;
            foreach (var t in eq.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != ModelFile.ChildName || t.gameObject.activeSelf == held) continue;
                if (own != null && !own.WasCollected && t.IsChildOf(own.transform)) continue;
                t.gameObject.SetActive(held);
            }
        }

        // 喷气环：扩张 + 淡出（~0.45 s）；复用淡出的环而非每次 New。
        private static Material _ringMat;
        private static Material RingMat()
        {
            // Cached across rides and rebuilt only if Unity collected it.
            if (_ringMat != null && !_ringMat.WasCollected) return _ringMat;
            _ringMat = PrismEffects.Additive("SM Hover Ring", HeliosEffects.Streak()); // 一根纤细光带圈住滑板
            if (_ringMat != null && _ringMat.HasProperty("_TintColor")) _ringMat.SetColor("_TintColor", new Color(0.9f, 0.9f, 0.9f, 0.9f));
            return _ringMat;
        }

        /// <summary>
        /// Dresses the live board, remembers its first model root as Holder, and captures the
        /// board's stock handling values before Tick starts scaling them. If this throws partway
        /// through, the Ride stays registered, and Tick's health check rebuilds the model later.
        /// </summary>
        private static void Setup(Ride ride)
        {
            var skateboard = ride.Board;
            var models = Dress(skateboard.gameObject, ride.Spec);
            ride.Holder = models.FirstOrDefault();
            // Flip is consulted here only; when a spec has no entry, the model keeps the rotation
            // Dress gave it.
            if (Flip.TryGetValue(ride.Spec, out var flip) && flip)      // 手动“Flip the model”
                foreach (var h in models) h.localRotation = Quaternion.Euler(0, 180f, 0);
            // These captured values are the base for every scaling in Tick and are restored by
            // Retire. Capturing after Retire has restored them keeps a new ride from compounding
            // the previous ride's scaling.
            ride.BaseTop = skateboard.TopSpeed_Kmh;
            ride.BasePush = skateboard.PushForceMultiplier;
            ride.BaseTurn = skateboard.TurnForce;
            ride.BaseGrip = skateboard.LateralFrictionForceMultiplier;
            ride.BaseHover = skateboard.HoverHeight; ride.BaseRay = skateboard.HoverRayLength;
            if (ride.Holder != null)
            {
                // The point light is parented to the model, so it follows the model and is removed
                // with it; it casts no shadows.
                var lightObject = new GameObject("Hover Underglow");
                lightObject.transform.SetParent(ride.Holder, false);
                lightObject.transform.localPosition = new Vector3(0, -0.15f, 0);
                ride.Under = lightObject.AddComponent<Light>();
                ride.Under.type = LightType.Point; ride.Under.range = 2.2f; ride.Under.intensity = 1.4f;
                ride.Under.color = ride.Spec.Glow; ride.Under.shadows = LightShadows.None;
            }
        }

        // ---------------------------------------------------------------- 多板支持

        // 只判本地滑板是否已被 Collect 掉；状态表里残留的旧条目等下一次 Update 清掉，不在状态表上做副作用。
        private static bool Alive(Ride r) =>
            r.Board != null && !r.Board.WasCollected && (r.Holder == null || !r.Holder.WasCollected);

        // 板的种类只看装备对象的名字前缀。
        private static HoverSpec SpecOf(Skateboard_Equippable eq)
        {
            // The equipped prefab clone is named from the spec's Marker in EnsureRegistered; a
            // runtime instance whose name keeps that prefix still matches. Ordinary boards match
            // no marker and are ignored.
            var name = eq?.gameObject.name;
            if (name == null) return null;
            foreach (var spec in All) if (name.StartsWith(spec.Marker)) return spec;
            return null;
        }

        public static void OnEquippableUpdate(Skateboard_Equippable eq)
        {
            var spec = SpecOf(eq);
            if (spec == null) return;
            var board = eq.ActiveSkateboard;
            if (board == null || board.WasCollected) return;
            HideHeld(eq);
            // Called repeatedly while the board is equipped; with a live ride for the same spec
            // nothing changes. A ride with a different spec, or one that has died, is retired
            // first so the board gets its stock values back before being captured again.
            if (Rides.TryGetValue(board.Pointer, out var ride) && Alive(ride) && ride.Spec == spec) return;
            if (ride != null) Retire(ride);
            // Mounted stores the start time, which OnFixedUpdate uses to wait 0.5 s before taking
            // off.
            ride = new Ride { Spec = spec, Board = board, Mounted = Time.time };
            Rides[board.Pointer] = ride;
            try { Setup(ride); }
            catch (Exception e) { Mod.Log.Warning(spec.Name + " setup: " + e.Message); }
        }

        // ---------------------------------------------------------------- 指示灯 / 尾迹

        public static void Update(float dt)
        {
            if (Rides.Count == 0) return;
            // Iterates a copy of the keys because dead rides are removed from the dictionary
            // inside the loop.
            foreach (var key in Rides.Keys.ToList())
            {
                var ride = Rides[key];
                if (!Alive(ride)) { Retire(ride); Rides.Remove(key); continue; }
                // An exception in one ride is logged and does not stop the others from updating.
                try { Tick(ride, dt); }
                catch (Exception e) { Mod.Log.Warning(ride.Spec.Name + ": " + e.Message); }
            }
        }


        // 滑板被收起 / 丢进行李箱时撤掉它的喷气与下冲。
        private static void Retire(Ride ride)
        {
            // Both boost rings and climb rings are destroyed, whether active or faded out and
            // waiting for reuse.
            foreach (var (ring, _) in ride.Rings.Concat(ride.ClimbRings))
                if (ring != null && !ring.WasCollected) UnityEngine.Object.Destroy(ring.gameObject);
            ride.Rings.Clear(); ride.ClimbRings.Clear();
            // A board that stays gets its stock values back, so a new ride captures those and not
            // the ones Tick scaled.
            var b = ride.Board;
            if (b != null && !b.WasCollected)
                (b.TopSpeed_Kmh, b.PushForceMultiplier, b.TurnForce, b.LateralFrictionForceMultiplier) = (ride.BaseTop, ride.BasePush, ride.BaseTurn, ride.BaseGrip);
        }

        // 关掉原版滑板的渲染器（我们的模型除外）。
        private static void HideVanilla(Ride ride)
        {
            // Only renderers still enabled and using a material whose name contains "skateboard"
            // are turned off; anything under the custom model is skipped.
            foreach (var r in ride.Board.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled) continue;
                if (ride.Holder != null && r.transform.IsChildOf(ride.Holder)) continue;
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.name.Contains("skateboard")) { r.enabled = false; break; }
            }
        }

        /// <summary>
        /// Per-frame work for one ride: a periodic model check, boost smoothing, scaling the
        /// board's handling fields from the captured base values, keeping the model reversed
        /// against the board, and then the effects.
        /// </summary>
        private static void Tick(Ride ride, float dt)
        {
            var board = ride.Board;
            var spec = ride.Spec;

            // 每 0.25 s 检查一次模型，坏了就重建
            if (Time.time >= ride.NextHide)
            {
                // The check runs at most four times a second.
                ride.NextHide = Time.time + 0.25f;
                bool healthy = Healthy(ride, out var why);
                if (why != null) Mod.Log.Msg($"{spec.Name}: ridden board model problem ({why}){(healthy ? "" : ", rebuilding it")}.");
                if (!healthy)
                {
                    var stale = board.transform.Find(MountName);
                    // Destroying the mount immediately, rather than at the end of the frame, keeps
                    // Dress from finding and reusing it by name. When only a renderer was
                    // disabled, the mount is kept and dressed again in place.
                    if (stale != null && why != "renderer disabled") UnityEngine.Object.DestroyImmediate(stale.gameObject);
                    var models = Dress(board.gameObject, spec);
                    // Prefers a model root that is active in the hierarchy and falls back to the
                    // first one; every returned root is then switched on.
                    ride.Holder = models.FirstOrDefault(h => h.gameObject.activeInHierarchy) ?? models.FirstOrDefault();
                    foreach (var h in models) h.gameObject.SetActive(true);
                }
                // Vanilla renderers are hidden again on every check, so they stay hidden if other
                // code re-enables them.
                if (ride.Holder != null) HideVanilla(ride);
            }

            // 持续借滑板手感加速，松键即复位
            bool local = false; try { local = board.Rider != null && board.Rider.IsLocalPlayer; } catch { }
            bool boosting = local && Input.KeyHeld(ModConfig.BoostBoardKey);
            // Boost reaches 1 in about 0.33 s while the key is held (rate 3/s) and falls back to 0
            // in 0.5 s after release (rate 2/s).
            ride.Boost = Mathf.MoveTowards(ride.Boost, boosting ? 1f : 0f, dt * (boosting ? 3f : 2f));
            // Boost blends from the plain speed factor to the boosted one. Example: Speed 1.5,
            // Boost 2 and ride.Boost 0.5 give 1.5 × 1.5 = 2.25.
            float speedScale = spec.Speed() * Mathf.Lerp(1f, spec.Boost(), ride.Boost);
            float handlingScale = spec.Handling() * (1f + 0.3f * ride.Boost);

            board.TopSpeed_Kmh = ride.BaseTop * speedScale;
            board.PushForceMultiplier = ride.BasePush * speedScale;
            board.TurnForce = ride.BaseTurn * handlingScale;
            // Grip grows 1.5 times as fast as handling. Example: handlingScale 1.35 gives 1 + 0.35
            // × 1.5 = 1.525 times the stock lateral friction.
            board.LateralFrictionForceMultiplier = ride.BaseGrip * (1f + (handlingScale - 1f) * 1.5f);
            try
            {
                // The same scaled values are copied into the board's current settings object; any
                // failure there is ignored, and the fields on the board itself stay set.
                var settings = board.CurentSettings;
                if (settings != null)
                {
                    settings.TopSpeed_Kmh = board.TopSpeed_Kmh;
                    settings.PushForceMultiplier = board.PushForceMultiplier;
                    settings.TurnForce = board.TurnForce;
                    settings.LateralFrictionForceMultiplier = board.LateralFrictionForceMultiplier;
                }
            }
            catch { }

            Vector3 vel = board.Rb != null ? board.Rb.velocity : Vector3.zero;
            Vector3 flat = Vector3.ProjectOnPlane(vel, Vector3.up);
            // The model is rotated 180° whenever its forward points the same way as the board's.
            // After one turn the dot product is negative, so the model stays facing opposite the
            // board's forward axis.
            if (ride.Holder != null && Vector3.Dot(ride.Holder.forward, board.transform.forward) > 0) // 模型朝后时翻 180°（滑板本身不翻）
                ride.Holder.localRotation *= Quaternion.Euler(0, 180f, 0);

            UpdateEffects(ride, dt, flat);
        }

        // 朝向轴：水平前向。
        private static Vector3 Forward(Ride ride) => Vector3.ProjectOnPlane(ride.Board.transform.forward, Vector3.up).normalized;

        // 指示灯颜色 + 推进尾环（复用缓冲）+ 上升环。
        private static void UpdateEffects(Ride ride, float dt, Vector3 flat)
        {
            // All effect timing below is measured on Time.time.
            float t = Time.time;

            var spec = ride.Spec;
            // Rainbow boards cycle the hue about every 8.3 s (1 / 0.12), offset by the argument;
            // other boards always use their fixed Glow color.
            Color Hue(float by) => spec.Rainbow ? Color.HSVToRGB(Mathf.Repeat(t * 0.12f + by, 1f), 0.75f, 1f)
                                                : spec.Glow;
            // Intensity pulses by ±0.25 around 1.2 and rises by up to 1.5 at full boost.
            if (ride.Under != null) { ride.Under.color = Hue(0); ride.Under.intensity = 1.2f + 0.25f * Mathf.Sin(t * 3f) + 1.5f * ride.Boost; }
            var ringMat = RingMat();
            // Boost rings spawn at most every 0.09 s, and only while Boost is above 0.3.
            if (ringMat != null && ride.Boost > 0.3f && t >= ride.NextRing)
            {
                ride.NextRing = t + 0.09f;
                LineRenderer ring = null;
                // Rings are appended as they spawn, so the first faded ring in the list is the
                // oldest one that can be reused.
                for (int i = 0; i < ride.Rings.Count; i++)      // 复用最老且已淡出的光带
                    if (ride.Rings[i].Age >= 1f && ride.Rings[i].R != null && !ride.Rings[i].R.WasCollected)
                    { ring = ride.Rings[i].R; ride.Rings.RemoveAt(i); break; }
                if (ring == null)
                {
                    ring = new GameObject("Hover Boost Ring").AddComponent<LineRenderer>();
                    ring.useWorldSpace = true; ring.loop = true; ring.positionCount = 32;
                    ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                ring.sharedMaterial = ringMat;
                // Each ring takes a slightly random hue offset from the rainbow cycle, drawn at
                // full alpha.
                var hue = Hue(UnityEngine.Random.value * 0.3f);
                ring.startColor = ring.endColor = new Color(hue.r, hue.g, hue.b, 1f);
                ring.gameObject.SetActive(true);
                ride.Rings.Add((ring, 0f));
                Place(ride, ring, 0f, flat);
            }
            // 上升环：滑板上升时从滑板下方冒出向下扩散的环
            if (ringMat != null && ride.Vy > 0.4f && t >= ride.NextClimbRing && ride.Holder != null)
            {
                ride.NextClimbRing = t + 0.28f;
                var go = new GameObject("Hover Climb Ring");
                var ring = go.AddComponent<LineRenderer>();
                ring.useWorldSpace = true; ring.loop = true; ring.positionCount = 40;
                ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ring.sharedMaterial = ringMat;
                var c = Hue(0.5f); ring.startColor = ring.endColor = new Color(c.r, c.g, c.b, 0.45f);
                // 放在模型位置下方，环面朝下
                go.transform.position = ride.Holder.position + Vector3.down * 0.12f;
                // The circle points below are written in world XZ around the ring's position, so
                // this rotation does not change the ring's shape.
                go.transform.rotation = Quaternion.LookRotation(Vector3.down, Forward(ride));
                ride.ClimbRings.Add((ring, 0f));
            }
            for (int i = ride.ClimbRings.Count - 1; i >= 0; i--)
            {
                var (ring, age) = ride.ClimbRings[i];
                if (ring == null || ring.WasCollected) { ride.ClimbRings.RemoveAt(i); continue; }
                // Climb rings live 0.8 s and are destroyed rather than reused.
                age += dt / 0.8f;
                if (age >= 1f) { UnityEngine.Object.Destroy(ring.gameObject); ride.ClimbRings.RemoveAt(i); continue; }
                ride.ClimbRings[i] = (ring, age);
                var col = ring.startColor; col.a = 0.45f * (1f - age);
                ring.endColor = ring.startColor = col;
                ring.widthMultiplier = Mathf.Lerp(0.03f, 0.010f, age);
                // The radius eases out from 0.35 to 1.4. Example: age 0.5 gives 1 − 0.25 = 0.75,
                // so 0.35 + 0.75 × 1.05 ≈ 1.14.
                float radius = Mathf.Lerp(0.35f, 1.4f, 1f - (1f - age) * (1f - age));
                // The centre sinks 0.5 m below the spawn point over the ring's life; the transform
                // itself never moves.
                Vector3 c = ring.transform.position + Vector3.down * (age * 0.5f);
                for (int k = 0; k < ring.positionCount; k++)
                {
                    float a2 = k * Mathf.PI * 2f / ring.positionCount;
                    ring.SetPosition(k, c + new Vector3(Mathf.Cos(a2) * radius, 0, Mathf.Sin(a2) * radius));
                }
            }
            for (int i = ride.Rings.Count - 1; i >= 0; i--)
            {
                var (ring, age) = ride.Rings[i];
                if (ring == null || ring.WasCollected) { ride.Rings.RemoveAt(i); continue; }
                // Finished rings stay in the list, inactive, so the spawn code above can reuse
                // them.
                if (age >= 1f) continue;
                // Boost rings fade over 0.45 s.
                age += dt / 0.45f;
                ride.Rings[i] = (ring, age);
                if (age >= 1f) { ring.gameObject.SetActive(false); continue; }
                // Alpha falls quadratically: age 0.5 leaves 0.25.
                var col = ring.startColor; col.a = (1f - age) * (1f - age);
                ring.endColor = ring.startColor = col;
                ring.widthMultiplier = Mathf.Lerp(0.035f, 0.008f, age);
                Scale(ring, age);
            }
        }

        /// <summary>
        /// Places a new boost ring 0.47 m from the model (or from the board if there is no model)
        /// on the side opposite the drive direction, and faces it along that side.
        /// </summary>
        private static void Place(Ride ride, LineRenderer ring, float age, Vector3 flat)
        {
            var t0 = ride.Holder != null ? ride.Holder : ride.Board.transform;
            // DriveDir is 1 except while S is held alone, when it is −1, so the ring moves from
            // behind the board to in front of it.
            Vector3 drive = -Forward(ride) * ride.DriveDir;
            ring.transform.position = t0.position + drive * 0.47f + Vector3.up * 0.02f;
            ring.transform.rotation = Quaternion.LookRotation(drive, Vector3.up);
            Scale(ring, age);
        }

        private static void Scale(LineRenderer ring, float age)
        {
            // Ease-out growth from 0.12 at age 0 to 0.55 at age 1; the vertical axis is 0.75 of
            // that, giving an ellipse.
            float grow = Mathf.Lerp(0.12f, 0.55f, 1f - (1f - age) * (1f - age));  // 环绕滑板扩散并拉伸成椭圆
            var t = ring.transform;
            for (int i = 0; i < ring.positionCount; i++)
            {
                float a = i * Mathf.PI * 2f / ring.positionCount;
                // Points are built around the ring's fixed spawn position, so the ring stays where
                // it spawned and drifts up to 0.6 m along its forward.
                ring.SetPosition(i, t.position + t.right * (Mathf.Cos(a) * grow)
                                             + t.up * (Mathf.Sin(a) * grow * 0.75f)
                                             + t.forward * (age * 0.6f));                // 边走边向后飘远
            }
        }

        /// <summary>
        /// Per-physics-step flight for the local rider only. It finds the ground below, takes off
        /// once, turns the up/down keys into a vertical speed and a target height, then rewrites
        /// yaw and horizontal speed from the A/D/W/S keys and the boost level.
        /// </summary>
        public static void OnFixedUpdate(Skateboard board)
        {
            if (board == null || !Rides.TryGetValue(board.Pointer, out var ride) || !Alive(ride)) return;
            bool local = false; try { local = board.Rider != null && board.Rider.IsLocalPlayer; } catch { }
            var rb = board.Rb;
            if (!local || rb == null) return;

            float dt = Time.fixedDeltaTime;
            var spec = ride.Spec;

            // ---- 在自己身下找最近的地面（跳过滑板自身与骑手）
            float groundY = float.NegativeInfinity, nd = float.MaxValue;
            // The ray starts 0.6 m above the body, so ground slightly above the body is still
            // found. RaycastAll returns hits in no guaranteed order, so the nearest valid hit is
            // picked by hand, skipping the board's and the rider's own colliders.
            foreach (var hit in Physics.RaycastAll(rb.position + Vector3.up * 0.6f, Vector3.down, 400f,
                     (int)board.GroundDetectionMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null) continue;
                var t = hit.collider.transform;
                if (t.IsChildOf(board.transform)) continue;
                try { if (board.Rider != null && t.IsChildOf(board.Rider.transform)) continue; } catch { }
                if (hit.distance < nd) { nd = hit.distance; groundY = hit.point.y; }
            }
            float rbY = rb.position.y;
            // With no ground found within 400 m, gap becomes 999.
            float gap = float.IsNegativeInfinity(groundY) ? 999f : rbY - groundY;

            // ---- 离地（无过渡）
            if (!ride.Flying)
            {
                // NormalDist is seeded from the first grounded reading and then smoothed 10% per
                // step toward new readings.
                if (board.isGrounded && gap < 2f)             // 仍贴地时学习正常离地距离
                    ride.NormalDist = ride.NormalDist <= 0f ? gap : Mathf.Lerp(ride.NormalDist, gap, 0.1f);
                if (Time.time - ride.Mounted < 0.5f) return;   // 骑上瞬间还没学好，别把位姿当高度
                ride.Flying = true;
                // Flight starts at the current clearance above normal rest. Example: gap 1.5 with
                // NormalDist 0.3 gives Lift 1.2; the result is clamped to 0..MaxHeight, and
                // NormalDist is floored at 0.2.
                ride.Lift = Mathf.Clamp(gap - Mathf.Max(ride.NormalDist, 0.2f), 0f, spec.MaxHeight());
                ride.Altitude = rbY; ride.Vy = 0f;
            }

            // ---- 垂直：按住上 / 下键升降，松开时垂直速度回零。
            int vin = (Input.KeyHeld(ModConfig.HoverUpKey) ? 1 : 0) - (Input.KeyHeld(ModConfig.HoverDownKey) ? 1 : 0);
            // Advanced climbs at 2.2 times the configured rate and Proto at 1.4 times.
            float climbRate = ride.Spec == Advanced ? ModConfig.HoverClimbRate * 2.2f : ModConfig.HoverClimbRate * 1.4f;
            float ramp = ride.Spec == Advanced ? 16f : 11f;          // 速度逼近速率（提升快且跟手）
            float targetVy = vin * climbRate;
            // Accelerating in the direction already moving uses ramp; releasing the key or
            // reversing uses 1.8 times ramp. Example: Advanced brakes at 28.8 m/s².
            float accel = vin != 0 && Mathf.Sign(targetVy) == Mathf.Sign(ride.Vy) ? ramp : ramp * 1.8f;
            ride.Vy = Mathf.MoveTowards(ride.Vy, targetVy, accel * dt);

            // Falls back to 0.25 m when no rest distance was learned.
            float bodyRest = ride.NormalDist > 0f ? ride.NormalDist : 0.25f;   // 滑板自身中心到地面的距离

            // 没有地面时把下限放到很低处，不再钳住
            float hoverFloor = float.IsNegativeInfinity(groundY) ? rbY - 1000f : groundY + bodyRest;

            float target;
            if (ride.Spec == Advanced)
            {
                // Advanced：直接推进绝对高度，只钳在下限之上
                ride.Altitude = Mathf.Max(ride.Altitude + ride.Vy * dt, hoverFloor);
                // Vy is zeroed at the floor so holding down does not keep building downward speed.
                if (ride.Altitude <= hoverFloor && ride.Vy < 0f) ride.Vy = 0f;   // 到下限就停，别钻
                target = ride.Altitude;
            }
            else
            {
                // Proto：增量 Lift，钳在 0..MaxHeight
                float prev = ride.Lift;
                ride.Lift = Mathf.Clamp(ride.Lift + ride.Vy * dt, 0f, spec.MaxHeight());
                // A clamp that stopped Lift while a key is held zeroes Vy, so leaving a limit
                // responds at once.
                if (ride.Lift == prev && vin != 0) ride.Vy = 0f;
                target = hoverFloor + ride.Lift;
            }
            // Descent may be faster than the configured fall speed when the rider is commanding a
            // quick drop, for example Vy −6 allows 6.5 m/s.
            float fall = Mathf.Max(ModConfig.HoverFallSpeed, -ride.Vy + 0.5f);

            // ---- 把 rb 拉向目标高度（不急不缓）
            float vy = Mathf.Clamp(ride.Vy + (target - rbY) * 4f, -fall, Mathf.Max(5f, climbRate + 1f));
            // Blends 60% of the way to the wanted vertical speed each step instead of snapping to
            // it.
            var vel = rb.velocity; vel.y = Mathf.Lerp(vel.y, vy, 0.6f);

            // ---- 转弯 / 滑板速度 / 抓地
            int turn = (Input.KeyHeld("D") ? 1 : 0) - (Input.KeyHeld("A") ? 1 : 0);
            float curTurn = spec.TurnRate * (1f + 0.2f * ride.Boost);     // 加速时转向也更灵
            // Yaw speed reaches the full turn rate in 1/6 s and goes back to 0 when A and D are
            // released.
            ride.YawVel = Mathf.MoveTowards(ride.YawVel, turn * curTurn, curTurn * 6f * dt);
            float yaw = rb.rotation.eulerAngles.y + ride.YawVel * dt;
            // The target keeps only yaw, so pitch and roll are slerped toward level by 35% each
            // step; clearing angular velocity leaves rotation to this code.
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.Euler(0, yaw, 0), 0.35f));
            rb.angularVelocity = Vector3.zero;

            var fwd = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            var flat = new Vector3(vel.x, 0, vel.z);
            float sp = Vector3.Dot(flat, fwd);
            var lat = flat - fwd * sp;
            // Sideways velocity is damped by Grip × dt × 50 per step. Example: with a 0.02 s step,
            // Proto keeps 88% and Advanced 80%.
            flat = fwd * sp + lat * Mathf.Clamp01(1f - spec.Grip * dt * 50f);   // 抓地力大则侧滑少，像附着滑板

            int wIn = (Input.KeyHeld("W") ? 1 : 0) - (Input.KeyHeld("S") ? 1 : 0);
            // BaseTop is in km/h, so dividing by 3.6 gives m/s. Example: 20 km/h × scale 2 ≈ 11.1
            // m/s.
            float capMax = ride.BaseTop / 3.6f * spec.Speed() * Mathf.Lerp(1f, spec.Boost(), ride.Boost);
            float thrust = spec.Thrust * (1f + 1.2f * ride.Boost);
            int dirIn = wIn == 0 ? 1 : wIn;
            // Boosting with neither W nor S held still thrusts forward.
            if (ride.Boost > 0.05f && wIn == 0) wIn = dirIn;     // 借板加速时原地也带动飞行板
            // Reverse is capped at 60% of forward speed, and with no input the board coasts down
            // at 1.6 m/s².
            if (wIn > 0 && sp < capMax) sp = Mathf.Min(capMax, sp + thrust * dt);
            else if (wIn < 0 && sp > -capMax * 0.6f) sp = Mathf.Max(-capMax * 0.6f, sp - thrust * dt);
            else if (wIn == 0) sp = Mathf.MoveTowards(sp, 0f, 1.6f * dt);
            // Speed more than 5% over the cap, for example after boost ends, eases back at 6 m/s²
            // instead of being cut.
            if (Mathf.Abs(sp) > capMax * 1.05f) sp = Mathf.MoveTowards(sp, Mathf.Sign(sp) * capMax, 6f * dt);
            // Forward speed is recombined with the lateral part left over from the grip damping
            // above.
            flat = fwd * sp + (flat - fwd * Vector3.Dot(flat, fwd));

            rb.velocity = new Vector3(flat.x, vel.y, flat.z);
            // Stored for Place, so rings appear opposite the chosen drive direction.
            ride.DriveDir = dirIn;
        }

        // 飞行时让滑板认为自己一直着地。
        public static void AfterCheckGrounded(Skateboard board)
        {
            // Only boards already flying are affected, so the takeoff logic in OnFixedUpdate still
            // reads the board's own grounded state beforehand.
            if (board != null && Rides.TryGetValue(board.Pointer, out var ride) && ride.Flying && Alive(ride))
            {
                // timeGrounded keeps growing from at least zero and timeAirborne stays zero for as
                // long as the flight lasts.
                board.timeGrounded = Mathf.Max(board.timeGrounded, 0f) + Time.fixedDeltaTime;
                board.timeAirborne = 0f;
            }
        }

        // 悬浮滑板不跳。
        public static bool BlockJump(Skateboard board) => IsHover(board);
        public static void Clear()
        {
            foreach (var ride in Rides.Values) Retire(ride);   // 收起喷气 / 下冲，别残留孤儿环
            Rides.Clear();                                     // 状态表必须随场景清空，否则旧引用越堆越多
        }

        // ---------------------------------------------------------------- 状态

        private sealed class Ride
        {
            public HoverSpec Spec;
            public Skateboard Board;
            public Transform Holder;
            /// <summary>
            /// Stock handling values captured in Setup and restored by Retire.
            /// </summary>
            public float BaseTop, BasePush, BaseTurn, BaseGrip, BaseHover, BaseRay;

            public float Lift;             // Proto：离地增量高度
            public float Altitude;         // Advanced：绝对高度
            public float NormalDist;       // 贴地时滑板中心到地面的距离
            public bool Flying;            // 已离地在飞
            public float Vy;
            public float YawVel;
            /// <summary>
            /// Time.time when the ride was created; takeoff waits 0.5 s after it.
            /// </summary>
            public float Mounted;
            public float NextClimbRing;          // 上升环的冷却
            /// <summary>
            /// Next time Tick may run the model check.
            /// </summary>
            public float NextHide;
            /// <summary>
            /// +1 forward or −1 reverse, set every physics step from the W/S input.
            /// </summary>
            public int DriveDir = 1;
            public float Boost;            // (0..1) 按住加速键累积
            public float NextRing;         // 下一圈喷气环最早产生时间
            public Light Under;
            public readonly System.Collections.Generic.List<(LineRenderer R, float Age)> Rings = new System.Collections.Generic.List<(LineRenderer, float)>();
            public readonly System.Collections.Generic.List<(LineRenderer R, float Age)> ClimbRings = new System.Collections.Generic.List<(LineRenderer, float)>();
            public bool Checked;
        }
    }
}
