using torvebex.Properties;

namespace torvebex.Utils
{
    /// <summary>
    /// Reads a translated text by its resource name, in the current UI language.
    /// </summary>
    public static class TranslationHelper
    {
        /// <summary>
        /// Gives the key itself when no resource has that name, so a missing text still shows something.
        /// </summary>
        public static string GetTranslation(string key)
        {
            return Resources.ResourceManager.GetString(key, Resources.Culture) ?? key;
        }
    }
}
