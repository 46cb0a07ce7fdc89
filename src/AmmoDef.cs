/*
 * Holds one ammo type's settings as read from JSON, with defaults for the fields the JSON leaves
 * out, plus resolved values that are kept off serialization and filled in elsewhere.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using UnityEngine;

namespace ImprovisedAmmo
{
    // one craftable ammo type
    public class AmmoDef
    {
        /// <summary>
        /// Also the display name the menu shows when Id resolves to no item definition.
        /// </summary>
        public string Item;
        public int Rounds = 10;

        /// <summary>
        /// Default when the JSON omits it.
        /// </summary>
        public float Damage = 0.5f;
        public float Speed = 1f;
        public float Gravity;
        public int Bounces;
        public int Pierce;
        public float Knockback = 1f;
        public float Size = 1f;

        public string OnHit;
        public float OnHitChance;
        public float OnHitStrength = 1f;

        public string Visual;
        public string Tint;
        public bool Auto = true;

        public float Xp = 1f;

        public List<string> Pools;
        public bool Kin;

        // not read from json
        [JsonIgnore] public ItemId Id;
        [JsonIgnore] public ItemAttributes OnHitAttr;
        [JsonIgnore] public ItemAttributes VisualAttr;
        [JsonIgnore] public Color? TintColor;
        [JsonIgnore] public HashSet<WorldResources> PoolSet;
    }
}
