/*
 * Stand-in for I2 Localization: the game's current language, which the host sets.
 */
namespace I2.Loc
{
    public static class LocalizationManager
    {
        public static string CurrentLanguage { get; set; } = "English";
    }
}
