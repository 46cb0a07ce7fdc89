/*
 * Stand-in for the other plug-in the compat code names ("BattleImprove"): on every hit it logs a damage
 * number with its own label, the damage type and the weapon's caliber. Loaded only when the host installs it.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;

namespace BattleImprove
{
    [BepInPlugin("BattleImprove", "Battle Improvements", "1.0.0")]
    public class BattleImprovePlugin : BaseUnityPlugin
    {
        private void Awake() => Unit.Damaged += (unit, damage, source, crit) =>
            Logger.LogInfo(Patcher.TakeHitPatcher.ClientHitFeedback.DescribeDamage(
                source.sourceWeapon != null ? source.sourceWeapon.damageType : DamageTypes.None,
                source.sourceWeapon, source.melee) + " " + damage.ToString("0.#") + (crit ? "!" : ""));
    }
}

namespace BattleImprove.Patcher.TakeHitPatcher
{
    public static class ClientHitFeedback
    {
        /// <summary>"Normal 9mm": the damage type's label, then the caliber of a ranged weapon.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string DescribeDamage(DamageTypes damageType, Weapon weapon, bool melee)
        {
            var asset = AssetAccess.GetAsset(damageType);
            string label = asset != null ? asset.shortLabel : damageType.ToString();
            if (melee || weapon == null || weapon.inventoryItem == null) return label;
            return label + " " + weapon.inventoryItem.UsesResource.ToString().Replace("Resource_Ammo_", "");
        }
    }
}
