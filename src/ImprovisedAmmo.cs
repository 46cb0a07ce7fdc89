/*
 * Harmony patches reroute the game's weapon reserve, firing, projectile launch, scroll input, ammo
 * counter and saving so that carried items can serve as ammunition, and a BepInEx plugin drives
 * the selection from a key. The plugin picks an ammo through Improvised.Cycle or the menu, then
 * schedules a magazine swap that calls ReclaimAmmoToStorage and then Reload. That reload passes
 * through the GetStoredAmmo and ModifyStoredAmmo patches, which draw rounds from the pouch and
 * push them onto a per-weapon loaded stack. On each shot, ShootPrefix records the stack's top ammo
 * in the shared Firing map, and GetDamage and ProjectilePatch read that entry. The save patches
 * then take loaded rounds out of saved, dropped and removed items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Input;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Weapons;

namespace ImprovisedAmmo
{
    internal static class PluginInfo
    {
        /// <summary>
        /// Also names the Harmony instance and the ammo table file built in TablePath.
        /// </summary>
        public const string Guid = "meltetec.sulfur.improvisedammo";
        public const string Name = "Improvised Ammo";
        public const string Version = "0.7.0";
    }

    /// <summary>
    /// Weapons shot with improvised ammo:
    ///   - GetStoredAmmo answers with the pool actually available, so everything that reloads
    ///     uses improvised ammo
    ///   - ModifyStoredAmmo routes rounds between the pouch and the magazine
    ///   - Shoot: the ammo is marked in flight and the rounds fired come off the loaded stack
    /// </summary>
    [HarmonyPatch]
    internal static class WeaponPatches
    {
        /// <summary>ammo currently being fired</summary>
        internal static readonly Dictionary<Weapon, AmmoDef> Firing = new Dictionary<Weapon, AmmoDef>();

        /// <summary>
        /// Postfix that changes the answer only when the weapon has a current improvised ammo;
        /// otherwise the game's own count stands.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Holdable), nameof(Holdable.GetStoredAmmo))]
        static void GetStoredAmmo(Holdable __instance, ref int __result)
        {
            if (!(__instance is Weapon weapon)) return;
            var ammo = Improvised.Current(weapon);
            if (ammo == null) return;
            __result = Improvised.Available(Improvised.PoolOf(weapon), ammo);

            // keep the reserve count in step with what the pool answers
            weapon.ammoInStorage = __result;
            // Both animator integers get the same pool value; the animator is skipped when the
            // weapon has none.
            if (weapon.Animator != null)
            {
                weapon.Animator.SetInteger("StoredAmmo", __result);
                weapon.Animator.SetInteger("AmmoPool", __result);
            }
        }

        /// <summary>
        /// Returning true lets the game's ModifyStoredAmmo run, and false skips it. A negative
        /// modification draws rounds out of storage, and a positive one puts them back.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Weapon), nameof(Weapon.ModifyStoredAmmo))]
        static bool ModifyStoredAmmo(Weapon __instance, ref int modification)
        {
            var weapon = __instance;
            var pool = Improvised.PoolOf(weapon);
            // With no improvised pool or a zero change, the game handles the call unchanged.
            if (pool == 0 || modification == 0) return true;

            if (modification < 0)
            {
                var ammo = Improvised.Current(weapon);
                // With no improvised ammo selected, the draw comes from the regular reserve.
                if (ammo == null) return true;
                // rounds drawn from storage come out of the pouch and are marked as loaded
                Improvised.PushLoaded(weapon, ammo, Improvised.Take(pool, ammo, -modification));
                // The game's method is skipped in this branch, so the ammo display is refreshed
                // here.
                weapon.UpdateAmmo();
                return false;
            }

            // rounds put back into storage return to the pouch first
            Improvised.Clamp(weapon);
            // Because modification is a ref parameter, the reduced value is what the game's method
            // receives when this returns true. Example: returning 6 rounds with 4 popped back to
            // the pouch leaves 2 for the real pool.
            modification -= Improvised.PopLoaded(weapon, modification, true);
            if (modification <= 0)
            {
                weapon.UpdateAmmo();
                return false;
            }
            // the rest goes to the real pool
            return true;
        }

        /// <summary>
        /// Harmony hands __state from this prefix to ShootPostfix. It holds the magazine count from
        /// before the shot, so the postfix can tell how many rounds the shot consumed.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Weapon), nameof(Weapon.Shoot))]
        static void ShootPrefix(Weapon __instance, out int __state)
        {
            __state = __instance.iAmmoCurrent;
            if (Improvised.PoolOf(__instance) == 0) return;
            Improvised.Clamp(__instance);
            var ammo = Improvised.Top(__instance);
            // Set before the game's Shoot runs, so the damage and projectile patches see this ammo
            // during the shot. When the stack has no top, the entry is removed so a regular round
            // gets no improvised stats.
            if (ammo != null) Firing[__instance] = ammo;
            else Firing.Remove(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Weapon), nameof(Weapon.Shoot))]
        static void ShootPostfix(Weapon __instance, int __state)
        {
            // Only shots that started with an improvised round on top touch the loaded stack.
            if (!Firing.ContainsKey(__instance)) return;
            // the rounds the shot used come off the loaded stack
            int used = Mathf.Max(0, __state - __instance.iAmmoCurrent);
            // With 12 rounds before the shot and 11 after, 1 round is popped. The Max keeps a
            // magazine that grew during the call from producing a negative count.
            Improvised.PopLoaded(__instance, used, false);
            // Firing stays set until the next shot or until the weapon is unselected
        }

        /// <summary>
        /// Multiplies whenever the weapon has a Firing entry, so an ammo Damage of 1.5 turns 40
        /// into 60. The entry persists between shots.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Weapon), nameof(Weapon.GetDamage))]
        static void GetDamage(Weapon __instance, ref float __result)
        {
            if (Firing.TryGetValue(__instance, out var ammo))
                __result *= ammo.Damage;
        }

        /// <summary>
        /// Dropping the entry keeps a holstered weapon from carrying its last improvised round into
        /// later damage or projectile calls.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Weapon), nameof(Weapon.OnUnselected))]
        static void OnUnselected(Weapon __instance) => Firing.Remove(__instance);
    }

    /// <summary>
    /// Improvised ammo shapes the flying round itself (speed, gravity, knockback, size,
    /// bounces, pierces, visuals, colour) and adds its own attribute effect on hit.
    /// </summary>
    [HarmonyPatch(typeof(ProjectileSystem), nameof(ProjectileSystem.StartProjectile))]
    static class ProjectilePatch
    {
        /// <summary>
        /// The parameters are ref, so every edit here reaches the projectile the game launches.
        /// Projectiles without a source weapon, or from a weapon with no Firing entry, are left
        /// alone.
        /// </summary>
        static void Prefix(ref ProjectileRay projState, ref ProjectileData projData,
                           ref ProjectileCustomVisuals customVisualsPrefab)
        {
            var weapon = projData.sourceWeapon;
            if (weapon == null || !WeaponPatches.Firing.TryGetValue(weapon, out var ammo)) return;

            projState.velocity *= ammo.Speed;
            // Gravity replaces the current value rather than scaling it: an ammo Gravity of 0.5
            // gives half the base ProjectileRay.GRAVITY. A value of 0 keeps whatever gravity the
            // round had.
            if (ammo.Gravity > 0f) projState.gravity = ProjectileRay.GRAVITY * ammo.Gravity;
            projState.knockbackPower *= ammo.Knockback;
            projState.radius *= ammo.Size;

            // only ever stronger than whatever the round already had
            if (ammo.Bounces > 0)
            {
                // Max keeps the larger bounce count, and bounciness is raised to at least 0.6.
                projState.bounceHits = Mathf.Max(projState.bounceHits, ammo.Bounces);
                projState.bounciness = Mathf.Max(projState.bounciness, 0.6f);
            }
            // Applies only when the ammo pierces more than the round has left. For example, Pierce
            // 2 with 0 left switches to FIXED_COUNT with 2, and the damage multiplier is floored
            // at 1.
            if (ammo.Pierce > 0 && projState.penetrationsLeft < ammo.Pierce)
            {
                projState.penetrationBehavior = PenetrationBehavior.FIXED_COUNT;
                projState.penetrationsLeft = ammo.Pierce;
                projState.penetrationDamageMultiplier =
                    Mathf.Max(projState.penetrationDamageMultiplier, 1f);
            }

            // The attribute's projectile effect is applied only when the round has no effect yet.
            // Its modifier is appended only while the list has spare capacity, so a full list gets
            // nothing added.
            if (ammo.OnHitAttr != 0)
            {
                var attribute = AssetAccess.GetAsset(ammo.OnHitAttr);
                if (attribute != null)
                {
                    if (attribute.projEffectDefinition != null &&
                        projState.effect == ProjectileEffect.NONE)
                        attribute.projEffectDefinition.ApplyToProjectile(ref projState, ref projData);

                    var mod = attribute.applyAttributeModifier;
                    if (mod != null && mod.attribute != 0 &&
                        projData.modifiersOnHit.Length < projData.modifiersOnHit.Capacity)
                        projData.modifiersOnHit.Add(new ModifierData
                        {
                            attribute = mod.attribute,
                            modType = mod.modType,
                            value = mod.value * ammo.OnHitStrength,
                            procChance = ammo.OnHitChance > 0f ? ammo.OnHitChance : mod.procChance
                        });
                }
            }

            if (ammo.VisualAttr != 0)
            {
                var visual = AssetAccess.GetAsset(ammo.VisualAttr);
                if (visual != null && visual.customVisualsPrefab != null)
                {
                    customVisualsPrefab = visual.customVisualsPrefab;
                    // The default bullet is drawn under the custom visuals only when the visual
                    // attribute is glitteringPouch.
                    projState.drawDefaultBullet = ammo.VisualAttr == ItemAttributes.glitteringPouch;
                }
            }
            if (ammo.TintColor is Color tint)
            {
                // Alpha is dropped. The core sits 35% of the way toward white, so a pure red tint
                // (1,0,0) gets a core of (1,0.35,0.35).
                projState.color = new Unity.Mathematics.float3(tint.r, tint.g, tint.b);
                projState.coreColor = Unity.Mathematics.math.lerp(projState.color,
                    new Unity.Mathematics.float3(1f, 1f, 1f), 0.35f);
                projState.hasCustomColors = true;
            }
        }
    }

    /// <summary>Mouse wheel over the ammo menu moves its selection instead of switching weapons.</summary>
    [HarmonyPatch(typeof(InputReader), nameof(InputReader.SelectByScroll))]
    static class ScrollPatch
    {
        /// <returns>false: swallow the scroll while the menu is open</returns>
        static bool Prefix(InputReader __instance, InputAction.CallbackContext context)
        {
            // Scales by the game's own scroll multiplier; a false return from this prefix skips
            // SelectByScroll.
            float y = context.ReadValue<Vector2>().y * __instance.mouseScrollMultiplier;
            return !Plugin.MenuScroll(y);
        }
    }

    /// <summary>
    /// The ammo counter shows the improvised pile: the pouch count, the item's icon and a
    /// signature tint on the number.
    /// </summary>
    [HarmonyPatch(typeof(AmmoCounter))]
    static class HudPatches
    {
        /// <summary>
        /// Null when there is no game manager or equipment manager, or when the held item is not a
        /// Weapon.
        /// </summary>
        static Weapon HeldWeapon =>
            (StaticInstance<GameManager>.Instance?.EquipmentManager?.CurrentHoldable) as Weapon;

        /// <summary>
        /// Holds the first text colour seen for each counter. It is stored once per counter, so the
        /// tint can be undone when no improvised ammo is shown.
        /// </summary>
        static readonly Dictionary<AmmoCounter, Color> textColor = new Dictionary<AmmoCounter, Color>();

        /// <summary>
        /// Prefix with a ref amount, so the game's counter receives the improvised count instead.
        /// When nothing is selected but the weapon has a pool, it falls back to Improvised.Top
        /// after Clamp, the same pair ShootPrefix uses.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(nameof(AmmoCounter.SetStorageAmount))]
        static void SetStorageAmount(AmmoCounter __instance, ref int amount)
        {
            var weapon = HeldWeapon;
            var ammo = weapon != null ? Improvised.Current(weapon) : null;
            if (ammo == null && weapon != null && Improvised.PoolOf(weapon) != 0)
            {
                Improvised.Clamp(weapon);
                ammo = Improvised.Top(weapon);
            }

            var text = __instance.storageText;
            if (text != null && !textColor.ContainsKey(__instance))
                textColor[__instance] = text.color;

            if (ammo != null)
            {
                amount = Improvised.Available(Improvised.PoolOf(weapon), ammo);
                // the game caches the resource to skip redundant refreshes; clear it so the
                // next refresh sees a change either way
                if (__instance.ammoTypeIcon != null)
                    __instance.ammoTypeIcon.sprite = AssetAccess.GetAsset(ammo.Id).artwork;
                __instance.lastAmmoResource = 0;
                __instance.lastStorageAmount = -1;
            }

            if (text != null)
            {
                // The number is shown 35% toward white. DefaultTint (0.62,0.85,0.45) becomes
                // (0.753,0.9025,0.6425). Without improvised ammo, the colour stored for this
                // counter is restored.
                var tint = ammo?.TintColor is Color c ? c : DefaultTint;
                text.color = ammo != null ? Color.Lerp(tint, Color.white, 0.35f) : textColor[__instance];
            }
        }

        /// <summary>
        /// Used for ammo whose TintColor is null.
        /// </summary>
        static readonly Color DefaultTint = new Color(0.62f, 0.85f, 0.45f, 1f);
    }

    /// <summary>
    /// The cycle key: a tap cycles the held weapon's ammo, holding it opens the ammo menu.
    /// The magazine is swapped once the choice has settled.
    /// </summary>
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    [BepInDependency("BattleImprove", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        internal static ConfigEntry<Key> CycleKey;
        internal static ConfigEntry<bool> AutoFallback, SwapMagOnCycle, BattleImproveLabels;
        internal static ConfigEntry<float> SwapDelay;
        internal static ConfigEntry<float> HoldTime;
        internal static ConfigEntry<float> XpScale;
        internal static ConfigEntry<float> KinCrit;

        /// <summary>
        /// A value of -1 means no key press is being timed. Only one magazine swap is pending at a
        /// time, and a newer schedule overwrites the older one.
        /// </summary>
        private float keyDownAt = -1f;
        private Weapon pendingSwap;
        private float pendingSwapAt;

        internal static string TablePath => Path.Combine(Paths.ConfigPath, PluginInfo.Guid + ".ammo.json");

        /// <summary>
        /// The table is loaded before PatchAll so that patched calls find Improvised.Table set.
        /// BattleImproveCompat patches with the same Harmony instance afterwards.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            CycleKey = Config.Bind("Controls", "CycleKey", Key.B,
                "Cycle the held weapon's ammo: regular, then every improvised ammo you carry, then back to regular.");
            AutoFallback = Config.Bind("Gameplay", "AutoFallback", true,
                "When the real ammo pool is empty, reload with improvised rounds automatically (first available in the ammo table).");
            SwapMagOnCycle = Config.Bind("Gameplay", "SwapMagazineOnCycle", true,
                "Cycling unloads the magazine (rounds go back where they came from) and reloads with the new ammo.");
            SwapDelay = Config.Bind("Gameplay", "SwapDelay", 0.8f,
                "Seconds to wait after the last cycle key press before swapping the magazine. Cycling through the list within that time only selects: no item is used until you settle on one.");
            HoldTime = Config.Bind("Controls", "HoldForMenu", 0.25f,
                "Hold the cycle key this long (seconds) to open the ammo menu: mouse wheel to pick, release to load. A shorter tap cycles to the next ammo. 0 = no menu, the key only cycles.");
            XpScale = Config.Bind("Gameplay", "ImprovisedXpScale", 1f,
                "Multiplier on the weapon XP earned with improvised rounds (each ammo has its own share in the ammo file, from 25% for abundant junk to 80% for rare loot). 0 = improvised kills give the weapon no XP.");
            KinCrit = Config.Bind("Gameplay", "SameKindCritChance", 0.5f,
                "Extra crit chance (0-1) when a body or machine part is fired at the kind of enemy it comes from (goblin skin at goblins, robot plate at robots...). Crits deal double damage, like the game's own.");
            BattleImproveLabels = Config.Bind("Compatibility", "BattleImprovementsLabels", true,
                "With Battle Improvements installed, its damage numbers show the improvised item fired (\"Velvet Bell 42\") instead of the weapon's caliber (\"Normal 9mm Bullet 42\").");

            Improvised.Table = AmmoTable.LoadOrCreate(TablePath);
            var harmony = new Harmony(PluginInfo.Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            BattleImproveCompat.Apply(harmony);
            Log.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded: " +
                        $"{Improvised.Table.Ammo.Count} improvised ammo types, table at {TablePath}");
        }

        /// <summary>
        /// Any pending swap is finished first each frame, even without a keyboard. With HoldTime
        /// 0.25, a release at 0.1 s counts as a tap, while a key still down at 0.25 s opens the
        /// menu. A HoldTime of 0 or less taps on the press itself.
        /// </summary>
        void Update()
        {
            FinishPendingSwap();
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            var key = keyboard[CycleKey.Value];

            var menu = AmmoMenu.Instance;
            if (menu != null && menu.IsOpen)
            {
                // the weapon can change under the open menu:
                // never load one weapon's ammo into another
                if (!ReferenceEquals(HeldWeapon(), menu.Weapon) || menu.Weapon == null || Time.timeScale == 0f)
                {
                    menu.Close();
                    keyDownAt = -1f;
                }
                else if (key.isPressed == false) Commit(menu);
                return;
            }

            if (key.wasPressedThisFrame)
            {
                keyDownAt = Time.unscaledTime;
                if (HoldTime.Value <= 0f) { Tap(); keyDownAt = -1f; }
            }
            else if (keyDownAt >= 0f)
            {
                if (key.isPressed == false)
                {
                    keyDownAt = -1f;
                    Tap();
                }
                else if (Time.unscaledTime - keyDownAt >= HoldTime.Value)
                {
                    keyDownAt = -1f;
                    OpenMenu();
                }
            }
        }

        static Weapon HeldWeapon()
        {
            var manager = StaticInstance<GameManager>.Instance;
            return manager != null && manager.EquipmentManager != null
                ? manager.EquipmentManager.CurrentHoldable as Weapon : null;
        }

        /// <summary>
        /// Fails without a held weapon or an improvised pool. It also fails, showing an alert, when
        /// there is nothing to choose and nothing already selected. The out values are set on every
        /// path.
        /// </summary>
        bool CanImprovise(out Weapon w, out WorldResources pool)
        {
            pool = 0;
            w = HeldWeapon();
            if (w == null) return false;
            pool = Improvised.PoolOf(w);
            if (pool == 0) return false;
            if (Improvised.Choices(w).Count == 0 && Improvised.Selected(w) == null)
            {
                StaticInstance<UIManager>.Instance?.ShowSmallAlert(L.Get("alert.none"), 2.5f);
                return false;
            }
            return true;
        }

        void Tap()
        {
            if (!CanImprovise(out var w, out var pool)) return;
            // A null result from Cycle means regular ammo. Each tap overwrites the swap deadline:
            // with a 0.8 s delay, taps at 0 s and 0.5 s swap at 1.3 s, so passing through the list
            // uses no items.
            var ammo = Improvised.Cycle(w);
            StaticInstance<UIManager>.Instance?.ShowSmallAlert(
                ammo == null ? L.Get("alert.regular") : Describe(pool, ammo), 2.5f);
            ScheduleSwap(w, SwapDelay.Value);
        }

        void OpenMenu()
        {
            if (!CanImprovise(out var w, out var pool)) return;
            var menu = AmmoMenu.Get();
            // Without a menu this falls back to a tap. Clearing pendingSwap stops an earlier tap's
            // swap from firing while the menu is open.
            if (menu == null) { Tap(); return; }
            pendingSwap = null;
            menu.Open(w, pool);
        }

        void Commit(AmmoMenu menu)
        {
            var w = menu.Weapon;
            var ammo = menu.Highlighted;
            menu.Close();
            var pool = Improvised.PoolOf(w);
            // If the pool has become empty, the menu closes without selecting anything.
            if (pool == 0) return;
            bool changed = !ReferenceEquals(Improvised.Selected(w), ammo);
            Improvised.Select(w, ammo);   // always: sets the menu's initial highlight
            if (!changed) return;
            Sound(UISounds.error - 26);
            StaticInstance<UIManager>.Instance?.ShowSmallAlert(
                ammo == null ? L.Get("alert.regular") : Describe(pool, ammo), 2.5f);
            // Zero delay lets the next Update's FinishPendingSwap perform the swap.
            ScheduleSwap(w, 0f);
        }

        void ScheduleSwap(Weapon w, float delay)
        {
            // With swapping off, the selection changes but the loaded magazine stays as it is.
            if (!SwapMagOnCycle.Value) return;
            pendingSwap = w;
            pendingSwapAt = Time.unscaledTime + delay;
        }

        /// <returns>true: swallow the scroll (menu open)</returns>
        internal static bool MenuScroll(float y)
        {
            var menu = AmmoMenu.Instance;
            if (menu == null || !menu.IsOpen) return false;
            // Scrolling up moves the highlight by -1, and scrolling down moves it by +1. A zero
            // scroll is still swallowed while the menu is open.
            if (y != 0f) menu.Move(y > 0f ? -1 : 1);
            return true;
        }

        internal static void Sound(UISounds clip)
        {
            // Any exception from the sound bank is discarded so that a missing clip cannot break
            // the caller.
            try { StaticInstance<SoundBankUI>.Instance.PlayClip(clip); } catch { }
        }

        void FinishPendingSwap()
        {
            if (pendingSwap == null || Time.unscaledTime < pendingSwapAt) return;
            var w = pendingSwap;
            // Cleared before the checks, so a swap for a weapon no longer held, or one that is
            // reloading, is dropped rather than retried.
            pendingSwap = null;
            var manager = StaticInstance<GameManager>.Instance;
            if (manager == null || manager.EquipmentManager == null ||
                manager.EquipmentManager.CurrentHoldable as Weapon != w || w == null)
                return;
            if (w.isReloading)
                return;   // never swap the magazine during a reload
            // Reclaims first, so the reload starts from an emptied magazine with the current
            // selection.
            w.ReclaimAmmoToStorage();
            w.Reload();
        }

        static string Describe(WorldResources pool, AmmoDef a)
        {
            string name = AssetAccess.GetAsset(a.Id).LocalizedDisplayName;
            return L.Get("alert.improvised") + " " + name + " · " + Traits(pool, a);
        }

        /// <summary>The ammo's character: effects, hostile fit, stats (batch included).</summary>
        internal static string Traits(WorldResources pool, AmmoDef a)
        {
            var list = new List<string>();
            if (a.OnHitAttr != 0) list.Add(L.Get("fx." + a.OnHitAttr));
            if (a.Knockback >= 2f) list.Add(L.Get("fx.knockback"));
            if (a.Bounces > 0) list.Add(L.Get("fx.bounce"));
            if (a.Pierce > 0) list.Add(L.Get("fx.pierce"));
            if (a.Gravity > 0f) list.Add(L.Get("fx.arc"));
            if (a.Kin && KinCrit.Value > 0f) list.Add(L.Get("fx.kin"));
            // When yield is above 1, the inventory format shows the yield; otherwise the rank is
            // shown. Damage appears as a percentage, so 1.25 becomes 125.
            var (rank, yield) = Improvised.Table.Batch(pool, a);
            var stats = yield > 1 ? L.Format("info.statsInv", yield, (int)Mathf.Round(a.Damage * 100))
                                  : L.Format("info.stats", rank, (int)Mathf.Round(a.Damage * 100));
            // An ammo Xp of 0.25 at scale 1 gives 25, which is shown. Values of 100 or more are
            // omitted.
            int xp = Mathf.RoundToInt(a.Xp * XpScale.Value * 100f);
            if (xp < 100) stats += " · " + L.Format("info.xp", xp);
            return list.Count == 0 ? stats : stats + " · " + string.Join(", ", list);
        }
    }

    /// <summary>
    /// Saves and restores the improvised pouch with the player records, and keeps loaded
    /// improvised rounds out of saved, removed and dropped weapons.
    /// </summary>
    [HarmonyPatch]
    static class SavePatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(GameManager), nameof(GameManager.SaveInventoryData))]
        static void SaveInventoryData()
        {
            // Skipped while there is no backpack grid. Otherwise the pouch is written into the
            // player records before the game saves them.
            if (StaticInstance<UIManager>.Instance?.PlayerBackpackGrid == null) return;
            Improvised.WriteTo(SulfurSaveState.active.PLAYER_RECORDS);
        }

        /// <summary>
        /// Rounds loaded from the pouch are not saved as the weapon's own ammo.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.GetSerialized))]
        static void GetSerialized(InventoryItem __instance, InventoryData __result)
        {
            // A weapon holding 10 rounds, 4 of them loaded from the pouch, is saved with 6; the
            // result is floored at 0.
            int n = Improvised.LoadedIn(__instance);
            if (n > 0 && __result != null)
                __result.currentAmmo = Mathf.Max(0, __result.currentAmmo - n);
        }

        /// <summary>
        /// Runs as a prefix, so the pouch is read before equipment loads and RestoreMagazine in
        /// AddUsableToHands can find it.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(GameManager), nameof(GameManager.LoadEquipmentData))]
        static void LoadEquipmentData() => Improvised.ReadFrom(SulfurSaveState.active.PLAYER_RECORDS);

        [HarmonyPostfix, HarmonyPatch(typeof(EquipmentManager), nameof(EquipmentManager.AddUsableToHands))]
        static void AddUsableToHands(EquipmentManager __instance, InventoryItem inventoryItem, InventorySlot slot)
        {
            if (inventoryItem == null) return;
            // Only items that the equipment manager has already instanced, and whose instance has
            // a Weapon, get their magazine restored.
            if (!__instance.instancedItems.TryGetValue(inventoryItem, out var instance) || instance == null) return;
            var weapon = instance.GetComponent<Weapon>();
            if (weapon != null) Improvised.RestoreMagazine(inventoryItem, slot, weapon);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(LootManager), nameof(LootManager.ClearAllResources))]
        static void ClearAllResources() => Improvised.ClearLoose();

        /// <summary>An item removed from the inventory takes its loaded improvised rounds with it.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.GetRemovedByExternalFactor))]
        static void GetRemovedByExternalFactor(InventoryItem __instance) => Improvised.DiscardLoaded(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(GameManager), nameof(GameManager.ClearPlayerInventoryAndResources))]
        static void ClearPlayerInventoryAndResources()
        {
            // With the debug keep-inventory setting on, the pouch is kept. Otherwise it is cleared
            // and written to the records at once.
            if (GlobalSettings.Debug.KeepInventoryOnDeath) return;
            Improvised.ClearAll();
            Improvised.WriteTo(SulfurSaveState.active.PLAYER_RECORDS);
        }

        /// <summary>
        /// A dropped weapon returns its loaded improvised rounds to the pouch and keeps only
        /// its regular ammo.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.DropFromPlayer))]
        static void DropFromPlayer(InventoryItem __instance)
        {
            var item = __instance;
            // These guards mirror the cases in which the drop does not happen: an item the player
            // does not own, a locked slot, or a service station that disables dropping.
            if (!item.OwnedByPlayer || (item.paperdollSlot != null && item.paperdollSlot.lockedSlot)) return;
            var station = item.inventoryUI != null ? item.inventoryUI.CurrentServiceStation : null;
            if (station != null && station.DisableItemDrop) return;   // the item stays in the inventory
            int loaded = Improvised.UnloadIntoPouch(item);
            if (loaded <= 0) return;
            var instance = StaticInstance<GameManager>.Instance.EquipmentManager
                ?.GetInstancedInventoryItem(item);
            var weapon = instance != null ? instance.GetComponent<Weapon>() : null;
            // Both the live weapon and the item lose the returned rounds. A weapon with 8 rounds,
            // 3 of them improvised, keeps 5.
            if (weapon != null) weapon.iAmmoCurrent = Mathf.Max(0, weapon.iAmmoCurrent - loaded);
            item.currentAmmo = Mathf.Max(0, item.currentAmmo - loaded);
        }

        /// <summary>A destroyed item returns its loaded improvised rounds to the pouch.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.OnDestroy))]
        static void OnDestroy(InventoryItem __instance) => Improvised.UnloadIntoPouch(__instance);
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The runtime reads this attribute to let the assembly reach non-public members of the named
    /// assembly. Declaring it here makes it available on .NET Standard 2.1.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The body stores nothing; the runtime takes the assembly name from the attribute's
        /// metadata.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
