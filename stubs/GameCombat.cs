/*
 * Stand-in for the game's combat classes (PerfectRandom.Sulfur.Core.Weapons and .Units): guns with a
 * magazine and a reserve, projectiles handed to the renderer, units that take damage and share a kill's
 * experience among the weapons that hurt them. Not the game: only what the plug-in uses, doing the
 * game's plain work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay;
using Unity.Mathematics;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Weapons
{
    public class Holdable : MonoBehaviour
    {
        public Unit owner;
        public InventoryItem inventoryItem;
        public bool bOwnerIsNpc;
        public Animator Animator;
        public int ammoInStorage;

        /// <summary>The owner's reserve for the item's pool.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetStoredAmmo() => owner != null && inventoryItem != null ? owner.Stats.GetWorldResource(inventoryItem.UsesResource) : 0;
    }

    public class Weapon : Holdable
    {
        public int iAmmoCurrent, iAmmoMax;
        public bool isReloading;
        public float damage, critChance, experience;
        public DamageTypes damageType;

        private WorldResources Pool => inventoryItem.UsesResource;

        /// <summary>Negative: rounds leave the reserve; positive: they go back into it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ModifyStoredAmmo(int modification)
        {
            owner.Stats.ModifyWorldResource(Pool, modification);
            UpdateAmmo();
        }

        /// <summary>Fills the magazine with what the reserve holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            int n = Mathf.Min(iAmmoMax - iAmmoCurrent, GetStoredAmmo());
            if (n <= 0) return;
            isReloading = true;
            iAmmoCurrent += n;
            ModifyStoredAmmo(-n);
            isReloading = false;
            UpdateAmmo();
        }

        /// <summary>Empties the magazine into the reserve.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReclaimAmmoToStorage()
        {
            if (iAmmoCurrent > 0) ModifyStoredAmmo(iAmmoCurrent);
            iAmmoCurrent = 0;
            UpdateAmmo();
        }

        /// <summary>One round leaves the magazine as a projectile carrying the shot's damage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shoot()
        {
            if (iAmmoCurrent <= 0) return;
            iAmmoCurrent--;
            var data = new ProjectileData { sourceWeapon = this, damage = GetDamage(), modifiersOnHit = new ModifierList(4) };
            var ray = new ProjectileRay
            {
                velocity = 300f, knockbackPower = 1f, radius = 0.05f, penetrationDamageMultiplier = 0.5f,
                drawDefaultBullet = true, color = new float3(1f, 0.9f, 0.6f), coreColor = new float3(1f, 1f, 1f)
            };
            ProjectileSystem.StartProjectile(ray, data, null);
            if (inventoryItem != null) inventoryItem.currentAmmo = iAmmoCurrent;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDamage() => damage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUnselected()
        {
            isReloading = false;
            gameObject.SetActive(false);
        }

        public void OnSelected()
        {
            gameObject.SetActive(true);
            UpdateAmmo();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddExperience(float experienceIncrease) => experience += experienceIncrease;

        /// <summary>The item keeps the magazine count; the held gun's reserve goes to the HUD counter.</summary>
        public void UpdateAmmo()
        {
            if (inventoryItem != null) inventoryItem.currentAmmo = iAmmoCurrent;
            var manager = StaticInstance<GameManager>.Instance;
            var hud = UnityEngine.Object.FindAnyObjectByType<PlayerHUD>(FindObjectsInactive.Exclude);
            if (manager != null && manager.EquipmentManager.CurrentHoldable == this && hud != null) hud.ShowAmmo(this);
        }
    }

    public enum ProjectileEffect
    {
        NONE, Poison, Fire, Frost, Stun, Fear, Blind, Root, Wet, Oil, Charm, Electricity, Petrification
    }

    public enum PenetrationBehavior { NONE, FIXED_COUNT, INFINITE }

    public struct ProjectileRay
    {
        public const float GRAVITY = 9.81f;
        public float velocity, gravity, knockbackPower, radius, bounciness, penetrationDamageMultiplier;
        public int bounceHits, penetrationsLeft;
        public PenetrationBehavior penetrationBehavior;
        public ProjectileEffect effect;
        public bool drawDefaultBullet, hasCustomColors;
        public float3 color, coreColor;
    }

    /// <summary>On-hit modifiers, up to a fixed capacity.</summary>
    public class ModifierList : IEnumerable<ModifierData>
    {
        private readonly List<ModifierData> items = new List<ModifierData>();
        public ModifierList(int capacity) { Capacity = capacity; }
        public int Capacity { get; }
        public int Length => items.Count;

        public void Add(ModifierData modifier)
        {
            if (Length >= Capacity) throw new InvalidOperationException("modifier list is full");
            items.Add(modifier);
        }

        public IEnumerator<ModifierData> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct ProjectileData
    {
        public Weapon sourceWeapon;
        public float damage;
        public ModifierList modifiersOnHit;
    }

    public class ProjectileCustomVisuals : UnityEngine.Object { }

    public class ProjectileEffectDefinition
    {
        public ProjectileEffect effect;
        public void ApplyToProjectile(ref ProjectileRay projState, ref ProjectileData projData) => projState.effect = effect;
    }

    public static class ProjectileSystem
    {
        /// <summary>The renderer: told of each projectile launched.</summary>
        public static event Action<ProjectileRay, ProjectileData, ProjectileCustomVisuals> Started;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartProjectile(ProjectileRay projState, ProjectileData projData, ProjectileCustomVisuals customVisualsPrefab) =>
            Started?.Invoke(projState, projData, customVisualsPrefab);

        /// <summary>The projectile hits a unit with the shot's damage and its weapon's crit chance.</summary>
        public static void Impact(ProjectileData projData, Unit target)
        {
            var w = projData.sourceWeapon;
            target.ReceiveDamage(projData.damage, new DamageSourceData
            {
                sourceWeapon = w, isPlayer = w != null && w.owner != null && w.owner.isPlayer,
                critChance = w != null ? w.critChance : 0f
            }, default, null);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.Units
{
    public struct DamageSourceData
    {
        public Weapon sourceWeapon;
        public bool isPlayer, melee;
        public float critChance;
    }

    public class UnitStats
    {
        public readonly Dictionary<WorldResources, int> resources = new Dictionary<WorldResources, int>();
        public int GetWorldResource(WorldResources resource) => resources.TryGetValue(resource, out var n) ? n : 0;
        public void ModifyWorldResource(WorldResources resource, int amount) =>
            resources[resource] = Math.Max(0, GetWorldResource(resource) + amount);
    }

    public class UnitSO : UnityEngine.Object
    {
        public float experience = 100f;
    }

    public class Unit : MonoBehaviour
    {
        private static readonly System.Random dice = new System.Random();
        /// <summary>Hit feedback: the unit, the damage dealt, its source and whether it crit.</summary>
        public static event Action<Unit, float, DamageSourceData, bool> Damaged;

        public bool isPlayer;
        public float health = 1000f;
        public UnitStats Stats { get; } = new UnitStats();
        public bool IsAlive => health > 0f;

        /// <summary>A crit, rolled against the source's crit chance, doubles the damage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveDamage(float damage, DamageSourceData sourceData, Hitmesh.Data hitData, Vector3? hitPoint)
        {
            if (!IsAlive) return;
            bool crit = dice.NextDouble() < sourceData.critChance;
            if (crit) damage *= 2f;
            health -= damage;
            Damaged?.Invoke(this, damage, sourceData, crit);
            if (!(this is Npc npc)) return;
            if (sourceData.sourceWeapon != null) npc.RegisterExpAttributionDamage(sourceData.sourceWeapon, damage);
            if (!IsAlive) npc.Die();
        }
    }

    public class Npc : Unit
    {
        public UnitSO unitSO;
        private readonly Dictionary<Weapon, float> attribution = new Dictionary<Weapon, float>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterExpAttributionDamage(Weapon weapon, float damage) =>
            attribution[weapon] = (attribution.TryGetValue(weapon, out var d) ? d : 0f) + damage;

        /// <summary>The kill's experience, shared among the weapons by the damage each dealt.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DistributeExperience()
        {
            float total = attribution.Values.Sum();
            if (total > 0f)
                foreach (var kv in attribution.ToList())
                    kv.Key.AddExperience(unitSO.experience * kv.Value / total);
            attribution.Clear();
        }

        public void Die()
        {
            health = 0f;
            DistributeExperience();
            Destroy(gameObject);
        }
    }
}
