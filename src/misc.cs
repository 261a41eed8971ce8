/*
 * Returns the key's cleaned dialog text, or the key itself when none exists.
 */
namespace Celeste.Mod.AvaliSkin
{
    public static class Misc
    {
        public static string DialogOrKey(this string key, Language lang = null) => key.DialogCleanOrNull(lang) ?? key;
    }
}
