/*
 * Supplies the mod's interface text from a table built into the code that pairs English and French
 * wording. French is used whenever the game's current I2 Localization language name starts with
 * "Fran", otherwise English. Get looks up a key and Format fills its placeholders with
 * string.Format.
 */
using System;
using System.Collections.Generic;
using I2.Loc;

namespace ImprovisedAmmo
{
    ///The mod's own words, chosen at display time rather than kept in the localization tables. English, then
    ///French where the game is set to French.
    internal static class L
    {
        /// <summary>
        /// Placeholders {0} and {1} are filled by Format from the caller's arguments, so a text in
        /// either language that uses more placeholders than the caller passes makes string.Format
        /// throw.
        /// </summary>
        private static readonly Dictionary<string, (string en, string fr)> Strings = new()
        {
            //alerts and the ammo card
            ["alert.regular"] = ("Regular ammo", "Munitions normales"),
            ["alert.none"] = ("Nothing to improvise ammo with", "Rien pour improviser des munitions"),
            ["alert.improvised"] = ("Improvised:", "Improvisé :"),
            ["info.stats"] = ("{0} per item · {1}% dmg", "{0} par objet · {1} % dégâts"),
            ["info.statsInv"] = ("1 round per {0} items · {1}% dmg", "1 balle pour {0} objets · {1} % dégâts"),
            //the ammo menu
            ["menu.title"] = ("AMMO", "MUNITIONS"),
            ["menu.position"] = ("{0} / {1}", "{0} / {1}"),
            ["menu.regular.hint"] = ("The weapon's own ammo. Wheel to pick, release to load.",
                "Les munitions de l'arme. Molette pour choisir, relâche pour charger."),
            //the effect words
            ["fx.ProjectileApplyPoison"] = ("poison", "poison"),
            ["fx.ProjectileApplyFire"] = ("burn", "brûlure"),
            ["fx.ProjectileApplyFrost"] = ("freeze", "gel"),
            ["fx.ProjectileApplyStun"] = ("stun", "étourdit"),
            ["fx.ProjectileApplyFear"] = ("fear", "effraie"),
            ["fx.ProjectileApplyBlind"] = ("blind", "aveugle"),
            ["fx.ProjectileApplyRoot"] = ("root", "immobilise"),
            ["fx.ProjectileApplyWet"] = ("wet", "mouille"),
            ["fx.ProjectileApplyOil"] = ("oily", "huile"),
            ["fx.ProjectileApplyCharm"] = ("charm", "charme"),
            ["fx.ProjectileApplyElectricity"] = ("shock", "électrocute"),
            ["fx.ProjectileApplyPetrification"] = ("petrify", "pétrifie"),
            ["fx.knockback"] = ("knockback", "repousse"),
            ["fx.bounce"] = ("ricochets", "ricoche"),
            ["fx.pierce"] = ("pierces", "transperce"),
            ["fx.arc"] = ("arcs", "en cloche"),
            ["fx.kin"] = ("crits its own kind", "critique sur son espèce"),
            ["info.xp"] = ("{0}% XP", "{0} % XP"),
        };

        private static bool French
        {
            get
            {
                // A null language counts as an empty name, which is not French.
                string lang = LocalizationManager.CurrentLanguage ?? "";
                return lang.StartsWith("French") || lang.StartsWith("Fran");
            }
        }

        /// <summary>
        /// An unknown key comes back as the key itself, and a null French text falls back to
        /// English, so a missing entry shows its key instead of failing.
        /// </summary>
        public static string Get(string key) =>
            Strings.TryGetValue(key, out var s) ? (French && s.fr != null ? s.fr : s.en) : key;

        /// <summary>
        /// string.Format is called without a format provider, so numbers follow the current
        /// culture, and a FormatException is thrown when there are fewer arguments than
        /// placeholders.
        /// </summary>
        public static string Format(string key, params object[] args) => string.Format(Get(key), args);
    }
}
