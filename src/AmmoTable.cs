/*
 * Loads the improvised-ammo table from JSON, or writes and uses the built-in defaults, then
 * resolves its names into game ids, enums and colors. Batch and Accepts use the resolved table to
 * decide, per magazine pool, whether an item loads and how many rounds or items it gives. The
 * Harmony patches look up WeaponPatches.Firing, which maps a weapon to an AmmoDef, to add kin crit
 * chance on hit, to weight each weapon's share of kill experience, and to rename another mod's hit
 * labels. The experience patches share per-NPC damage records that are scoped to one
 * DistributeExperience call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using UnityEngine;

// The whole balance lives in the ammo table file. Every ammo's magazine pools, damage,
// speed, XP value and effect is there; remove a line to disable one.
namespace ImprovisedAmmo
{
    /// <summary>
    /// PoolFactor is JsonIgnore, so it is neither saved nor loaded and exists only after Resolve
    /// has run on the table.
    /// </summary>
    public class AmmoTable
    {
        // older table versions are backed up and replaced with the defaults on load.
        public const int CurrentVersion = 6;

        /// <summary>
        /// The initializer matches CurrentVersion, so a freshly built table counts as current. A
        /// file that omits the TableVersion key also counts as current, because Newtonsoft keeps
        /// the initializer value when a key is missing.
        /// </summary>
        public int TableVersion = CurrentVersion;
        /// <summary>
        /// Keys are WorldResources enum names, and values are the factor applied to each row's
        /// Rounds in that magazine pool. Resolve logs and ignores names that don't parse.
        /// </summary>
        public Dictionary<string, float> Pools = new Dictionary<string, float>();
        /// <summary>
        /// Rows are kept in file order. In the defaults, the order also decides the Kin flag (see
        /// Defaults).
        /// </summary>
        public List<AmmoDef> Ammo = new List<AmmoDef>();

        /// <summary>
        /// Resolve fills this with negative factors raised to 0. A pool that is missing here is
        /// refused by Accepts.
        /// </summary>
        [JsonIgnore]
        public readonly Dictionary<WorldResources, float> PoolFactor = new Dictionary<WorldResources, float>();

        public static AmmoTable Defaults()
        {
            // Xp is computed here only. A row loaded from a file keeps whatever Xp the file holds.
            var t = BaseDefaults();
            // XP follows rounds times damage; kin crit applies to every entry from the
            // robot parts onward.
            bool flesh = false;
            foreach (var a in t.Ammo)
            {
                // Worked examples: Stick gives 6 × 0.8 / 20 = 0.24, which is clamped up to 0.25.
                // Rubber gives 14 × 0.8 / 20 = 0.56. Brain gives 3 × 6 / 20 = 0.9, which is
                // clamped down to 0.8. The value is then rounded to two decimals.
                a.Xp = Mathf.Round(Mathf.Clamp(a.Rounds * a.Damage / 20f, 0.25f, 0.8f) * 100f) / 100f;
                // The flag is never reset, so Item_RobotFlesh and every row after it get Kin =
                // true, while every row before it gets false. Reordering the list changes which
                // rows are kin.
                if (a.Item == "Item_RobotFlesh") flesh = true;
                a.Kin = flesh;
            }
            return t;
        }

        // one row per improvised ammo: item, magazine size in rounds, damage per round, and
        // optionally projectile speed, on-hit effect (+ chance), tint, gravity, knockback,
        // size, bounces, pierce, visual, auto flag. XP is derived in Defaults().
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Builds one row. Omitted arguments default to speed 1, knockback 1, size 1, no effect, no
        /// bounces or pierce, the regular visual, and auto true.
        /// </summary>
        internal static AmmoDef Row(string item, int rounds, float dmg, float speed = 1f,
                                   string onHit = null, float chance = 0f, string tint = null,
                                   float gravity = 0f, float kb = 1f, float size = 1f,
                                   int bounces = 0, int pierce = 0, string visual = null,
                                   bool auto = true) =>
            new AmmoDef
            {
                Item = item, Rounds = rounds, Damage = dmg, Speed = speed,
                OnHit = onHit, OnHitChance = chance, Tint = tint, Gravity = gravity,
                Knockback = kb, Size = size, Bounces = bounces, Pierce = pierce,
                Visual = visual, Auto = auto
            };

        // The default list; Defaults() fills in the XP and kin flags.
        private static AmmoTable BaseDefaults() => new AmmoTable
        {
            Pools =
            {
                ["Resource_Ammo_9mm"] = 1.0f,    ["Resource_Ammo_556"] = 0.30f,
                ["Resource_Ammo_762"] = 0.25f,   ["Resource_Ammo_12Ga"] = 0.17f,
                ["Resource_Ammo_50BMG"] = 0.06f
            },
            Ammo =
            {
                Row("Item_Stick",         6, 0.8f, 0.8f, null, 0f, "#8A6A44", 0.3f, 1, 1, 0, 1,
                    "Arrow"),
                Row("Item_Rock",          5, 1.0f, 0.7f, "ProjectileApplyStun", 10f, "#8C8C8C", 0.6f, 2.5f, 1.6f, 0, 0, "MudBall"),
                Row("Item_Bone",          5, 0.9f, 0.85f, null, 0f, "#E8E0C8", 0f, 1f, 1f, 0, 1),
                Row("Item_VelvetBell",   15, 0.35f, 0.75f, null, 0f, "#8E5A8C", 0f, 1.3f),
                Row("Item_Rodsopp",      12, 0.4f, 0.8f, "ProjectileApplyElectricity", 15f, "#C0473A"),
                Row("Item_Cactus",       10, 0.5f, 0.9f, null, 0f, "#5E8C4A", 0f, 1, 1, 0, 1),
                Row("Item_SwingDing",    18, 0.3f, 0.9f, null, 0f, "#D9C27A", 0f, 1f, 0.7f),
                Row("Item_Potato",        5, 1.5f, 0.6f, "ProjectileApplyStun", 15f, "#B08850", 0.8f, 3f, 1.8f, 0, 0, "MudBall"),
                Row("Item_Salt",         20, 0.4f, 1f, null, 0f, "#F2F2F2", 0f, 1f, 0.7f),
                Row("Item_Flour",        20, 0.4f, 0.9f, "ProjectileApplyBlind", 30f, "#F0EADC", 0f, 1f, 0.7f),
                Row("Item_Peanut",       20, 0.4f, 1f, null, 0f, "#C49A5A", 0f, 1f, 0.7f),
                Row("Item_PineNut",      16, 0.5f, 1f, null, 0f, "#8B5A2B", 0f, 1f, 0.6f),
                Row("Item_Hazelnut",     10, 0.8f, 1f, null, 0f, "#7B4B25"),
                Row("Item_Walnut",        8, 1.0f, 0.9f, null, 0f, "#6B4A2E", 0f, 1.5f),
                Row("Item_Berries",      16, 0.5f, 0.9f, "ProjectileApplyWet", 40f, "#6A2C5A"),
                Row("Item_Snail",        10, 0.8f, 0.8f, "ProjectileApplyWet", 50f, "#7E8C5A"),
                Row("Item_Worm",         10, 0.6f, 0.8f, null, 0f, "#C27C7C"),
                Row("Item_KarlOskar",     6, 1.3f, 0.75f, null, 0f, "#8B5A3C", 0.3f, 2f, 1.4f),
                Row("Item_ChickenLeg",    8, 1.0f, 0.85f, "ProjectileApplyPoison", 40f, "#D9A066"),
                Row("Item_ChickenNashvilleHot", 7, 1.2f, 0.85f, "ProjectileApplyFire", 50f, "#C0392B"),
                Row("Item_Paper",        15, 0.7f, 0.9f, null, 0f, "#EDE6D3"),
                Row("Item_Sawdust",      25, 0.45f, 0.9f, "ProjectileApplyBlind", 25f, "#C8A36A", 0f, 1f, 0.6f),
                Row("Item_Rubber",       14, 0.8f, 0.8f, null, 0f, "#3A3A3A", 0f, 1.5f, 1f, 3),
                Row("Item_MetalScrap",    8, 1.4f, 0.9f, null, 0f, "#B8B8C0", 0f, 1f, 1f, 1),
                Row("Item_BananaPeel",    9, 1.2f, 0.8f, "ProjectileApplyOil", 60f, "#E3C54A"),
                Row("Item_BlackPepper",  20, 0.55f, 1f, "ProjectileApplyFire", 30f, "#2B2B2B", 0f, 1f, 0.6f),
                Row("Item_Rice",         30, 0.35f, 1f, "ProjectileApplyRoot", 15f, "#F5F1E6", 0f, 1f, 0.5f),
                Row("Item_Seaweed",      14, 0.8f, 0.9f, "ProjectileApplyWet", 60f, "#3E6B4A"),
                Row("Item_FalseSulfcap", 11, 1.0f, 0.8f, "ProjectileApplyPoison", 60f, "#E0B040"),
                Row("Item_FatbergChunk",  5, 2.0f, 0.8f, "ProjectileApplyPoison", 50f, "#C9B26A", 0.4f, 2f, 1.4f),
                Row("Item_Egg",           4, 2.5f, 0.7f, "ProjectileApplyBlind", 50f, "#F4EBD0", 0.5f, 1f, 1f, 0, 0, "Snowball"),
                Row("Item_KidneyStone",   4, 2.75f, 0.9f, "ProjectileApplyStun", 25f, "#D4B483"),
                Row("Item_Herb",         20, 0.55f, 1f, null, 0f, "#6B8E3A", 0f, 1f, 0.6f),
                Row("Item_FrogLeg",      12, 0.9f, 0.9f, "ProjectileApplyWet", 40f, "#7FA35B"),
                Row("Item_Butter",       10, 1.1f, 0.85f, "ProjectileApplyOil", 70f, "#F3E08A"),
                Row("Item_Bark",         14, 0.8f, 0.9f, "ProjectileApplyBlind", 25f, "#6E4E33"),
                Row("Item_Toiletpaper",  22, 0.5f, 0.9f, null, 0f, "#F2F0EA", 0f, 1f, 0.8f),
                Row("Item_CottonSwab",   25, 0.45f, 1f, null, 0f, "#F5F5F5", 0f, 1f, 0.5f, 0, 1),
                Row("Item_Svinto",       14, 0.8f, 0.9f, "ProjectileApplyOil", 50f, "#B9C4D0"),
                Row("Item_MicrofiberDishCloth", 14, 0.8f, 0.9f, "ProjectileApplyWet", 50f, "#5B8FB9"),
                Row("Item_GreenGlob",     8, 1.4f, 0.8f, "ProjectileApplyPoison", 50f, "#7FBF3F", 0f, 1f, 1f, 0, 0, "Sludge"),
                Row("Item_Beans",         6, 2.5f, 0.9f, null, 0f, "#7A3B2E", 0f, 3f),
                Row("Item_UsedRubber",   10, 1.5f, 0.8f, "ProjectileApplyPoison", 50f, "#6B5B4B", 0f, 1f, 1f, 2),
                Row("Item_MycotaSquamata", 5, 3.0f, 0.8f, "ProjectileApplyRoot", 30f, "#7A8F4A"),
                Row("Item_RobotFlesh",     10, 1.1f, 0.9f, null, 0f, "#8E9AA0"),
                Row("Item_RobotPlate",      5, 2.4f, 1f, null, 0f, "#9AA3A8", 0f, 1.5f, 1f, 0, 2),
                Row("Item_RobotJoint",      6, 2.0f, 0.9f, null, 0f, "#7D8A90", 0f, 3f),
                Row("Item_RobotHydraul",    8, 1.5f, 0.9f, "ProjectileApplyOil", 60f, "#5A6A70"),
                Row("Item_RobotControlUnit", 4, 3.5f, 1f, "ProjectileApplyElectricity", 50f, "#4FC3F7", 0f, 1f, 1f, 0, 0, null, false),
                Row("Item_GoblinSkin",     12, 0.9f, 0.9f, "ProjectileApplyWet", 50f, "#6E8B4E", 0f, 1f, 1.2f),
                Row("Item_GoblinEye",       6, 1.8f, 1f, "ProjectileApplyBlind", 50f, "#B7E05A"),
                Row("Item_DogSkin",        12, 0.9f, 0.9f, null, 0f, "#A07850", 0f, 1f, 1.2f),
                Row("Item_Intestines",      9, 1.3f, 0.85f, "ProjectileApplyPoison", 50f, "#B5657A", 0f, 1f, 1f, 0, 0, "Sludge"),
                Row("Item_Spleen",          9, 1.3f, 0.85f, "ProjectileApplyRoot", 20f, "#7A2E3A"),
                Row("Item_DogFlesh",        7, 1.6f, 0.85f, null, 0f, "#B0605A", 0f, 2f),
                Row("Item_GoblinFlesh",     8, 1.5f, 0.8f, "ProjectileApplyBlind", 30f, "#7C9A50", 0f, 1f, 1f, 0, 0, "Sludge"),
                Row("Item_HumanSkin",      10, 1.3f, 0.9f, null, 0f, "#E0B49A", 0f, 1.5f, 1.3f),
                Row("Item_HumanFlesh",      6, 2.2f, 0.8f, null, 0f, "#C46A6A", 0.3f, 2.5f, 1.4f),
                Row("Item_Lung",            8, 1.6f, 0.9f, null, 0f, "#E39A9A", 0f, 4f, 1.3f),
                Row("Item_Thyroid",         5, 2.6f, 0.9f, "ProjectileApplyStun", 25f, "#C9707A"),
                Row("Item_Liver",           6, 2.4f, 0.8f, "ProjectileApplyRoot", 30f, "#7A2A2A", 0.3f, 1f, 1.3f),
                Row("Item_Tongue",          5, 3.2f, 0.9f, "ProjectileApplyWet", 70f, "#D9707F", 0f, 1f, 1f, 0, 0, null, false),
                Row("Item_Kidney",          5, 3.2f, 0.9f, "ProjectileApplyPoison", 50f, "#8E3B46", 0f, 1f, 1f, 0, 0, null, false),
                Row("Item_Bladder",         5, 3.2f, 0.7f, "ProjectileApplyWet", 90f, "#E8D27A", 0.4f, 2f, 1f, 0, 0, "Snowball", false),
                Row("Item_Pancreas",        5, 3.4f, 0.9f, "ProjectileApplyFire", 40f, "#E0A070", 0f, 1f, 1f, 0, 0, null, false),
                Row("Item_HumanEye",        4, 4.0f, 1f, "ProjectileApplyFear", 50f, "#F0F0F0", 0f, 1f, 1f, 0, 0, null, false),
                Row("Item_Brain",           3, 6.0f, 0.9f, "ProjectileApplyStun", 50f, "#D9A0A8", 0f, 1f, 1f, 0, 0, null, false),
                Row("Item_Heart",           3, 6.0f, 0.9f, "ProjectileApplyCharm", 35f, "#B0303A", 0f, 1f, 1f, 0, 0, null, false)
            }
        };

        /// <summary>
        /// Loads the file in this order: read, discard older versions, fall back to defaults, write
        /// the file if needed, then resolve. The result is always resolved, whichever branch
        /// produced it.
        /// </summary>
        public static AmmoTable LoadOrCreate(string path)
        {
            AmmoTable table = null;
            if (File.Exists(path))
                try
                {
                    // A file whose content deserializes to null is treated like a missing file,
                    // and defaults are written over it below.
                    table = JsonConvert.DeserializeObject<AmmoTable>(File.ReadAllText(path), Json);
                    // The version check runs before Resolve, so an outdated table is never
                    // resolved or used.
                    if (table != null && table.TableVersion < CurrentVersion)
                    {
                        // keep the old file for reference; the balance values are new
                        File.Copy(path, path + ".v" + table.TableVersion + ".bak", true);
                        Plugin.Log.LogWarning(
                            $"Ammo table format changed, old file kept as " +
                            $"{Path.GetFileName(path)}.v{table.TableVersion}.bak");
                        // Clearing the table sends control into the block below, which overwrites
                        // the old file with the current defaults.
                        table = null;
                    }
                }
                catch (Exception e)
                {
                    // This catch covers parse errors as well as a failed backup copy. Defaults are
                    // returned without being written, so the unreadable file stays on disk
                    // unchanged.
                    Plugin.Log.LogError("Could not read " + path + ", using defaults: " + e.Message);
                    return Resolve(Defaults());
                }
            if (table == null)
            {
                table = Defaults(); // first run (or old version): write the current file
                // The file is written before Resolve, so it keeps every default row, including
                // rows that Resolve would drop for an unknown item.
                File.WriteAllText(path, JsonConvert.SerializeObject(table, Json));
            }
            return Resolve(table);
        }

        // resolve ids/enums/colors; table entries with unknown items are dropped
        private static AmmoTable Resolve(AmmoTable t)
        {
            foreach (var kv in t.Pools)
            {
                // Enum.TryParse is case-sensitive here, so a pool key must match the
                // WorldResources name exactly. If a later key maps to the same pool, it overwrites
                // the earlier one.
                if (Enum.TryParse<WorldResources>(kv.Key, out var pool))
                    t.PoolFactor[pool] = Mathf.Max(0f, kv.Value);
                else Plugin.Log.LogWarning("Unknown ammo pool " + kv.Key);
            }
            var keep = new List<AmmoDef>();
            // Rows are resolved into a new list instead of being removed in place, because the
            // foreach over t.Ammo forbids changing that list while iterating.
            foreach (var a in t.Ammo)
            {
                // The item name must equal a public static field of ItemIds. A null name becomes
                // an empty string, which matches no field, so that row is dropped.
                var field = typeof(ItemIds).GetField(a.Item ?? "",
                    BindingFlags.Public | BindingFlags.Static);
                if (field == null) { Plugin.Log.LogWarning("Unknown item " + a.Item); continue; }
                a.Id = (ItemId)field.GetValue(null);
                // When parsing fails, the out parameter leaves OnHitAttr at the enum's default
                // value. The row is still kept, and only a warning is logged.
                if (!string.IsNullOrEmpty(a.OnHit) &&
                    !Enum.TryParse(a.OnHit, out a.OnHitAttr))
                    Plugin.Log.LogWarning(a.Item + ": unknown OnHit " + a.OnHit);
                a.VisualAttr = VisualFor(a.Visual);
                // A tint that is missing or unparsable leaves TintColor at its existing value.
                if (!string.IsNullOrEmpty(a.Tint) &&
                    ColorUtility.TryParseHtmlString(a.Tint, out var c)) a.TintColor = c;
                // PoolSet stays null when a row lists no pools, which means the row is allowed in
                // every table pool. Names that don't parse are skipped without a warning. If none
                // of them parse, the set is empty and Accepts refuses the row in every pool.
                if (a.Pools != null && a.Pools.Count > 0)
                {
                    a.PoolSet = new HashSet<WorldResources>();
                    foreach (var p in a.Pools)
                        if (Enum.TryParse<WorldResources>(p, out var pool)) a.PoolSet.Add(pool);
                }
                // Zero or negative Rounds is raised to 1 after loading, so Batch always starts
                // from at least one round.
                a.Rounds = Mathf.Max(1, a.Rounds);
                keep.Add(a);
            }
            // Callers only ever see the rows that resolved to a known item.
            t.Ammo = keep;
            return t;
        }

        // maps the `visual` name of a row to the projectile visual attribute;
        // unknown or empty names use the regular ball.
        private static ItemAttributes VisualFor(string v) => (v ?? "").ToLowerInvariant() switch
        {
            "arrow" => (ItemAttributes)99,
            "mudball" => (ItemAttributes)121,
            "snowball" => (ItemAttributes)120,
            "sludge" => (ItemAttributes)100,
            _ => (ItemAttributes)0,                         // the regular ball
        };

        // whether this magazine pool takes the item at all
        public bool Accepts(WorldResources pool, AmmoDef a) =>
            PoolFactor.ContainsKey(pool) && (a.PoolSet == null || a.PoolSet.Contains(pool));

        // A whole number of rounds per item, scaled by the pool's factor. Items worth less
        // than three quarters of a round load one round for that many items instead.
        public (int rounds, int items) Batch(WorldResources pool, AmmoDef a)
        {
            // Pools missing from PoolFactor fall back to a factor of 1, although Accepts refuses
            // such pools anyway. Example: Stick in the 5.56 pool gives 6 × 0.30 = 1.8.
            float round = a.Rounds * (PoolFactor.TryGetValue(pool, out float f) ? f : 1f);
            // At or above 0.75, the result is one item for a rounded number of rounds: 1.8 gives
            // (2, 1), and 0.8 gives (1, 1). Below 0.75, one round costs about 1/round items. Brain
            // in the 50BMG pool gives 3 × 0.06 = 0.18, and 1/0.18 ≈ 5.56 gives (1, 6). The 0.01
            // floor caps a zero-factor pool at 100 items per round. Mathf.RoundToInt rounds exact
            // halves to the even number.
            return round >= 0.75f
                ? (Mathf.Max(1, Mathf.RoundToInt(round)), 1)
                : (1, Mathf.Max(1, Mathf.RoundToInt(1f / Mathf.Max(round, 0.01f))));
        }

        /// <summary>
        /// Both helpers recompute Batch on each call. They return the two halves of the same pair.
        /// </summary>
        public int RoundsPerItem(WorldResources pool, AmmoDef a) => Batch(pool, a).rounds;
        public int ItemsPerRound(WorldResources pool, AmmoDef a) => Batch(pool, a).items;
    }

    // Optional soft dependency on Battle Improvements (damage type names on hit numbers).
    // Applied only when that plugin is loaded and the option is on; the patched method
    // is looked up by name.
    internal static class BattleImproveCompat
    {
        /// <summary>
        /// This is the key checked in BepInEx's Chainloader.PluginInfos to detect whether the other
        /// mod is loaded.
        /// </summary>
        internal const string Guid = "BattleImprove";
        /// <summary>
        /// The string uses the "Type:Method" form that AccessTools.Method accepts, so the target is
        /// found without a compile-time reference to the other mod.
        /// </summary>
        private const string Target =
            "BattleImprove.Patcher.TakeHitPatcher.ClientHitFeedback:DescribeDamage";

        public static void Apply(HarmonyLib.Harmony harmony)
        {
            // Both conditions are needed. The option is read only when Apply runs, and if either
            // check fails, no patch is made.
            if (!Plugin.BattleImproveLabels.Value ||
                !BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid)) return;
            try
            {
                // AccessTools.Method returns null when the type or method name no longer exists.
                // That case is handled apart from exceptions, so it gets its own warning.
                var original = HarmonyLib.AccessTools.Method(Target);
                if (original == null)
                {
                    Plugin.Log.LogWarning(
                        "Battle Improvements found, but not its damage label method (it changed?). Its numbers will keep the caliber name.");
                    return;
                }
                // The postfix runs after the other mod's own label is computed and may replace it
                // through __result.
                harmony.Patch(original,
                    postfix: new HarmonyLib.HarmonyMethod(typeof(BattleImproveCompat), nameof(Postfix)));
                Plugin.Log.LogInfo(
                    "Battle Improvements found: its damage numbers name the improvised item fired.");
            }
            catch (Exception e)
            {
                // Any failure while finding or patching the method is logged here and does not
                // stop the plugin from loading.
                Plugin.Log.LogWarning("Battle Improvements compatibility skipped: " + e.Message);
            }
        }

        // labels a ranged hit from improvised ammo as "<damage type> <item>"
        private static void Postfix(DamageTypes damageType,
                                    PerfectRandom.Sulfur.Core.Weapons.Weapon weapon,
                                    bool melee, ref string __result)
        {
            try
            {
                // Melee hits, null weapons and weapons not found in Firing keep the other mod's
                // label untouched.
                if (melee || weapon == null ||
                    !WeaponPatches.Firing.TryGetValue(weapon, out var a)) return;
                // If the item id has no asset, the original label is kept.
                var def = AssetAccess.GetAsset(a.Id);
                if (def == null) return;
                string item = def.LocalizedDisplayName;
                // Slug and None damage show the item's localized name alone, with no type prefix.
                if (damageType == DamageTypes.Slug || damageType == DamageTypes.None)
                {
                    __result = item; // slug is the item itself, generic falls back to it
                    return;
                }
                var dt = AssetAccess.GetAsset(damageType);
                // The damage type asset's shortLabel is preferred. If that asset or its label is
                // missing, the enum name is used. The result is that label, a space, and the item
                // name.
                string label = dt != null && !string.IsNullOrEmpty(dt.shortLabel)
                    ? dt.shortLabel : damageType.ToString();
                __result = label + " " + item;
            }
            catch { /* label polish is never game breaking */ }
        }
    }

    /// <summary>
    /// The class-level HarmonyPatch attribute lets attribute-based patching discover the annotated
    /// prefix and postfix methods below.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class CombatPatches
    {
        // kin crit: the item ids of the organs a unit carries, cached per unit type
        private static readonly System.Collections.Generic.Dictionary<PerfectRandom.Sulfur.Core.Units.UnitSO,
            System.Collections.Generic.HashSet<PerfectRandom.Sulfur.Core.ItemId>> kinCache =
            new System.Collections.Generic.Dictionary<PerfectRandom.Sulfur.Core.Units.UnitSO,
                System.Collections.Generic.HashSet<PerfectRandom.Sulfur.Core.ItemId>>();

        /// <summary>
        /// Collects the item ids of every organ on a unit's hitmeshes. The result is cached per
        /// UnitSO, so the first NPC of a type decides the set for all NPCs of that type.
        /// </summary>
        private static System.Collections.Generic.HashSet<PerfectRandom.Sulfur.Core.ItemId> KindOf(
            PerfectRandom.Sulfur.Core.Units.Npc npc)
        {
            var so = npc.unitSO;
            // NPCs without a unitSO skip the cache and are rescanned on every call.
            if (so != null && kinCache.TryGetValue(so, out var cached)) return cached;
            var set = new System.Collections.Generic.HashSet<PerfectRandom.Sulfur.Core.ItemId>();
            // Passing true also includes inactive hitmeshes, so organs on parts that are currently
            // disabled still count.
            foreach (var m in npc.GetComponentsInChildren<PerfectRandom.Sulfur.Core.Hitmesh>(true))
            {
                if (m.hitShapes != null)
                    foreach (var sh in m.hitShapes)
                        if (sh.organItems != null)
                            foreach (var item in sh.organItems)
                                if (item != null) set.Add(item.id);
                // Ids listed in organItemsOnDisable are added as well, alongside the hit shapes'
                // organ items.
                if (m.organItemsOnDisable != null)
                    foreach (var id in m.organItemsOnDisable) set.Add(id);
            }
            // An empty set is cached too, so a type without organs is scanned only once.
            if (so != null) kinCache[so] = set;
            return set;
        }

        /// <summary>
        /// This runs before Unit.ReceiveDamage. Because sourceData is passed by ref, a raised
        /// critChance reaches the original call.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(PerfectRandom.Sulfur.Core.Units.Unit), "ReceiveDamage",
            new System.Type[] { typeof(float), typeof(PerfectRandom.Sulfur.Core.Units.DamageSourceData), typeof(PerfectRandom.Sulfur.Core.Hitmesh.Data), typeof(UnityEngine.Vector3?) })]
        private static void ReceiveDamage(PerfectRandom.Sulfur.Core.Units.Unit __instance,
                                          ref PerfectRandom.Sulfur.Core.Units.DamageSourceData sourceData)
        {
            // Kin crit applies only when the setting is positive, the hit comes from the player,
            // and the attack is not melee.
            if (Plugin.KinCrit.Value <= 0f || !sourceData.isPlayer || sourceData.melee) return;
            // Only NPCs that are still alive are considered, because kin matching is done against
            // NPC organ lists.
            if (!(__instance is PerfectRandom.Sulfur.Core.Units.Npc npc) || !npc.IsAlive) return;
            var weapon = sourceData.sourceWeapon;
            // The weapon must be mapped in Firing to an ammo row whose Kin flag is set.
            if (weapon == null || !WeaponPatches.Firing.TryGetValue(weapon, out var a) || !a.Kin) return;
            // Crit chance is added only when the fired item is one of the target's own organs. For
            // example, 0.9 + 0.25 is capped at 1.
            if (KindOf(npc).Contains(a.Id))
                sourceData.critChance = Mathf.Min(1f, sourceData.critChance + Plugin.KinCrit.Value);
        }

        // A kill's experience is shared per weapon: each weapon's share is scaled by its
        // damage weighted with the XP value of the improvised ammo it fired (times the
        // XP scale setting); weapons not firing improvised ammo weigh 1.

        private class Share
        {
            public float Total;      // damage this weapon dealt this kill
            public float Weighted;   // the same, scaled by the ammo's XP value
        }

        /// <summary>
        /// Damage is recorded per NPC, then per weapon. DistributeEnd removes an NPC's entry when
        /// that NPC distributes its experience.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<
            PerfectRandom.Sulfur.Core.Units.Npc,
            System.Collections.Generic.Dictionary<PerfectRandom.Sulfur.Core.Weapons.Weapon, Share>> damage =
            new System.Collections.Generic.Dictionary<PerfectRandom.Sulfur.Core.Units.Npc,
                System.Collections.Generic.Dictionary<PerfectRandom.Sulfur.Core.Weapons.Weapon, Share>>();

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(PerfectRandom.Sulfur.Core.Units.Npc), "RegisterExpAttributionDamage")]
        private static void RegisterDamage(PerfectRandom.Sulfur.Core.Units.Npc __instance,
                                           PerfectRandom.Sulfur.Core.Weapons.Weapon weapon, float damage)
        {
            // Only positive damage from weapons that Improvised.IsPlayerWeapon accepts is
            // recorded.
            if (weapon == null || damage <= 0f || !Improvised.IsPlayerWeapon(weapon)) return;
            // The damage parameter shadows the static field, so the field is named through the
            // class.
            if (!CombatPatches.damage.TryGetValue(__instance, out var byWeapon))
                CombatPatches.damage[__instance] = byWeapon = new System.Collections.Generic.Dictionary<PerfectRandom.Sulfur.Core.Weapons.Weapon, Share>();
            if (!byWeapon.TryGetValue(weapon, out var rec))
                byWeapon[weapon] = rec = new Share();
            // the ammo's XP value weighs its damage; other weapons weigh 1
            float xp = WeaponPatches.Firing.TryGetValue(weapon, out var a)
                ? UnityEngine.Mathf.Max(0f, a.Xp * Plugin.XpScale.Value) : 1f;
            // Total holds raw damage, and Weighted holds the same damage times the ammo's weight.
            // A weapon switching ammo mid-fight mixes both weights in one record.
            rec.Total += damage;
            // Worked example: a weapon deals 40 damage with Stick (xp 0.25, scale 1) and then 60
            // with regular ammo (weight 1). Weighted is 10 + 60 = 70 and Total is 100, so that
            // weapon later gets 0.7 of its experience share.
            rec.Weighted += damage * xp;
        }

        /// <summary>
        /// Holds the NPC whose DistributeExperience call is running, or null outside such a call.
        /// AddExperience reads it so that experience from other sources is left unscaled.
        /// </summary>
        private static PerfectRandom.Sulfur.Core.Units.Npc distributing;

        // scope the split to one DistributeExperience call, prune stragglers after it
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(PerfectRandom.Sulfur.Core.Units.Npc), "DistributeExperience")]
        private static void DistributeStart(PerfectRandom.Sulfur.Core.Units.Npc __instance)
            => distributing = __instance;

        /// <summary>
        /// This runs after DistributeExperience. It closes the scope opened by DistributeStart and
        /// discards that NPC's records.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(PerfectRandom.Sulfur.Core.Units.Npc), "DistributeExperience")]
        private static void DistributeEnd(PerfectRandom.Sulfur.Core.Units.Npc __instance)
        {
            distributing = null;
            // Removing the entry here keeps the records of one kill from carrying over into a
            // later call.
            damage.Remove(__instance);
            // once the table grows, drop entries of destroyed NPCs that never distributed
            if (damage.Count <= 64) return;
            var dead = new System.Collections.Generic.List<PerfectRandom.Sulfur.Core.Units.Npc>();
            // Unity's overloaded equality makes destroyed NPCs compare equal to null, so this
            // finds the entries left behind by NPCs that never distributed experience.
            foreach (var k in damage.Keys) if (k == null) dead.Add(k);
            foreach (var k in dead) damage.Remove(k);
        }

        // Only inside a DistributeExperience call: the weapon's share is scaled by its
        // weighted damage. Weapons without recorded damage keep their full share.
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(PerfectRandom.Sulfur.Core.Weapons.Weapon), "AddExperience")]
        private static void AddExperience(PerfectRandom.Sulfur.Core.Weapons.Weapon __instance,
                                          ref float experienceIncrease)
        {
            // Outside a distribution, or for an NPC without any records, experience passes through
            // unchanged.
            if (distributing == null ||
                !damage.TryGetValue(distributing, out var byWeapon)) return;
            // The share is multiplied by Weighted / Total for that weapon. For example, 70 / 100
            // multiplies the share by 0.7. A weapon with no record, or with zero Total, keeps its
            // full share.
            if (byWeapon.TryGetValue(__instance, out var rec) && rec.Total > 0f)
                experienceIncrease *= rec.Weighted / rec.Total;
        }
    }
}
