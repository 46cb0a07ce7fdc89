/*
 * Keeps the state behind improvised rounds in one static class: a loose pool of shots per resource
 * pool and ammo kind, a stack of ammo segments per weapon magazine, and the ammo each weapon has
 * chosen. Queries such as Current and Choices count stock through Available, which adds whole
 * backpack batches to loose shots. Take turns backpack items into loose shots, and PushLoaded and
 * PopLoaded move rounds into and out of a magazine. WriteTo folds magazine rounds into the loose
 * totals and writes slot-keyed records. ReadFrom puts everything back into the loose pool and
 * holds slot choices and magazines until Selected and RestoreMagazine claim them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Weapons;

namespace ImprovisedAmmo
{
    ///The improvising. A player gun whose pool is in the table may fire rounds made of other items from the
    ///backpack. This keeps the loose shots, the improvised part of each weapon's magazine and the chosen ammo,
    ///and mirrors them into the save record.
    internal static class Improvised
    {
        /// <summary>
        /// The ammo table every lookup goes through. PoolOf yields no pool while it is null, but
        /// Available, Take, ReadFrom and WriteTo use it without a check, so it must be set before
        /// those are called.
        /// </summary>
        public static AmmoTable Table;

        /// <summary>
        /// This prefix begins the other two, so WriteTo's sweep of keys starting with it also
        /// removes the choice and magazine records, and ReadFrom has to test the longer prefixes
        /// first.
        /// </summary>
        private const string RecordPrefix = "ImprovisedAmmo:";
        private const string ChoicePrefix = "ImprovisedAmmo:choice:";
        private const string MagPrefix = "ImprovisedAmmo:mag:";

        ///The loose rounds: shots left over from a batch that was drawn but not yet loaded, held per pool and per ammo.
        private static readonly Dictionary<(WorldResources pool, ItemId ammo), int> loose = new();

        ///The improvised magazine of each weapon, oldest segment first. Each segment is the ammo it was made of
        ///and how many shots that is.
        private static readonly Dictionary<InventoryItem, List<Segment>> mags = new();
        /// <summary>
        /// A reference type, so the Count of a segment already in a list can be changed in place
        /// through the list's indexer.
        /// </summary>
        private class Segment { public AmmoDef Ammo; public int Count; }

        ///The ammo the player has chosen for each weapon; a weapon with no entry uses its own ammo.
        private static readonly Dictionary<InventoryItem, AmmoDef> selected = new();

        ///Per paperdoll slot, the ammo choice read back from the save, claimed by the first weapon asked about
        ///from that slot.
        private static readonly Dictionary<InventorySlot, AmmoDef> savedChoices = new();

        ///Magazines read back from the save, per paperdoll slot: the items.json id of the weapon that stood there
        ///and each segment with its index in the magazine.
        private static readonly Dictionary<InventorySlot,
            (int weaponId, List<(int index, AmmoDef ammo, int count)> segments)> savedMags = new();

        #region Queries

        public static bool IsPlayerWeapon(Weapon w)
        {
            // A gun counts only when it has an inventory item and an owner that is the player and
            // is not flagged as an NPC.
            return w != null && !w.bOwnerIsNpc && w.owner != null && w.owner.isPlayer && w.inventoryItem != null;
        }

        public static WorldResources PoolOf(Weapon w)
        {
            // 0 stands for no pool, and every caller treats it as a gun that does not improvise.
            if (!IsPlayerWeapon(w)) return 0;
            var pool = w.inventoryItem.UsesResource;
            // The item's resource counts only when the table lists a factor for it, so a pool
            // outside the table also yields 0.
            return Table != null && Table.PoolFactor.ContainsKey(pool) ? pool : 0;
        }

        /// <summary>
        /// Null while the UI manager or its backpack grid is absent; Available then counts no items
        /// and Take draws no batches.
        /// </summary>
        private static ItemGrid Bag => UIManager.Instance?.PlayerBackpackGrid;

        /// <summary>
        /// A pool and kind with no entry reads as 0.
        /// </summary>
        public static int Loose(WorldResources pool, AmmoDef a) =>
            loose.TryGetValue((pool, a.Id), out var n) ? n : 0;

        ///Shots a kind offers: the whole batches of it in the backpack, plus what is loose already.
        public static int Available(WorldResources pool, AmmoDef a)
        {
            var bag = Bag;
            int inBag = bag != null ? bag.ItemCount(a.Id) : 0;
            var (rounds, items) = Table.Batch(pool, a);
            // Only whole batches count. With 7 items in the backpack, 3 items per batch making 5
            // shots, and 2 loose shots: 7 / 3 = 2 batches, 2 * 5 = 10, plus 2 gives 12.
            return inBag / items * rounds + Loose(pool, a);
        }

        ///The ammo the player has chosen for a gun, or null for its own. A choice read back from the save for the
        ///gun's paperdoll slot is claimed here the first time.
        public static AmmoDef Selected(Weapon w)
        {
            var item = w != null ? w.inventoryItem : null;
            if (item == null) return null;
            // A live choice wins over anything read back from the save.
            if (selected.TryGetValue(item, out var a)) return a;
            var slot = item.paperdollSlot != null ? item.paperdollSlot.exactSlot : InventorySlot.None;
            // The saved entry is removed before the Accepts check, so it is claimed or discarded
            // on the first ask and never consulted again.
            if (slot != InventorySlot.None && savedChoices.TryGetValue(slot, out a))
            {
                savedChoices.Remove(slot);          //a choice the pool does not accept is dropped
                if (a != null && Table.Accepts(PoolOf(w), a)) { selected[item] = a; return a; }
            }
            return null;
        }

        public static AmmoDef Current(Weapon w)
        {
            var pool = PoolOf(w);
            if (pool == 0) return null;

            // A chosen kind is used only while it has shots; once it runs dry the gun goes back to
            // its own ammo unless the fallback below applies.
            var a = Selected(w);
            if (a != null && Available(pool, a) > 0) return a;
            //Out of the weapon's own ammo: fall back to the first automatic kind on hand, when that is enabled.
            if (Plugin.AutoFallback.Value && w.owner.Stats.GetWorldResource(pool) <= 0)
                foreach (var x in Table.Ammo)
                    if (x.Auto && Table.Accepts(pool, x) && Available(pool, x) > 0) return x;
            // Null means the weapon fires its own ammo: no choice has shots and the fallback is
            // off, the owner still holds this pool's resource, or no automatic kind is on hand.
            return null;
        }

        ///Every kind the gun's pool accepts with at least one shot on hand, in table order.
        public static List<AmmoDef> Choices(Weapon w)
        {
            var list = new List<AmmoDef>();
            var pool = PoolOf(w);
            if (pool == 0) return list;
            // A kind whose stock has run out drops off the list, which is what Cycle steps
            // through.
            foreach (var a in Table.Ammo)
                if (Table.Accepts(pool, a) && Available(pool, a) > 0) list.Add(a);
            return list;
        }

        public static AmmoDef Cycle(Weapon w)
        {
            if (PoolOf(w) == 0) return null;
            var choices = Choices(w);
            var current = Selected(w);
            // The order runs own ammo, each choice in list order, then own ammo again. A current
            // kind that has left the list gives -1 and restarts at the first. With choices [A, B]:
            // null goes to A, A to B, and B (index 1, 1 + 1 is not below 2) back to null.
            int i = current != null ? choices.IndexOf(current) : -1;
            var next = i + 1 < choices.Count ? choices[i + 1] : null;
            Select(w, next);
            return next;
        }

        public static void Select(Weapon w, AmmoDef a)
        {
            var item = w != null ? w.inventoryItem : null;
            if (item == null) return;
            if (a == null) selected.Remove(item); else selected[item] = a;  //null keeps the weapon's own ammo
        }

        #endregion

        #region Storage

        ///Take up to `n` shots of a kind: loose ones first, then whole batches drawn from the backpack. What a
        ///batch makes beyond `n` stays loose; returns the shots taken.
        public static int Take(WorldResources pool, AmmoDef a, int n)
        {
            int shots = Loose(pool, a);
            var (rounds, items) = Table.Batch(pool, a);
            var bag = Bag;
            // Batches are drawn one at a time only while loose shots fall short of n and the
            // backpack still holds a whole batch, so no more than one batch overshoots.
            while (shots < n && bag != null && bag.ItemCount(a.Id) >= items)
            {
                bag.RemoveItem(AssetAccess.GetAsset(a.Id), "ImprovisedAmmo", items);
                shots += rounds;
            }
            // With n = 2, no loose shots and a batch making 5: one batch is drawn, 2 are taken and
            // 3 stay loose. When the backpack runs short, fewer than n are returned.
            int took = Math.Min(n, shots);
            loose[(pool, a.Id)] = shots - took;
            return took;
        }

        ///The weapon's magazine, created on request only.
        private static List<Segment> Mag(InventoryItem item, bool create)
        {
            if (item == null) return null;
            if (mags.TryGetValue(item, out var l)) return l;
            // Lookups without create add no entry, so a weapon that never loaded improvised rounds
            // has no list at all.
            if (!create) return null;
            l = new List<Segment>();
            mags[item] = l;
            return l;
        }

        ///`n` improvised rounds joining the weapon's magazine, merging with the top segment when it is the same kind.
        public static void PushLoaded(Weapon w, AmmoDef a, int n)
        {
            if (n <= 0) return;
            var l = Mag(w.inventoryItem, true);
            // Merging keeps adjacent rounds of one kind in a single segment; new rounds go on the
            // end, so the last segment holds the newest.
            if (l.Count > 0 && l[l.Count - 1].Ammo == a) l[l.Count - 1].Count += n;
            else l.Add(new Segment { Ammo = a, Count = n });
        }

        ///The kind of the round that would leave next, or null.
        public static AmmoDef Top(Weapon w)
        {
            var l = Mag(w.inventoryItem, false);
            // The last segment holds the newest rounds, which are the first to leave.
            return l == null || l.Count == 0 ? null : l[l.Count - 1].Ammo;
        }

        public static int LoadedCount(InventoryItem item)
        {
            var l = Mag(item, false);
            int c = 0;
            if (l != null) foreach (var s in l) c += s.Count;
            return c;
        }

        ///Take up to `n` rounds out of the magazine, newest first, crediting each back to the loose pool by kind when
        ///it is to be reloaded rather than thrown away; returns how many were taken.
        public static int PopLoaded(Weapon w, int n, bool returnToLoose) => PopLoaded(w.inventoryItem, n, returnToLoose);

        public static int PopLoaded(InventoryItem item, int n, bool returnToLoose)
        {
            var l = Mag(item, false);
            if (l == null) return 0;
            int took = 0;
            // Credits go to the item's own resource directly, with no table or owner check as in
            // PoolOf.
            var pool = item.UsesResource;
            while (n > 0 && l.Count > 0)
            {
                // With segments [A 5, B 3] and n = 4: B gives 3 and is removed, then A gives 1 and
                // keeps 4, so took is 4.
                var s = l[l.Count - 1];
                int t = Math.Min(n, s.Count);
                s.Count -= t; n -= t; took += t;
                if (returnToLoose) loose[(pool, s.Ammo.Id)] = Loose(pool, s.Ammo) + t;
                if (s.Count == 0) l.RemoveAt(l.Count - 1);
            }
            // An emptied magazine loses its entry, so later lookups without create return null and
            // LoadedCount reads 0.
            if (l.Count == 0) mags.Remove(item);
            return took;
        }

        #region The magazine, mirrored into the save

        ///Trim the improvised part of the magazine to the weapon's live ammo count, dropping the rounds above it.
        public static void Clamp(Weapon w)
        {
            // With 10 improvised rounds and a live count of 6, the 4 newest are dropped and not
            // returned to loose. A live count at or above the improvised total changes nothing.
            int over = LoadedCount(w.inventoryItem) - w.iAmmoCurrent;
            if (over > 0) PopLoaded(w, over, false);
        }
        #endregion
        #region Persistence

        ///Rewrite the loose pool, the weapon magazines and the kept choices in the save record, keeping whatever
        ///other entries the same dictionary holds.
        public static void WriteTo(IDictionary<string, int> records)
        {
            // Works on a copy, so counting magazine rounds into it leaves the live loose pool
            // untouched. The saved loose totals therefore include loaded rounds, which
            // RestoreMagazine later takes back out of the loose pool.
            var pool = new Dictionary<(WorldResources pool, ItemId ammo), int>(loose);
            foreach (var kv in mags)
            {
                if (kv.Key == null) continue;
                var rp = kv.Key.UsesResource;
                foreach (var s in kv.Value)
                    pool[(rp, s.Ammo.Id)] = pool.TryGetValue((rp, s.Ammo.Id), out var t) ? t + s.Count : s.Count;
            }
            var drop = new List<string>();
            // Keys are collected first and removed afterwards, since a dictionary cannot be
            // changed while its keys are being enumerated.
            foreach (var k in records.Keys) if (k.StartsWith(RecordPrefix)) drop.Add(k);
            foreach (var k in drop) records.Remove(k);
            //the magazines and the chosen rounds, each keyed by the paperdoll slot its gun stood in
            foreach (var kv in mags)
            {
                var item = kv.Key;
                if (item == null || item.paperdollSlot == null || item.itemDefinition == null) continue;
                var s = item.paperdollSlot.exactSlot;
                if (s == InventorySlot.None) continue;
                // Key layout is prefix, slot, weapon id, segment index, ammo item; the value is
                // the count. The index lets RestoreMagazine rebuild segment order, and empty
                // segments are not written.
                for (int g = 0; g < kv.Value.Count; g++)
                    if (kv.Value[g].Count > 0)
                        records[MagPrefix + s + ":" + item.itemDefinition.id.value + ":" + g
                            + ":" + kv.Value[g].Ammo.Item] = kv.Value[g].Count;
            }
            foreach (var kv in selected)
            {
                var item = kv.Key;
                if (item == null || kv.Value == null || item.paperdollSlot == null) continue;
                var s = item.paperdollSlot.exactSlot;
                // The value 1 carries nothing; ReadFrom reads only the key.
                if (s != InventorySlot.None) records[ChoicePrefix + s + ":" + kv.Value.Item] = 1;
            }
            //and the choices read back but not yet claimed by a weapon
            foreach (var kv in savedChoices)
                if (kv.Value != null && !records.ContainsKey(ChoicePrefix + kv.Key + ":" + kv.Value.Item))
                    records[ChoicePrefix + kv.Key + ":" + kv.Value.Item] = 1;
            //the loose pool, with the magazine rounds counted into it
            foreach (var kv in pool)
            {
                if (kv.Value <= 0) continue;
                AmmoDef a = Table.Ammo.Find(x => x.Id == kv.Key.ammo);
                // A kind missing from the table is written under "id" followed by its numeric id.
                string name = a != null ? a.Item : "id" + kv.Key.ammo.value;
                // Key layout is prefix, pool, ammo item, split back apart on ':' by ReadFrom.
                records[RecordPrefix + kv.Key.pool + ":" + name] = kv.Value;
            }
        }

        ///Read the records back out, replacing what is loose now.
        public static void ReadFrom(IDictionary<string, int> records)
        {
            // All state is cleared first, so loading replaces rather than merges; magazine rounds
            // come back as loose rounds until RestoreMagazine claims them.
            loose.Clear();
            mags.Clear();
            selected.Clear();
            savedChoices.Clear();
            savedMags.Clear();
            foreach (var kv in records)
            {
                // The magazine and choice prefixes are tested before the plain one, which begins
                // both of them.
                if (kv.Key.StartsWith(MagPrefix))
                {
                    var p = kv.Key.Substring(MagPrefix.Length).Split(':');    //slot : id : index : ammo
                    if (p.Length == 4 && Enum.TryParse(p[0], out InventorySlot slot) && int.TryParse(p[1], out int id)
                        && int.TryParse(p[2], out int idx) && kv.Value > 0)
                    {
                        AmmoDef a = Table.Ammo.Find(x => x.Item == p[3]);
                        if (a == null) continue;                              //a round the load order dropped
                        // One weapon per slot: a record for a different weapon id in the same slot
                        // starts a fresh list, replacing the one built so far, so the last id read
                        // for a slot wins.
                        if (!savedMags.TryGetValue(slot, out var ms) || ms.weaponId != id)
                            savedMags[slot] = ms = (id, new List<(int, AmmoDef, int)>());
                        ms.segments.Add((idx, a, kv.Value));
                    }
                }
                else if (kv.Key.StartsWith(ChoicePrefix))
                {
                    var p = kv.Key.Substring(ChoicePrefix.Length).Split(':');  //slot : ammo
                    // The record's value is not read; only the key carries the choice.
                    if (p.Length == 2 && Enum.TryParse(p[0], out InventorySlot slot))
                    {
                        AmmoDef a = Table.Ammo.Find(x => x.Item == p[1]);
                        if (a != null) savedChoices[slot] = a;
                    }
                }
                else if (kv.Key.StartsWith(RecordPrefix) && kv.Value > 0)
                {
                    var p = kv.Key.Substring(RecordPrefix.Length).Split(':');  //pool : ammo
                    // Keys without exactly a pool and an ammo part, or with a pool name that does
                    // not parse, are skipped without a warning.
                    if (p.Length != 2 || !Enum.TryParse(p[0], out WorldResources rp)) continue;
                    AmmoDef a = Table.Ammo.Find(x => x.Item == p[1]);
                    if (a == null)
                    {
                        //rounds of a kind the table does not know are dropped, never guessed
                        Plugin.Log.LogWarning("Saved improvised rounds for unknown ammo " + p[1] + " (" + kv.Value + ") ignored");
                        continue;
                    }
                    loose[(rp, a.Id)] = kv.Value;
                }
                //anything else is not ours to read
            }
        }

        ///Forget everything.
        public static void ClearAll()
        {
            // The same clearing as ReadFrom, without reading anything back.
            loose.Clear();
            mags.Clear();
            selected.Clear();
            savedChoices.Clear();
            savedMags.Clear();
        }

        ///Forget the loose pool only.
        public static void ClearLoose() => loose.Clear();

        ///Throw the weapon's improvised rounds away.
        public static void DiscardLoaded(InventoryItem item) => PopLoaded(item, int.MaxValue, false);

        ///Take all of the weapon's improvised rounds back into the loose pool; returns how many.
        public static int UnloadIntoPouch(InventoryItem item) => PopLoaded(item, int.MaxValue, true);

        #endregion
        #region Weapon adaptations

        ///`item` is seated at `slot` on `w`: put back the magazine saved for that slot, when it was saved for the
        ///same items.json id. Its rounds come out of the loose pool in their saved order, as far as the loose
        ///pool and the magazine's room allow, and are added to the weapon's ammo count.
        public static void RestoreMagazine(InventoryItem item, InventorySlot slot, Weapon w)
        {
            if (item == null || w == null || item.itemDefinition == null) return;
            if (!savedMags.TryGetValue(slot, out var ms)) return;
            // The saved entry is removed before the id check, so each slot's magazine is restored
            // at most once, even when a different weapon now stands there.
            savedMags.Remove(slot);
            if (ms.weaponId != item.itemDefinition.id.value) return;   //another weapon was saved here
            var pool = item.UsesResource;
            // A maximum of zero or below is treated as unlimited room.
            int room = w.iAmmoMax > 0 ? w.iAmmoMax - w.iAmmoCurrent : int.MaxValue;
            // Sorting by saved index brings back oldest-first order.
            ms.segments.Sort((a, b) => a.index.CompareTo(b.index));
            int restored = 0;
            foreach (var (index, ammo, count) in ms.segments)
            {
                // Saved [0: A 5, 1: B 3], loose A 4 and B 10, room 6: A moves min(5, 4, 6) = 4
                // leaving room 2, then B moves 2, so restored is 6.
                int move = Math.Min(count, Math.Min(Loose(pool, ammo), room));
                if (move <= 0) continue;
                loose[(pool, ammo.Id)] = Loose(pool, ammo) - move;
                var l = Mag(item, true);
                if (l.Count > 0 && l[l.Count - 1].Ammo == ammo) l[l.Count - 1].Count += move;
                else l.Add(new Segment { Ammo = ammo, Count = move });
                room -= move; restored += move;
            }
            if (restored <= 0) return;
            // The live count and the item's stored count rise by what was restored. Rounds that
            // found no loose stock or room were never taken out of the loose pool and stay there.
            w.iAmmoCurrent += restored;
            item.currentAmmo = w.iAmmoCurrent;
        }

        ///How many improvised rounds the magazine holds.
        public static int LoadedIn(InventoryItem item) => LoadedCount(item);
        #endregion
        #endregion
    }
}
