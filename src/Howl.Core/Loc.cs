/*
 * Maps message keys to user-facing texts in Russian and English. `Use` switches the active
 * language table for the whole process, and `T` looks a key up in that table. Unknown languages
 * are ignored, and unknown keys come back as the key itself, so callers always get a printable
 * string.
 */
namespace Howl.Core;

/// <summary>The service's texts for the app, in Russian (default) and English.</summary>
public static class Loc
{
    /// <summary>
    /// Both tables carry the same keys, so switching language never turns a known message into its
    /// raw key.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["ru"] = new()
        {
            ["err_update_manifest"] = "Запрос обновления не соответствует манифесту.",
            ["err_friendly_timeout"] = "Попытка подключения отменена или истекла.",
            ["err_service_busy"] = "Служба Howl занята другой командой. Повторите позже.",
            ["err_update_invalid"] = "Обновление повреждено или не соответствует версии.",
            ["err_update_download"] = "Не удалось скачать обновление.",
            ["err_update_storage"] = "Не удалось сохранить обновление на диск.",
            ["err_update_cancelled"] = "Подготовка обновления отменена.",
            ["err_update_failed"] = "Не удалось подготовить обновление."
        },
        ["en"] = new()
        {
            ["err_update_manifest"] = "The update request does not match the manifest.",
            ["err_friendly_timeout"] = "The connection attempt was cancelled or has expired.",
            ["err_service_busy"] = "The Howl service is busy with another command. Try again later.",
            ["err_update_invalid"] = "The update is damaged or does not match its version.",
            ["err_update_download"] = "The update could not be downloaded.",
            ["err_update_storage"] = "The update could not be saved to disk.",
            ["err_update_cancelled"] = "The update preparation was cancelled.",
            ["err_update_failed"] = "The update could not be prepared."
        }
    };

    /// <summary>
    /// Holds the active table, starting with Russian. `Use` swaps in a whole dictionary rather than
    /// editing one, and `volatile` makes that swap visible to `T` on other threads without taking a
    /// lock.
    /// </summary>
    private static volatile Dictionary<string, string> _current = Texts["ru"];

    /// <summary>Switches the language; an unknown one leaves the current.</summary>
    public static void Use(string lang)
    {
        // Language codes match exactly, so "en" switches while "EN" leaves the current language in
        // place.
        if (Texts.TryGetValue(lang, out var texts)) _current = texts;
    }

    /// <summary>The text for the key, or the key itself when there is none.</summary>
    public static string T(string key) => _current.TryGetValue(key, out var text) ? text : key;
}
