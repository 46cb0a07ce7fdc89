/*
 * The start: the stand-in game as it is when a player holds a gun, with the plug-in loaded through the
 * stand-in loader. Each command is one act of the player or of the game; what a player would see is
 * printed as it happens. Not the game: only what it takes to play the plug-in's jobs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Input;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace ImprovisedAmmo.Example
{
    /// <summary>
    /// Builds a scene and drives it one text command at a time. The constructor points the config
    /// folder and save file at the given folder, makes the player, managers, HUD and input reader
    /// on tracked objects, and seats a 12-round pistol. Run handles battleimprove and lang at once;
    /// every other command first calls Load, so the plug-ins load with the first act of play, then
    /// acts and runs one frame. The static projectile and damage events are subscribed once and
    /// forwarded to the newest Game, which ends the one before it. Hit and Launched share a flag so
    /// only Hit's shots strike the target NPC.
    /// </summary>
    public class Game
    {
        /// <summary>Each command is followed by one frame; `wait` runs as many as its seconds take.</summary>
        public const float FrameTime = 0.05f;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The newest Game; the static event handlers forward to it, so only it prints.
        /// </summary>
        private static Game current;

        public readonly GameManager Manager;
        public readonly UIManager Ui;
        public readonly PlayerHUD Hud;
        public readonly Unit Player;
        private readonly InputReader input;
        private readonly LootManager loot;
        private readonly List<GameObject> world = new List<GameObject>();
        /// <summary>
        /// Read only by Load, so setting it after the plug-in has loaded changes nothing.
        /// </summary>
        private bool battleImprove;
        /// <summary>
        /// The NPC built by the last Hit, with the organ list it was built from; Hit compares that
        /// list as a plain string.
        /// </summary>
        private Npc target;
        private string targetOrgans;
        /// <summary>
        /// True only during Hit's shot; Launched reads it to decide whether the projectile strikes
        /// the target.
        /// </summary>
        private bool hitting;

        /// <summary>The folder holds the game's config folder and its save.</summary>
        public Game(string folder, bool battleImprove = false)
        {
            Directory.CreateDirectory(folder);
            // Set before the plug-in loads, since BaseUnityPlugin builds its .cfg path from
            // Paths.ConfigPath in its constructor.
            Paths.ConfigPath = folder;
            SulfurSaveState.FilePath = Path.Combine(folder, "save.json");
            SulfurSaveState.active = SulfurSaveState.Read();
            // A second Game ends the first and reuses the handlers; the first Game subscribes them
            // once, and current?. sends each event to whichever Game is newest.
            if (current != null) current.End();
            else
            {
                ProjectileSystem.Started += (ray, data, visuals) => current?.Launched(ray, data, visuals);
                Unit.Damaged += (unit, damage, source, crit) => current?.Damaged(unit, damage, crit);
            }
            current = this;
            this.battleImprove = battleImprove;

            // AddComponent runs Awake, so GameManager has its EquipmentManager and each
            // StaticInstance its Instance before the pistol is seated; PlayerUnit and the backpack
            // grid are set right after, before the pistol reads them.
            Player = Make<Unit>("Player");
            Player.isPlayer = true;
            Manager = Make<GameManager>("GameManager");
            Manager.PlayerUnit = Player;
            Ui = Make<UIManager>("UIManager");
            Ui.PlayerBackpackGrid = new ItemGrid();
            Hud = Make<PlayerHUD>("PlayerHUD");
            input = Make<InputReader>("InputReader");
            Make<SoundBankUI>("SoundBankUI");
            loot = Make<LootManager>("LootManager");
            // The hands are empty, so AddUsableToHands also holds this pistol, whose magazine
            // starts with 12 rounds.
            Manager.EquipmentManager.AddUsableToHands(
                InventoryItem.Create(AssetAccess.GetAsset(ItemIds.Weapon_Pistol), 12), InventorySlot.Weapon1);
        }

        public Weapon Held => Manager.EquipmentManager.CurrentHoldable as Weapon;
        public Npc Target => target;
        /// <summary>
        /// The ArgumentException ends just the command; Program prints its message.
        /// </summary>
        private Weapon Gun => Held ?? throw new ArgumentException("no gun in hand");

        private T Make<T>(string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            world.Add(go);
            return go.AddComponent<T>();
        }

        private void End()
        {
            // Equipment and loot are cleared before the world objects, their managers among them,
            // are destroyed; the NPC is not in world, so it is destroyed on its own.
            Manager.EquipmentManager.Clear();
            loot.ClearAllResources();
            if (target != null) Object.Destroy(target.gameObject);
            foreach (var go in world) Object.Destroy(go);
        }

        /// <summary>The plug-in loads with the first act of play, after the other plug-in if it is installed.</summary>
        public void Load()
        {
            // Run calls this before every act, so the guard makes loading happen once;
            // BattleImprove goes first so it is already in PluginInfos when the plug-in loads.
            if (Chainloader.PluginInfos.ContainsKey(PluginInfo.Guid)) return;
            if (battleImprove) Chainloader.Load(typeof(BattleImprove.BattleImprovePlugin).Assembly);
            Chainloader.Load(typeof(ImprovisedAmmo.Plugin).Assembly);
        }

        /// <summary>Runs frames for the given seconds of play.</summary>
        public void Wait(float seconds)
        {
            // The 1e-4 slack stops float drift from adding a frame: Wait(1) runs 20 frames of 0.05
            // s, though the sum after twenty steps may land just under 1. Zero or negative seconds
            // run none.
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime) Time.Frame(FrameTime);
        }

        public void Run(string line)
        {
            var words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string arg = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "battleimprove":
                    // The flag is still set, though Load will not read it again.
                    if (Chainloader.PluginInfos.ContainsKey(PluginInfo.Guid))
                        Console.WriteLine("[Game] too late: the plug-in has loaded already");
                    battleImprove = true;
                    return;
                case "lang":
                    // lang with no name goes back to English.
                    LocalizationManager.CurrentLanguage = arg ?? "English";
                    return;
            }
            Load();
            // Looked up on every command, so a changed config key applies at once.
            var key = Keyboard.current[Plugin.CycleKey.Value];
            switch (words[0])
            {
                case "bag": Ui.PlayerBackpackGrid.AddItem(Item(arg), Count(words)); break;
                case "ammo":
                    // ammo N replaces the reserve of the held gun's round type; 2.7 becomes 2.
                    Player.Stats.resources[Gun.inventoryItem.UsesResource] = (int)Number(arg);
                    Gun.UpdateAmmo();
                    break;
                case "wait": Wait(Number(arg)); return;
                case "press": key.Press(); break;
                case "release": key.Release(); break;
                // A positive y, as in scroll 1, picks the previous weapon in the reader.
                case "scroll": input.SelectByScroll(new InputAction.CallbackContext(new Vector2(0f, Number(arg)))); break;
                // fire with no count fires once; fire 0 or a negative count fires nothing.
                case "fire": for (int i = (int)Number(arg ?? "1"); i > 0; i--) Gun.Shoot(); break;
                case "reload": Gun.Reload(); break;
                case "holster":
                    // The gun is taken before Hold(null), after which Held is null; holding it
                    // again runs its unselect and select steps.
                    var w = Gun;
                    Manager.EquipmentManager.Hold(null);
                    Manager.EquipmentManager.Hold(w);
                    break;
                case "hit": Hit(arg ?? throw new ArgumentException("hit ITEM,ITEM,...")); break;
                case "kill":
                    if (target == null) throw new ArgumentException("no one has been hit");
                    target.Die();
                    Console.WriteLine($"[Game] the NPC dies; weapon XP {Gun.experience.ToString("0.##", Inv)}");
                    break;
                case "save": Manager.SaveInventoryData(); Console.WriteLine("[Game] saved to " + SulfurSaveState.FilePath); break;
                case "load":
                    // Re-reading the file first makes load see edits made since the game started.
                    SulfurSaveState.active = SulfurSaveState.Read();
                    Manager.LoadEquipmentData();
                    break;
                case "drop": Gun.inventoryItem.DropFromPlayer(); break;
                case "lose":
                    var item = Gun.inventoryItem;
                    // The item leaves the equipment first, so its OnDestroy finds nothing left to
                    // remove.
                    item.GetRemovedByExternalFactor();
                    Object.Destroy(item.gameObject);
                    break;
                case "die": Manager.ClearPlayerInventoryAndResources(); break;
                case "leave": loot.ClearAllResources(); break;
                case "status": Status(); break;
                default: throw new ArgumentException("unknown command " + words[0]);
            }
            // One frame after each act lets the HUD and plug-in Update run before the next
            // command.
            Time.Frame(FrameTime);
        }

        /// <summary>
        /// A missing word gives ArgumentException and bad text FormatException; Program catches
        /// both.
        /// </summary>
        private static float Number(string s) =>
            float.Parse(s ?? throw new ArgumentException("a number is missing"), Inv);

        private static int Count(string[] words) => words.Length > 2 ? (int)Number(words[2]) : 1;

        /// <summary>
        /// Names must match an ItemIds field exactly, as Item_Rock; a missing name looks up an
        /// empty string, finds no field and throws.
        /// </summary>
        private static ItemDefinition Item(string name) =>
            typeof(ItemIds).GetField(name ?? "", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is ItemId id
                ? AssetAccess.GetAsset(id) : throw new ArgumentException("unknown item " + name);

        /// <summary>One shot at an NPC made of the organ items; the same organs hit the same NPC while it lives.</summary>
        private void Hit(string organs)
        {
            // A new NPC is built once the old one has died, or when the list differs even only in
            // order: Item_Bone,Item_Rock against Item_Rock,Item_Bone.
            if (target == null || !target.IsAlive || organs != targetOrgans)
            {
                var go = new GameObject("Npc");
                target = go.AddComponent<Npc>();
                target.unitSO = new UnitSO { name = organs };
                var shape = new HitShape();
                shape.organItems.AddRange(organs.Split(',').Select(Item));
                go.AddComponent<Hitmesh>().hitShapes.Add(shape);
                targetOrgans = organs;
            }
            hitting = true;
            // finally clears the flag even when Shoot throws, so a later fire never strikes the
            // target.
            try { Gun.Shoot(); }
            finally { hitting = false; }
        }

        private void Launched(ProjectileRay ray, ProjectileData data, ProjectileCustomVisuals visuals)
        {
            string mods = data.modifiersOnHit == null || data.modifiersOnHit.Length == 0 ? "none"
                : string.Join(", ", data.modifiersOnHit.Select(m => $"{m.attribute} {m.modType} {F(m.value)} at {F(m.procChance)}%"));
            Console.WriteLine($"[Projectile] damage {F(data.damage)}, speed {F(ray.velocity)}, gravity {F(ray.gravity)}, " +
                              $"knockback {F(ray.knockbackPower)}, radius {F(ray.radius)}, bounces {ray.bounceHits} " +
                              $"(bounciness {F(ray.bounciness)}), pierce {ray.penetrationsLeft} {ray.penetrationBehavior} " +
                              $"(x{F(ray.penetrationDamageMultiplier)}), effect {ray.effect}, on hit: {mods}, " +
                              $"visuals {(visuals == null ? "none" : visuals.name)}, default bullet {ray.drawDefaultBullet}, " +
                              $"colours {(ray.hasCustomColors ? "custom" : "default")} {F3(ray.color)} core {F3(ray.coreColor)}");
            if (hitting) ProjectileSystem.Impact(data, target);
        }

        /// <summary>
        /// Health below zero prints as 0.
        /// </summary>
        private void Damaged(Unit unit, float damage, bool crit) =>
            Console.WriteLine($"[Hit] {(unit.isPlayer ? "player" : "NPC")} takes {F(damage)}{(crit ? " (critical)" : "")}, " +
                              $"health {F(Mathf.Max(0f, unit.health))}");

        private void Status()
        {
            var counter = Hud.ammoCounter;
            Console.WriteLine($"[Status] HUD ammo counter: {counter.storageText.text}, icon {counter.ammoTypeIcon.sprite?.name ?? "none"}, " +
                              $"colour {C(counter.storageText.color)}");
            var w = Held;
            Console.WriteLine(w == null ? "[Status] no gun in hand"
                : $"[Status] magazine {w.iAmmoCurrent}/{w.iAmmoMax}, reserve {Player.Stats.GetWorldResource(w.inventoryItem.UsesResource)}, " +
                  $"weapon XP {w.experience.ToString("0.##", Inv)}");
            var bag = Ui.PlayerBackpackGrid.Items.Select(kv => $"{AssetAccess.GetAsset(kv.Key).artwork.name} x{kv.Value}").ToList();
            Console.WriteLine("[Status] backpack: " + (bag.Count == 0 ? "empty" : string.Join(", ", bag)));

            var root = Hud.transform.Find("ImprovisedAmmoMenu")?.Find("Root");
            // Without the menu, or with it hidden, Status ends after the backpack line.
            if (root == null || !root.gameObject.activeSelf) return;
            // The direct children's texts in order: the first and second make the card line, the
            // third is added only while its object is active; fewer than three throw
            // IndexOutOfRangeException, which Program catches.
            var texts = Enumerable.Range(0, root.childCount).Select(root.GetChild)
                .Select(t => t.GetComponent<TMPro.TextMeshProUGUI>()).Where(t => t != null).ToList();
            Console.WriteLine($"[Menu] card {texts[0].text}: {texts[1].text}" +
                              (texts[2].gameObject.activeSelf ? $" ({texts[2].text})" : ""));
            var slots = root.Find("Slots");
            for (int i = 0; i < slots.childCount; i++)
            {
                var slot = slots.GetChild(i);
                // Hidden slots are skipped; > marks a slot whose SelectedFrame image is enabled.
                if (!slot.gameObject.activeSelf) continue;
                var icon = slot.Find("Icon").GetComponent<UnityEngine.UI.Image>();
                bool highlighted = slot.Find("SelectedFrame").GetComponent<UnityEngine.UI.Image>().enabled;
                Console.WriteLine($"[Menu] {(highlighted ? ">" : " ")} {icon.sprite?.name ?? "none"} " +
                                  slot.Find("Text").GetComponent<TMPro.TextMeshProUGUI>().text);
            }
        }

        /// <summary>
        /// Up to three decimals, trailing zeros dropped: 40 prints 40, 0.05 prints 0.05, 1.23456
        /// prints 1.235.
        /// </summary>
        private static string F(float v) => v.ToString("0.###", Inv);
        private static string F3(float3 c) => $"({F(c.x)}, {F(c.y)}, {F(c.z)})";
        private static string C(Color c) => $"({F(c.r)}, {F(c.g)}, {F(c.b)})";
    }
}
