/*
 * Runs each feature end to end. A Play is built from script lines such as "bag", "ammo", "press",
 * "release", "wait", "fire" and "status", and the test checks the captured console text, the held
 * gun's magazine, the bag, the 9mm reserve and the loose rounds kept by Improvised. Settings are
 * changed through Play.Set, so each is restored when disposed. Global flags and patches are put
 * back in finally blocks. Many numbers rest on the held gun starting with 12 regular rounds loaded
 * and a base damage of 40.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BattleImprove.Patcher.TakeHitPatcher;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using Xunit;

namespace ImprovisedAmmo.Tests
{
    /// <summary>One test a job, played through the stand-in game as a player would.</summary>
    public class JobTests
    {
        /// <summary>
        /// The pool the held gun draws from in these scripts, so reserve and loose-round checks
        /// read it.
        /// </summary>
        private const WorldResources Nine = WorldResources.Resource_Ammo_9mm;
        /// <summary>
        /// Rubber is the only ammo carried, so the tap selects it and swaps the magazine. At 14
        /// rounds per item, filling 12 opens one rubber: 12 loaded, 2 loose, 5 left in the bag, and
        /// the 12 regular rounds return to a reserve of 42.
        /// </summary>
        private static readonly string[] RubberLoaded = { "bag Item_Rubber 6", "ammo 30", "press", "release", "wait 1" };

        [Fact]
        public void LoadingWritesTheSettingsAndTheAmmoTableAndLogsTheTypes()
        {
            // The plug-in loads only once, in Play's static constructor, so this line is read from
            // that saved output.
            Assert.Contains($"[Info   :Improvised Ammo] Improvised Ammo 0.7.0 loaded: {AmmoTable.Defaults().Ammo.Count} " +
                            $"improvised ammo types, table at {Plugin.TablePath}", Play.LoadOutput);
            var table = JsonConvert.DeserializeObject<AmmoTable>(File.ReadAllText(Plugin.TablePath));
            Assert.Equal(AmmoTable.CurrentVersion, table.TableVersion);
            Assert.Contains(table.Ammo, a => a.Item == "Item_Rock" && a.Rounds == 5);
            var cfg = File.ReadAllText(Path.Combine(Play.Folder, "meltetec.sulfur.improvisedammo.cfg"));
            // BepInEx writes one "# Default value" line per bound entry, so this counts the
            // settings.
            Assert.Equal(8, Regex.Matches(cfg, "# Default value").Count);
            Assert.Contains("SameKindCritChance = 0.5", cfg);
        }

        /// <summary>
        /// Rock comes before Rubber in table order, so the first tap selects Rock and the swap
        /// sends the 12 loaded regular rounds back to the reserve.
        /// </summary>
        [Fact]
        public void ATapCyclesRegularThenEachCarriedAmmoAndSwapsTheMagazineInWholeBatches()
        {
            var p = new Play("bag Item_Rock 12", "bag Item_Rubber 6", "ammo 30");
            var o = p.Run("press", "release", "wait 1");
            Assert.Contains("[Alert] Improvised: Rock · 5 per item · 100% dmg · 25% XP · stun, knockback, arcs", o);
            Assert.Equal(12, p.Game.Held.iAmmoCurrent);
            Assert.Equal(9, p.InBag("Item_Rock"));          // three rocks make 15 rounds, 3 stay loose
            Assert.Equal(3, Improvised.Loose(Nine, Play.Row("Item_Rock")));
            Assert.Equal(42, p.Game.Player.Stats.GetWorldResource(Nine)); // the regular rounds went back

            // Two quick taps step Rock, Rubber, Regular. Only the choice standing after the wait
            // is swapped in, so the 12 rock rounds go back to loose (3 + 12 = 15) and the reserve
            // pays 12 again (42 − 12 = 30).
            o = p.Run("press", "release", "press", "release", "wait 1");
            Assert.Contains("Improvised: Rubber", o);
            Assert.Contains("[Alert] Regular ammo", o);
            Assert.Equal(6, p.InBag("Item_Rubber"));         // passing through uses nothing
            Assert.Equal(30, p.Game.Player.Stats.GetWorldResource(Nine));
            Assert.Equal(15, Improvised.Loose(Nine, Play.Row("Item_Rock")));

            Assert.Contains("[Alert] Nothing to improvise ammo with", new Play("press", "release").Output);
        }

        /// <summary>
        /// With SwapMagOnCycle off, the tap moves the selection and the counter (12 rocks × 5 = 60)
        /// but leaves magazine, bag and reserve alone.
        /// </summary>
        [Fact]
        public void WithoutSwapOnCycleATapOnlySelects()
        {
            using (Play.Set(Plugin.SwapMagOnCycle, false))
            {
                var p = new Play("bag Item_Rock 12", "ammo 30", "press", "release", "wait 1", "status");
                Assert.Same(Play.Row("Item_Rock"), Improvised.Selected(p.Game.Held));
                Assert.Contains("[Status] HUD ammo counter: 60, icon Item_Rock,", p.Output);
                Assert.Equal(12, p.InBag("Item_Rock"));
                Assert.Equal(30, p.Game.Player.Stats.GetWorldResource(Nine));
            }
        }

        /// <summary>
        /// A second gun goes into Weapon2 so that a weapon switch can happen later. The menu opens
        /// with the highlight on regular ammo and lists rubber as 6 × 14 = 84.
        /// </summary>
        [Fact]
        public void HoldingOpensTheMenuTheWheelMovesItsHighlightAndReleaseLoads()
        {
            var p = new Play("bag Item_Rock 12", "bag Item_Rubber 6", "ammo 30");
            var gun = p.Game.Held;
            var hands = p.Game.Manager.EquipmentManager;
            hands.AddUsableToHands(InventoryItem.Create(AssetAccess.GetAsset(ItemIds.Weapon_Pistol), 12), InventorySlot.Weapon2);
            var o = p.Run("press", "wait 0.3", "status");
            Assert.Contains("[Sound] UpgradeUnlock", o);
            Assert.Contains("[Menu] > Ammo_9mm 30", o);
            Assert.Contains("[Menu]   Item_Rubber 84", o);

            // Two scrolls down move the highlight past Rock to Rubber. While the menu is open the
            // wheel must not change the held gun.
            o = p.Run("scroll -1", "scroll -1", "status");
            Assert.Same(gun, p.Game.Held);
            Assert.Contains("[Menu] card Rubber: 14 per item · 80% dmg · 56% XP · ricochets", o);
            Assert.Contains("[Menu] > Item_Rubber 84", o);

            o = p.Run("release", "wait 0.1", "status");
            Assert.Contains("[Alert] Improvised: Rubber", o);
            Assert.DoesNotContain("[Menu]", o);
            Assert.Equal(5, p.InBag("Item_Rubber"));

            // Switching weapons while the menu is open cancels it. The release loads nothing, and
            // the first gun keeps Rubber instead of the highlighted Rock.
            p.Run("press", "wait 0.3", "scroll 1");          // up: Rock
            hands.SelectNext(1);
            o = p.Run("release", "wait 1", "status");
            Assert.DoesNotContain("[Alert]", o);             // another gun in the hands: the menu closed
            Assert.DoesNotContain("[Menu]", o);
            Assert.Same(Play.Row("Item_Rubber"), Improvised.Selected(gun));
        }

        [Fact]
        public void ShotsToTheLastRoundDealTheRowsDamageTheCounterShowsThePouchAndHolsteringResets()
        {
            // The swap loads exactly six brain rounds, so all six shots carry brain damage and the
            // magazine ends at zero.
            var last = new Play("bag Item_Brain 2", "ammo 3", "press", "release", "wait 1");
            Assert.Equal(6, Regex.Matches(last.Run("fire 6"), @"\[Projectile\] damage 240,").Count); // 40 × 6, none regular
            Assert.Equal(0, last.Game.Held.iAmmoCurrent);

            var p = new Play(RubberLoaded);
            // The magazine drops from 12 to 11, but the counter shows the pouch, not the magazine,
            // so it stays at 72.
            var o = p.Run("fire 1", "status");
            Assert.Contains("[Projectile] damage 32,", o);  // 40 × 0.8
            Assert.Contains("[Status] HUD ammo counter: 72,", o); // 5 rubbers × 14 + 2 loose
            Assert.Equal(11, p.Game.Held.iAmmoCurrent);
            // Holstering puts the gun back to its own damage of 40.
            p.Run("holster");
            Assert.Equal(40f, p.Game.Held.GetDamage());
        }

        /// <summary>
        /// Each projectile line prints its whole shape, so one Contains pins every field. Regular
        /// keeps the default bullet. Rock adds gravity and a 10% stun, Stick pierces once, and
        /// Rubber bounces three times.
        /// </summary>
        [Fact]
        public void ProjectilesTakeTheRowsShape()
        {
            var p = new Play("ammo 30", "fire 1");
            Assert.Contains("speed 300, gravity 0, knockback 1, radius 0.05, bounces 0 (bounciness 0), pierce 0 NONE (x0.5), " +
                            "effect NONE, on hit: none, visuals none, default bullet True, colours default", p.Output);
            p = new Play("bag Item_Rock 3", "ammo 30", "press", "release", "wait 1");
            Assert.Contains("speed 210, gravity 5.886, knockback 2.5, radius 0.08, bounces 0 (bounciness 0), pierce 0 NONE " +
                            "(x0.5), effect Stun, on hit: StatusStun Additive 1 at 10%, visuals MudBall, default bullet False, " +
                            "colours custom (0.549, 0.549, 0.549) core (0.707, 0.707, 0.707)", p.Run("fire 1"));
            p = new Play("bag Item_Stick 3", "ammo 30", "press", "release", "wait 1");
            Assert.Contains("pierce 1 FIXED_COUNT (x1), effect NONE, on hit: none, visuals Arrow", p.Run("fire 1"));
            p = new Play(RubberLoaded);
            Assert.Contains("bounces 3 (bounciness 0.6)", p.Run("fire 1"));
        }

        /// <summary>
        /// After Rock is selected, 15 rounds less 12 loaded leave 3 loose and no whole rocks, so
        /// the counter reads 3. The next tap must restore both the 9mm icon and its colour.
        /// </summary>
        [Fact]
        public void TheCounterShowsTheItemsIconAndTintAndRestoresItsOwn()
        {
            var p = new Play("bag Item_Rock 3", "ammo 30", "status");
            Assert.Contains("icon Resource_Ammo_9mm, colour (0.9, 0.9, 0.9)", p.Output);
            Assert.Contains("HUD ammo counter: 3, icon Item_Rock, colour (0.707, 0.707, 0.707)",
                p.Run("press", "release", "wait 1", "status"));
            Assert.Contains("HUD ammo counter: 30, icon Resource_Ammo_9mm, colour (0.9, 0.9, 0.9)",
                p.Run("press", "release", "wait 1", "status"));
        }

        /// <summary>
        /// The empty reserve leaves reload only improvised ammo. Brain is skipped, and one added
        /// rock gives 5 rounds. With AutoFallback off, nothing loads.
        /// </summary>
        [Fact]
        public void AnEmptyReserveFallsBackToTheFirstAutomaticAmmo()
        {
            var p = new Play("bag Item_Brain 2", "ammo 0", "fire 12", "reload");
            Assert.Equal(0, p.Game.Held.iAmmoCurrent);       // Brain is not automatic
            p.Run("bag Item_Rock 1", "reload");
            Assert.Equal(5, p.Game.Held.iAmmoCurrent);
            Assert.Equal(0, p.InBag("Item_Rock"));
            Assert.Equal(2, p.InBag("Item_Brain"));
            using (Play.Set(Plugin.AutoFallback, false))
            {
                p = new Play("bag Item_Rock 1", "ammo 0", "fire 12", "reload");
                Assert.Equal(0, p.Game.Held.iAmmoCurrent);
            }
        }

        /// <summary>
        /// The later Play starts from cleared improvised state and the saved gun holds 0 rounds of
        /// its own. The 10 loaded rubber rounds, the selection, the 72 count and the 42 reserve
        /// must therefore all come back from the save.
        /// </summary>
        [Fact]
        public void ThePouchAndMagazineAreSavedAndLoadedInALaterRun()
        {
            var p = new Play(RubberLoaded);
            p.Run("fire 2", "save");
            var save = JObject.Parse(File.ReadAllText(Path.Combine(Play.Folder, "save.json")));
            Assert.Equal(0, (int)save["equipment"][0]["currentAmmo"]);  // the rubber rounds are not the gun's own
            var later = new Play("load", "status");
            Assert.Equal(10, later.Game.Held.iAmmoCurrent);
            Assert.Same(Play.Row("Item_Rubber"), Improvised.Top(later.Game.Held));
            Assert.Same(Play.Row("Item_Rubber"), Improvised.Selected(later.Game.Held));
            Assert.Contains("[Status] HUD ammo counter: 72,", later.Output);
            Assert.Equal(42, later.Game.Player.Stats.GetWorldResource(Nine));
        }

        /// <summary>
        /// Each case starts with 12 rubber loaded and 2 loose. Losing the gun keeps only the 2
        /// loose. Dying clears the pouch and every ImprovisedAmmo record unless
        /// KeepInventoryOnDeath is set.
        /// </summary>
        [Fact]
        public void LoadedRoundsFollowTheGunWhenItIsDroppedLostOrThePlayerDiesOrLeaves()
        {
            var rubber = Play.Row("Item_Rubber");
            var p = new Play(RubberLoaded);
            p.Run("drop");
            Assert.Equal(14, Improvised.Loose(Nine, rubber));   // 12 loaded + 2 loose
            p.Run("leave");
            Assert.Equal(0, Improvised.Loose(Nine, rubber));

            p = new Play(RubberLoaded);
            p.Run("lose");
            Assert.Equal(2, Improvised.Loose(Nine, rubber));

            p = new Play(RubberLoaded);
            p.Run("die");
            Assert.Equal(0, Improvised.Loose(Nine, rubber));
            Assert.DoesNotContain(SulfurSaveState.active.PLAYER_RECORDS.Keys, k => k.StartsWith("ImprovisedAmmo:"));

            GlobalSettings.Debug.KeepInventoryOnDeath = true;
            try
            {
                p = new Play(RubberLoaded);
                p.Run("die");
                Assert.Equal(2, Improvised.Loose(Nine, rubber));
                Assert.Equal(12, p.Game.Held.iAmmoCurrent);
            }
            finally { GlobalSettings.Debug.KeepInventoryOnDeath = false; }
        }

        /// <summary>
        /// The gun's own crit chance is zeroed and KinCrit is 1, so a critical can only come from
        /// the kin rule. Melee, a dog target or KinCrit 0 must not crit. The inner Set restores 1
        /// on exit.
        /// </summary>
        [Fact]
        public void PartsFiredAtTheirOwnKindCrit()
        {
            using (Play.Set(Plugin.KinCrit, 1f))
            {
                var p = new Play("bag Item_GoblinSkin 2", "ammo 30", "press", "release", "wait 1");
                p.Game.Held.critChance = 0f;
                Assert.Contains("[Hit] NPC takes 72 (critical)", p.Run("hit Item_GoblinSkin,Item_GoblinEye"));
                var melee = Play.Capture(() => p.Game.Target.ReceiveDamage(10f,
                    new DamageSourceData { sourceWeapon = p.Game.Held, isPlayer = true, melee = true }, default, null));
                Assert.DoesNotContain("critical", melee);
                Assert.DoesNotContain("critical", p.Run("hit Item_DogSkin"));
                using (Play.Set(Plugin.KinCrit, 0f))
                    Assert.DoesNotContain("critical", p.Run("hit Item_GoblinSkin,Item_GoblinEye"));
            }
        }

        /// <summary>
        /// Rubber's 56% share turns the 100 XP kill into 56. XpScale 0.5 scales that again, 100 ×
        /// 0.56 × 0.5 = 28.
        /// </summary>
        [Fact]
        public void AKillsExperienceIsScaledByTheAmmosShare()
        {
            var p = new Play(RubberLoaded);
            p.Run("hit Item_DogSkin", "kill");
            Assert.Equal(56f, p.Game.Held.experience, 3);
            p = new Play("ammo 30", "hit Item_DogSkin", "kill");
            Assert.Equal(100f, p.Game.Held.experience, 3);
            using (Play.Set(Plugin.XpScale, 0.5f))
            {
                p = new Play(RubberLoaded);
                p.Run("hit Item_DogSkin", "kill");
                Assert.Equal(28f, p.Game.Held.experience, 3);
            }
        }

        /// <summary>
        /// The postfix names the fired item for Slug damage and leaves Normal alone. It is removed
        /// by this plug-in's Harmony id and reapplied with labels off, so the hit shows 9mm. The
        /// finally block applies it again once the setting is back.
        /// </summary>
        [Fact]
        public void TheOtherPluginsDamageNumbersNameTheItemFired()
        {
            var p = new Play(RubberLoaded);
            p.Game.Held.critChance = 0f;
            Assert.Contains("[Info   :Battle Improvements] Normal Rubber 32", p.Run("hit Item_DogSkin"));
            Assert.Equal("Rubber", ClientHitFeedback.DescribeDamage(DamageTypes.Slug, p.Game.Held, false));
            Assert.Equal("Normal", ClientHitFeedback.DescribeDamage(DamageTypes.Normal, p.Game.Held, true));

            var original = AccessTools.Method(typeof(ClientHitFeedback), nameof(ClientHitFeedback.DescribeDamage));
            var harmony = new Harmony(PluginInfo.Guid);
            harmony.Unpatch(original, HarmonyPatchType.Postfix, harmony.Id);
            try
            {
                using (Play.Set(Plugin.BattleImproveLabels, false)) BattleImproveCompat.Apply(harmony);
                var o = p.Run("hit Item_DogSkin");
                Assert.True(o.Contains("[Info   :Battle Improvements] Normal 9mm 32"), o);
            }
            finally { BattleImproveCompat.Apply(harmony); }
        }

        /// <summary>
        /// In French the card and alert text change while the item name Rock stays.
        /// </summary>
        [Fact]
        public void FrenchPlayersReadFrench()
        {
            var p = new Play("bag Item_Rock 3", "lang Français");
            Assert.Contains("[Menu] card Munitions normales", p.Run("press", "wait 0.3", "status"));
            Assert.Contains("[Alert] Improvisé : Rock · 5 par objet", p.Run("scroll -1", "release"));
        }
    }
}
