/*
 * Checks the rules the jobs rely on by calling AmmoTable and Improvised directly: loading and
 * repairing the table file, derived defaults, batch arithmetic, taking, stacking and clamping
 * rounds, cycling, the save-record layout and French wording. Table tests write their own JSON
 * under a tables folder and capture the log of LoadOrCreate. Tests touching pouch or magazine
 * still build a Play first, which supplies a held gun and clears the static state.
 */
using System.Collections.Generic;
using System.IO;
using I2.Loc;
using Newtonsoft.Json;
using PerfectRandom.Sulfur.Core.Stats;
using Xunit;

namespace ImprovisedAmmo.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        private const WorldResources Nine = WorldResources.Resource_Ammo_9mm;
        private static readonly string Dir = Path.Combine(Play.Folder, "tables");

        /// <summary>
        /// The shared test folder is wiped at the start of a run, so the subfolder is created on
        /// demand.
        /// </summary>
        private static string TableFile(string name, string json)
        {
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, name);
            File.WriteAllText(path, json);
            return path;
        }

        private static AmmoTable Load(string path, out string log)
        {
            AmmoTable t = null;
            log = Play.Capture(() => t = AmmoTable.LoadOrCreate(path));
            return t;
        }

        /// <summary>
        /// Rock edited to 9 rounds batches as (9, 1) in 9mm, so the loaded row was kept rather than
        /// reset to the default 5.
        /// </summary>
        [Fact]
        public void AnEditedRowIsUsed()
        {
            var defaults = AmmoTable.Defaults();
            defaults.Ammo.Find(a => a.Item == "Item_Rock").Rounds = 9;
            var t = Load(TableFile("edited.json", JsonConvert.SerializeObject(defaults)), out _);
            Assert.Equal((9, 1), t.Batch(Nine, t.Ammo.Find(a => a.Item == "Item_Rock")));
        }

        [Fact]
        public void AnOlderTableIsKeptAsABackupAndReplacedByTheDefaults()
        {
            // Version 5 is older than the current one. The file is copied to a backup named with
            // its version, and a current default table is written over it. The 99-round row
            // survives only in the backup.
            var path = TableFile("old.json", "{\"TableVersion\":5,\"Ammo\":[{\"Item\":\"Item_Rock\",\"Rounds\":99}]}");
            var t = Load(path, out var log);
            Assert.Contains("old file kept as old.json.v5.bak", log);
            Assert.Contains("\"Rounds\":99", File.ReadAllText(path + ".v5.bak"));
            Assert.Equal(AmmoTable.CurrentVersion, JsonConvert.DeserializeObject<AmmoTable>(File.ReadAllText(path)).TableVersion);
            Assert.Equal(AmmoTable.Defaults().Ammo.Count, t.Ammo.Count);
        }

        [Fact]
        public void AnUnreadableTableIsLeftAloneAndTheDefaultsAreUsed()
        {
            // A parse error is logged and defaults are used in memory. The file keeps its text as
            // written.
            var path = TableFile("broken.json", "{ not json");
            var t = Load(path, out var log);
            Assert.Contains("[Error  :Improvised Ammo] Could not read", log);
            Assert.Equal("{ not json", File.ReadAllText(path));
            Assert.Equal(AmmoTable.Defaults().Ammo.Count, t.Ammo.Count);
        }

        [Fact]
        public void UnknownItemsAndPoolsAreWarnedAboutAndDropped()
        {
            // The unknown item row is dropped, Rock's 0 Rounds is raised to 1 and its bad OnHit
            // only warned about. The Nails pool leaves both the table's factors and Rock's own
            // list, and Rock, which named its pools, then accepts none, including 9mm.
            var t = Load(TableFile("unknown.json", "{\"TableVersion\":6,\"Pools\":{\"Resource_Ammo_9mm\":1,\"Resource_Nails\":1}," +
                "\"Ammo\":[{\"Item\":\"Item_Nothing\"},{\"Item\":\"Item_Rock\",\"OnHit\":\"Nope\",\"Rounds\":0,\"Pools\":[\"Resource_Nails\"]}]}"), out var log);
            Assert.Contains("Unknown item Item_Nothing", log);
            Assert.Contains("Unknown ammo pool Resource_Nails", log);
            Assert.Contains("Item_Rock: unknown OnHit Nope", log);
            var rock = Assert.Single(t.Ammo);
            Assert.Equal(1, rock.Rounds);
            Assert.Equal(new[] { Nine }, t.PoolFactor.Keys);
            Assert.False(t.Accepts(Nine, rock));              // its only pool is unknown
        }

        [Fact]
        public void DefaultsDeriveXpFromRoundsAndDamageAndKinFromTheRobotPartsOn()
        {
            // Derived Xp is clamped to 0.25–0.8 and rounded to two places. Kin is on for
            // RobotFlesh and Heart but not MycotaSquamata.
            var t = AmmoTable.Defaults();
            AmmoDef Row(string item) => t.Ammo.Find(a => a.Item == item);
            Assert.Equal(0.25f, Row("Item_Stick").Xp);      // 0.24 clamped up
            Assert.Equal(0.38f, Row("Item_Potato").Xp);     // 0.375 rounded to two places
            Assert.Equal(0.8f, Row("Item_Brain").Xp);       // 0.9 clamped down
            Assert.False(Row("Item_MycotaSquamata").Kin);
            Assert.True(Row("Item_RobotFlesh").Kin);
            Assert.True(Row("Item_Heart").Kin);
        }

        /// <summary>
        /// Batch gives (rounds, items). A product of pool factor and Rounds of 1 or more rounds to
        /// whole rounds per item (1.8 → 2). A smaller one becomes one round per round(1 / product)
        /// items: 0.75 → 1, 0.5 → 2, 0.18 → 5.56 → 6. A zero factor caps at 100 items.
        /// </summary>
        [Fact]
        public void BatchesAreWholeRoundsPerItemOrItemsPerRound()
        {
            var t = Improvised.Table;
            var rock = Play.Row("Item_Rock");
            Assert.Equal((2, 1), t.Batch(WorldResources.Resource_Ammo_556, Play.Row("Item_Stick"))); // 6 × 0.3 = 1.8
            Assert.Equal((1, 1), t.Batch(WorldResources.Resource_Ammo_762, new AmmoDef { Rounds = 3 }));  // 0.75 exactly
            Assert.Equal((1, 2), t.Batch(WorldResources.Resource_Ammo_762, new AmmoDef { Rounds = 2 }));  // 0.5
            Assert.Equal((1, 6), t.Batch(WorldResources.Resource_Ammo_50BMG, Play.Row("Item_Brain")));   // 0.18
            var zero = new AmmoTable();
            zero.PoolFactor[Nine] = 0f;
            Assert.Equal((1, 100), zero.Batch(Nine, rock));
            Assert.True(t.Accepts(Nine, rock));
            // WorldResources.None is not an accepted pool.
            Assert.False(t.Accepts(WorldResources.None, rock));
        }

        [Fact]
        public void TakeUsesLooseRoundsFirstThenWholeBatches()
        {
            // One rock is 5 rounds. Taking 2 opens one and keeps 3 loose, and taking 20 gets only
            // what two rocks give, returning the shortfall rather than failing.
            var p = new Play("bag Item_Rock 3");
            var rock = Play.Row("Item_Rock");
            Assert.Equal(2, Improvised.Take(Nine, rock, 2));
            Assert.Equal(2, p.InBag("Item_Rock"));
            Assert.Equal(3, Improvised.Loose(Nine, rock));
            Assert.Equal(3, Improvised.Take(Nine, rock, 3));  // the loose rounds, no new batch
            Assert.Equal(2, p.InBag("Item_Rock"));
            Assert.Equal(10, Improvised.Take(Nine, rock, 20)); // the bag runs short
            Assert.Equal(0, p.InBag("Item_Rock"));
            Assert.Equal(0, Improvised.Loose(Nine, rock));
        }

        [Fact]
        public void TheMagazineGivesItsNewestRoundsFirstAndIsClampedToTheGunsCount()
        {
            // Rounds stack per gun, newest on top. Popping 6 with true sends 4 rubber then 2 rock
            // to the pouch, leaving 3 rock loaded. Clamping to iAmmoCurrent 1 trims the stack, so
            // the last pop yields the single round left.
            var p = new Play();
            var w = p.Game.Held;
            AmmoDef rock = Play.Row("Item_Rock"), rubber = Play.Row("Item_Rubber");
            Improvised.PushLoaded(w, rock, 5);
            Improvised.PushLoaded(w, rubber, 3);
            Improvised.PushLoaded(w, rubber, 1);
            Assert.Same(rubber, Improvised.Top(w));
            Assert.Equal(6, Improvised.PopLoaded(w, 6, true));
            Assert.Equal(4, Improvised.Loose(Nine, rubber));
            Assert.Equal(2, Improvised.Loose(Nine, rock));
            Assert.Same(rock, Improvised.Top(w));
            w.iAmmoCurrent = 1;
            Improvised.Clamp(w);
            Assert.Equal(1, Improvised.LoadedCount(w.inventoryItem));
            Assert.Equal(2, Improvised.Loose(Nine, rock));     // clamped rounds are gone, not returned
            Assert.Equal(1, Improvised.PopLoaded(w, 5, false));
            Assert.Null(Improvised.Top(w));
        }

        [Fact]
        public void CyclingRunsRegularThenEachChoiceInTableOrderThenRegular()
        {
            // The cycle runs through carried rows in table order, Stick before Rubber, then
            // returns null for regular.
            var p = new Play("bag Item_Rubber 1", "bag Item_Stick 1");
            var w = p.Game.Held;
            Assert.Same(Play.Row("Item_Stick"), Improvised.Cycle(w));
            Assert.Same(Play.Row("Item_Rubber"), Improvised.Cycle(w));
            Assert.Null(Improvised.Cycle(w));
            Improvised.Select(w, Play.Row("Item_Rock"));        // no longer carried: restart at the first
            Assert.Same(Play.Row("Item_Stick"), Improvised.Cycle(w));
        }

        [Fact]
        public void RecordsKeepTheirKeyLayoutAndOtherEntries()
        {
            // Writing removes stale ImprovisedAmmo keys, keeps others like Kills, and stores
            // magazine, choice and pouch under their own key layouts. Reading skips an unknown
            // item with a warning, restores the pouch count and loads nothing into the held gun.
            var p = new Play("bag Item_Rubber 1");
            var w = p.Game.Held;
            var rubber = Play.Row("Item_Rubber");
            Improvised.Select(w, rubber);
            Improvised.PushLoaded(w, rubber, 4);
            Improvised.Take(Nine, rubber, 4);
            var records = new Dictionary<string, int> { ["Kills"] = 3, ["ImprovisedAmmo:old"] = 1 };
            Improvised.WriteTo(records);
            Assert.Equal(new Dictionary<string, int>
            {
                ["Kills"] = 3,
                ["ImprovisedAmmo:mag:Weapon1:1:0:Item_Rubber"] = 4,
                ["ImprovisedAmmo:choice:Weapon1:Item_Rubber"] = 1,
                ["ImprovisedAmmo:Resource_Ammo_9mm:Item_Rubber"] = 14,
            }, records);

            records["ImprovisedAmmo:Resource_Ammo_9mm:Item_Nothing"] = 5;
            var log = Play.Capture(() => Improvised.ReadFrom(records));
            Assert.Contains("unknown ammo Item_Nothing (5) ignored", log);
            Assert.Equal(14, Improvised.Loose(Nine, rubber));
            Assert.Equal(0, Improvised.LoadedCount(w.inventoryItem));
        }

        [Fact]
        public void FrenchFillsItsOwnWording()
        {
            // French uses "objets" and a space before %. English is restored in finally so later
            // tests read English.
            LocalizationManager.CurrentLanguage = "Français";
            try { Assert.Equal("1 balle pour 6 objets · 600 % dégâts", L.Format("info.statsInv", 6, 600)); }
            finally { LocalizationManager.CurrentLanguage = "English"; }
            Assert.Equal("1 round per 6 items · 600% dmg", L.Format("info.statsInv", 6, 600));
        }
    }
}
