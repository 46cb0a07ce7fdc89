/*
 * Stand-in for the game's own classes (PerfectRandom.Sulfur.*): items and their assets, the backpack,
 * the equipment, the player's records and save file, the HUD, the input reader, the sound bank and
 * alerts. Not the game: only the members the plug-in uses, doing the game's plain work so that each
 * patch has something to change. Weapons, projectiles and units are in GameCombat.cs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PerfectRandom.Sulfur.Core
{
    public struct ItemId : IEquatable<ItemId>
    {
        public int value;
        public ItemId(int value) { this.value = value; }
        public bool IsValid => value > 0;
        public bool Equals(ItemId other) => value == other.value;
        public override bool Equals(object o) => o is ItemId other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(ItemId a, ItemId b) => a.value == b.value;
        public static bool operator !=(ItemId a, ItemId b) => a.value != b.value;
    }

    /// <summary>An id for the gun, each pool's own round and each item of the default ammo table.</summary>
    public static class ItemIds
    {
        private static int next;
        private static ItemId Next() => new ItemId(++next);

        public static readonly ItemId Weapon_Pistol = Next(),
            Ammo_9mm = Next(), Ammo_556 = Next(), Ammo_762 = Next(), Ammo_12Ga = Next(), Ammo_50BMG = Next(),
            Item_Stick = Next(), Item_Rock = Next(), Item_Bone = Next(), Item_VelvetBell = Next(), Item_Rodsopp = Next(),
            Item_Cactus = Next(), Item_SwingDing = Next(), Item_Potato = Next(), Item_Salt = Next(), Item_Flour = Next(),
            Item_Peanut = Next(), Item_PineNut = Next(), Item_Hazelnut = Next(), Item_Walnut = Next(), Item_Berries = Next(),
            Item_Snail = Next(), Item_Worm = Next(), Item_KarlOskar = Next(), Item_ChickenLeg = Next(),
            Item_ChickenNashvilleHot = Next(), Item_Paper = Next(), Item_Sawdust = Next(), Item_Rubber = Next(),
            Item_MetalScrap = Next(), Item_BananaPeel = Next(), Item_BlackPepper = Next(), Item_Rice = Next(),
            Item_Seaweed = Next(), Item_FalseSulfcap = Next(), Item_FatbergChunk = Next(), Item_Egg = Next(),
            Item_KidneyStone = Next(), Item_Herb = Next(), Item_FrogLeg = Next(), Item_Butter = Next(), Item_Bark = Next(),
            Item_Toiletpaper = Next(), Item_CottonSwab = Next(), Item_Svinto = Next(), Item_MicrofiberDishCloth = Next(),
            Item_GreenGlob = Next(), Item_Beans = Next(), Item_UsedRubber = Next(), Item_MycotaSquamata = Next(),
            Item_RobotFlesh = Next(), Item_RobotPlate = Next(), Item_RobotJoint = Next(), Item_RobotHydraul = Next(),
            Item_RobotControlUnit = Next(), Item_GoblinSkin = Next(), Item_GoblinEye = Next(), Item_DogSkin = Next(),
            Item_Intestines = Next(), Item_Spleen = Next(), Item_DogFlesh = Next(), Item_GoblinFlesh = Next(),
            Item_HumanSkin = Next(), Item_HumanFlesh = Next(), Item_Lung = Next(), Item_Thyroid = Next(), Item_Liver = Next(),
            Item_Tongue = Next(), Item_Kidney = Next(), Item_Bladder = Next(), Item_Pancreas = Next(),
            Item_HumanEye = Next(), Item_Brain = Next(), Item_Heart = Next();
    }

    /// <summary>The game's asset lookups, made once per key.</summary>
    public static class AssetAccess
    {
        private static Dictionary<ItemId, ItemDefinition> items;
        private static readonly Dictionary<ItemAttributes, AttributeDefinition> attributes = new Dictionary<ItemAttributes, AttributeDefinition>();
        private static readonly Dictionary<WorldResources, WorldResource> resources = new Dictionary<WorldResources, WorldResource>();

        public static ItemDefinition GetAsset(ItemId id)
        {
            if (items == null)
                items = typeof(ItemIds).GetFields(BindingFlags.Public | BindingFlags.Static)
                    .ToDictionary(f => (ItemId)f.GetValue(null), f => new ItemDefinition(f.Name, (ItemId)f.GetValue(null)));
            return items.TryGetValue(id, out var d) ? d : null;
        }

        /// <summary>ProjectileApplyX carries effect X and an on-hit StatusX modifier; a *Visuals attribute
        /// and glitteringPouch carry custom projectile visuals.</summary>
        public static AttributeDefinition GetAsset(ItemAttributes attribute)
        {
            if (attribute == 0) return null;
            if (attributes.TryGetValue(attribute, out var a)) return a;
            string name = attribute.ToString();
            a = new AttributeDefinition { name = name };
            if (name.StartsWith("ProjectileApply"))
            {
                string effect = name.Substring("ProjectileApply".Length);
                a.projEffectDefinition = new ProjectileEffectDefinition
                    { effect = (ProjectileEffect)Enum.Parse(typeof(ProjectileEffect), effect) };
                a.applyAttributeModifier = new ModifierData
                {
                    attribute = (ItemAttributes)Enum.Parse(typeof(ItemAttributes), "Status" + effect),
                    modType = ModifierType.Additive, value = 1f, procChance = 100f
                };
            }
            else if (name.EndsWith("Visuals") || attribute == ItemAttributes.glitteringPouch)
                a.customVisualsPrefab = new ProjectileCustomVisuals { name = name.Replace("Visuals", "") };
            return attributes[attribute] = a;
        }

        public static DamageTypeDefinition GetAsset(DamageTypes damageType) =>
            damageType == DamageTypes.None ? null : new DamageTypeDefinition { shortLabel = damageType.ToString() };

        public static WorldResource GetAsset(WorldResources resource)
        {
            if (resource == 0) return null;
            if (!resources.TryGetValue(resource, out var r))
                resources[resource] = r = new WorldResource { icon = new Sprite { name = resource.ToString() } };
            return r;
        }
    }

    public abstract class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public enum UISounds { SliderTick = 1, UpgradeUnlock = 2, ButtonConfirm = 3, error = 29 }

    public class SoundBankUI : StaticInstance<SoundBankUI>
    {
        public void PlayClip(UISounds clip) => Console.WriteLine("[Sound] " + clip);
    }

    public static class SulfurConstants
    {
        public static readonly Color COLOR_SulfurYellow = new Color(1f, 0.84f, 0.25f, 1f);
    }

    public static class GlobalSettings
    {
        public static class Debug
        {
            public static bool KeepInventoryOnDeath;
        }
    }

    /// <summary>The save: the player's records, equipment, backpack and resources, as one JSON file.</summary>
    public class SulfurSaveState
    {
        public static SulfurSaveState active = new SulfurSaveState();
        /// <summary>Set by the host.</summary>
        public static string FilePath = "save.json";

        public Dictionary<string, int> PLAYER_RECORDS = new Dictionary<string, int>();
        public List<InventoryData> equipment = new List<InventoryData>();
        public Dictionary<int, int> backpack = new Dictionary<int, int>();
        public Dictionary<WorldResources, int> resources = new Dictionary<WorldResources, int>();

        public void Write() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));

        public static SulfurSaveState Read() => File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<SulfurSaveState>(File.ReadAllText(FilePath))
            : new SulfurSaveState();
    }

    public class GameManager : StaticInstance<GameManager>
    {
        public EquipmentManager EquipmentManager { get; private set; }
        /// <summary>Set by the host.</summary>
        public Unit PlayerUnit;

        protected override void Awake()
        {
            base.Awake();
            EquipmentManager = gameObject.AddComponent<EquipmentManager>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveInventoryData()
        {
            var s = SulfurSaveState.active;
            s.equipment = EquipmentManager.instancedItems.Keys.Select(item =>
            {
                var d = item.GetSerialized();
                d.slot = item.paperdollSlot.exactSlot;
                return d;
            }).ToList();
            s.backpack = UIManager.Instance.PlayerBackpackGrid.Items.ToDictionary(kv => kv.Key.value, kv => kv.Value);
            s.resources = new Dictionary<WorldResources, int>(PlayerUnit.Stats.resources);
            s.Write();
        }

        /// <summary>Re-seats the saved equipment, refills the backpack and resources from the active save, then refreshes the HUD.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadEquipmentData()
        {
            var s = SulfurSaveState.active;
            EquipmentManager.Clear();
            foreach (var d in s.equipment)
                EquipmentManager.AddUsableToHands(InventoryItem.Create(AssetAccess.GetAsset(new ItemId(d.itemId)), d.currentAmmo), d.slot);
            var bag = UIManager.Instance.PlayerBackpackGrid;
            bag.Clear();
            foreach (var kv in s.backpack) bag.AddItem(AssetAccess.GetAsset(new ItemId(kv.Key)), kv.Value);
            PlayerUnit.Stats.resources.Clear();
            foreach (var kv in s.resources) PlayerUnit.Stats.resources[kv.Key] = kv.Value;
            (EquipmentManager.CurrentHoldable as Weapon)?.UpdateAmmo();
        }

        /// <summary>Death: the equipment, the backpack and the resources are lost.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearPlayerInventoryAndResources()
        {
            if (GlobalSettings.Debug.KeepInventoryOnDeath) return;
            EquipmentManager.Clear();
            UIManager.Instance.PlayerBackpackGrid.Clear();
            PlayerUnit.Stats.resources.Clear();
        }
    }

    /// <summary>What lies loose in the level: items dropped by the player.</summary>
    public class LootManager : StaticInstance<LootManager>
    {
        public readonly List<InventoryItem> worldItems = new List<InventoryItem>();

        /// <summary>The level ends: what lies in it is gone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearAllResources()
        {
            foreach (var item in worldItems) UnityEngine.Object.Destroy(item.gameObject);
            worldItems.Clear();
        }
    }

    public class HitShape
    {
        public List<ItemDefinition> organItems = new List<ItemDefinition>();
    }

    public class Hitmesh : MonoBehaviour
    {
        public struct Data { public int shapeIndex; }
        public List<HitShape> hitShapes = new List<HitShape>();
        public List<ItemId> organItemsOnDisable = new List<ItemId>();
    }
}

namespace PerfectRandom.Sulfur.Core.Stats
{
    public enum WorldResources
    {
        None = 0, Resource_Ammo_9mm = 1, Resource_Ammo_556 = 2, Resource_Ammo_762 = 3, Resource_Ammo_12Ga = 4,
        Resource_Ammo_50BMG = 5
    }

    public enum ItemAttributes
    {
        None = 0,
        ProjectileApplyPoison = 1, ProjectileApplyFire, ProjectileApplyFrost, ProjectileApplyStun, ProjectileApplyFear,
        ProjectileApplyBlind, ProjectileApplyRoot, ProjectileApplyWet, ProjectileApplyOil, ProjectileApplyCharm,
        ProjectileApplyElectricity, ProjectileApplyPetrification,
        StatusPoison = 21, StatusFire, StatusFrost, StatusStun, StatusFear, StatusBlind, StatusRoot, StatusWet, StatusOil,
        StatusCharm, StatusElectricity, StatusPetrification,
        glitteringPouch = 50,
        ArrowVisuals = 99, SludgeVisuals = 100, SnowballVisuals = 120, MudBallVisuals = 121
    }

    public enum DamageTypes { None = 0, Normal, Slug, Fire, Energy }
    public enum ModifierType { Additive, Multiplicative }

    public class ModifierData
    {
        public ItemAttributes attribute;
        public ModifierType modType;
        public float value;
        public float procChance;
    }

    public class AttributeDefinition
    {
        public string name;
        public ProjectileEffectDefinition projEffectDefinition;
        public ModifierData applyAttributeModifier;
        public ProjectileCustomVisuals customVisualsPrefab;
    }

    public class DamageTypeDefinition
    {
        public string shortLabel;
    }

    public class WorldResource
    {
        public Sprite icon;
    }
}

namespace PerfectRandom.Sulfur.Core.Items
{
    public enum InventorySlot { None = 0, Weapon1, Weapon2, Weapon3 }

    public class ItemDefinition
    {
        public ItemId id;
        public Sprite artwork;
        public string LocalizedDisplayName { get; }
        // a gun's own stats
        public WorldResources usesResource;
        public int magazineSize;
        public float damage, critChance;
        public DamageTypes damageType;

        /// <summary>"Item_VelvetBell" is shown as "Velvet Bell"; the artwork is a blank sprite of that name.</summary>
        public ItemDefinition(string name, ItemId id)
        {
            this.id = id;
            artwork = new Sprite { name = name };
            LocalizedDisplayName = Regex.Replace(name.Substring(name.IndexOf('_') + 1), "(?<=[a-z])(?=[A-Z])", " ");
            if (name != nameof(ItemIds.Weapon_Pistol)) return;
            usesResource = WorldResources.Resource_Ammo_9mm;
            magazineSize = 12;
            damage = 40f;
            critChance = 0.05f;
            damageType = DamageTypes.Normal;
        }
    }

    public class InventoryData
    {
        public int itemId;
        public InventorySlot slot;
        public int currentAmmo;
    }

    public class PaperdollSlot
    {
        public InventorySlot exactSlot;
        public bool lockedSlot;
    }

    public class ServiceStation
    {
        public bool DisableItemDrop;
    }

    public class InventoryUI
    {
        public ServiceStation CurrentServiceStation;
    }

    /// <summary>The backpack: a count per item.</summary>
    public class ItemGrid
    {
        private readonly Dictionary<ItemId, int> counts = new Dictionary<ItemId, int>();
        public IEnumerable<KeyValuePair<ItemId, int>> Items => counts;
        public int ItemCount(ItemId id) => counts.TryGetValue(id, out var n) ? n : 0;
        public void AddItem(ItemDefinition item, int count) => counts[item.id] = ItemCount(item.id) + count;

        public void RemoveItem(ItemDefinition item, string reason, int count)
        {
            int left = ItemCount(item.id) - count;
            if (left > 0) counts[item.id] = left; else counts.Remove(item.id);
        }

        public void Clear() => counts.Clear();
    }

    public class InventoryItem : MonoBehaviour
    {
        public ItemDefinition itemDefinition;
        public int currentAmmo;
        public PaperdollSlot paperdollSlot;
        public InventoryUI inventoryUI;
        public bool OwnedByPlayer = true;
        public WorldResources UsesResource => itemDefinition != null ? itemDefinition.usesResource : 0;

        public static InventoryItem Create(ItemDefinition definition, int ammo)
        {
            var item = new GameObject(definition.artwork.name).AddComponent<InventoryItem>();
            item.itemDefinition = definition;
            item.currentAmmo = ammo;
            return item;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InventoryData GetSerialized() => new InventoryData { itemId = itemDefinition.id.value, currentAmmo = currentAmmo };

        /// <summary>Taken from the player by the world (stolen, dissolved...).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetRemovedByExternalFactor()
        {
            StaticInstance<GameManager>.Instance.EquipmentManager.Remove(this);
            OwnedByPlayer = false;
        }

        /// <summary>Dropped into the level with its ammo, unless the slot or a service station holds it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropFromPlayer()
        {
            if (!OwnedByPlayer || (paperdollSlot != null && paperdollSlot.lockedSlot)) return;
            if (inventoryUI?.CurrentServiceStation != null && inventoryUI.CurrentServiceStation.DisableItemDrop) return;
            StaticInstance<GameManager>.Instance.EquipmentManager.Remove(this);
            OwnedByPlayer = false;
            StaticInstance<LootManager>.Instance.worldItems.Add(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            var manager = StaticInstance<GameManager>.Instance;
            if (manager != null) manager.EquipmentManager.Remove(this);
        }
    }

    public class EquipmentManager : MonoBehaviour
    {
        /// <summary>Each equipped item and the live weapon made of it.</summary>
        public readonly Dictionary<InventoryItem, GameObject> instancedItems = new Dictionary<InventoryItem, GameObject>();
        public Holdable CurrentHoldable { get; private set; }

        /// <summary>Seats a gun in a paperdoll slot: its live weapon is made, and held when the hands are free.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddUsableToHands(InventoryItem inventoryItem, InventorySlot slot)
        {
            var def = inventoryItem.itemDefinition;
            var go = new GameObject(def.artwork.name);
            go.AddComponent<Animator>();
            var w = go.AddComponent<Weapon>();
            w.Animator = go.GetComponent<Animator>();
            w.owner = StaticInstance<GameManager>.Instance.PlayerUnit;
            w.inventoryItem = inventoryItem;
            w.iAmmoMax = def.magazineSize;
            w.iAmmoCurrent = inventoryItem.currentAmmo;
            w.damage = def.damage;
            w.critChance = def.critChance;
            w.damageType = def.damageType;
            inventoryItem.paperdollSlot = new PaperdollSlot { exactSlot = slot };
            instancedItems[inventoryItem] = go;
            if (CurrentHoldable == null) Hold(w);
            else go.SetActive(false);
        }

        public GameObject GetInstancedInventoryItem(InventoryItem item) =>
            instancedItems.TryGetValue(item, out var go) ? go : null;

        public void Hold(Holdable holdable)
        {
            if (CurrentHoldable is Weapon old && old != null) old.OnUnselected();
            CurrentHoldable = holdable;
            if (holdable is Weapon w) w.OnSelected();
        }

        /// <summary>The next (+1) or previous (-1) equipped weapon.</summary>
        public void SelectNext(int direction)
        {
            var held = instancedItems.Values.Select(go => go.GetComponent<Holdable>()).ToList();
            if (held.Count == 0) return;
            int i = held.IndexOf(CurrentHoldable);
            Hold(held[((i + direction) % held.Count + held.Count) % held.Count]);
        }

        /// <summary>The item leaves the paperdoll and its live weapon is destroyed.</summary>
        public void Remove(InventoryItem item)
        {
            if (!instancedItems.TryGetValue(item, out var go)) return;
            if (CurrentHoldable != null && CurrentHoldable.inventoryItem == item) Hold(null);
            instancedItems.Remove(item);
            item.paperdollSlot = null;
            UnityEngine.Object.Destroy(go);
        }

        public void Clear()
        {
            foreach (var item in instancedItems.Keys.ToList()) UnityEngine.Object.Destroy(item.gameObject);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.UI
{
    public class UIManager : StaticInstance<UIManager>
    {
        public ItemGrid PlayerBackpackGrid;
        public void ShowSmallAlert(string text, float duration) => Console.WriteLine("[Alert] " + text);
    }

    /// <summary>The HUD's reserve count with the round's icon; it skips refreshes that change nothing.</summary>
    public class AmmoCounter : MonoBehaviour
    {
        public TextMeshProUGUI storageText;
        public Image ammoTypeIcon;
        public WorldResources lastAmmoResource;
        public int lastStorageAmount = -1;

        public void SetAmmoResource(WorldResources resource)
        {
            if (resource == lastAmmoResource) return;
            lastAmmoResource = resource;
            ammoTypeIcon.sprite = AssetAccess.GetAsset(resource)?.icon;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetStorageAmount(int amount)
        {
            if (amount == lastStorageAmount) return;
            lastStorageAmount = amount;
            storageText.text = amount.ToString();
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Input
{
    public class InputReader : MonoBehaviour
    {
        public float mouseScrollMultiplier = 1f;

        /// <summary>The wheel switches weapons: up to the previous, down to the next.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectByScroll(InputAction.CallbackContext context)
        {
            float y = context.ReadValue<Vector2>().y * mouseScrollMultiplier;
            if (y != 0f) StaticInstance<GameManager>.Instance.EquipmentManager.SelectNext(y > 0f ? -1 : 1);
        }
    }
}

namespace PerfectRandom.Sulfur.Gameplay
{
    /// <summary>The HUD as its prefab comes: the ammo counter, a gadget slot with its selection frame,
    /// the consumable tooltip and the coloured texts.</summary>
    public class PlayerHUD : MonoBehaviour
    {
        public AmmoCounter ammoCounter;
        public Image gadget0Icon;
        public Image consumableTooltipBg;
        public TextMeshProUGUI consumableTooltipText;
        public TextMeshProUGUI[] colorTextElements;
        public Color _lastHUDColor = SulfurConstants.COLOR_SulfurYellow;

        private void Awake()
        {
            ammoCounter = Part<AmmoCounter>(transform, "AmmoCounter");
            ammoCounter.ammoTypeIcon = Part<Image>(ammoCounter.transform, "AmmoIcon");
            ammoCounter.storageText = Part<TextMeshProUGUI>(ammoCounter.transform, "StorageText");
            ammoCounter.storageText.color = new Color(0.9f, 0.9f, 0.9f, 1f);
            var slot = Part<Image>(transform, "Gadget0");
            slot.sprite = new Sprite { name = "GadgetSlot" };
            gadget0Icon = Part<Image>(slot.transform, "Icon");
            Part<Image>(slot.transform, "SelectedFrame").sprite = new Sprite { name = "SelectedFrame" };
            consumableTooltipBg = Part<Image>(transform, "TooltipBg");
            consumableTooltipBg.sprite = new Sprite { name = "TooltipPanel" };
            consumableTooltipText = Part<TextMeshProUGUI>(transform, "TooltipText");
            consumableTooltipText.font = new TMP_FontAsset { name = "HudFont" };
            colorTextElements = new[] { Part<TextMeshProUGUI>(transform, "ColorText") };
            colorTextElements[0].color = _lastHUDColor;
        }

        /// <summary>Each frame the counter shows the held gun's reserve.</summary>
        private void Update()
        {
            var manager = StaticInstance<GameManager>.Instance;
            if (manager != null && manager.EquipmentManager.CurrentHoldable is Weapon gun && gun.inventoryItem != null) ShowAmmo(gun);
        }

        public void ShowAmmo(Weapon gun)
        {
            ammoCounter.SetAmmoResource(gun.inventoryItem.UsesResource);
            ammoCounter.SetStorageAmount(gun.GetStoredAmmo());
        }

        private static T Part<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }
    }
}
