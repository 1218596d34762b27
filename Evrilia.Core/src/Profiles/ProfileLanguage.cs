using System.Globalization;

namespace Evrilia.Core.Profiles;

/// <summary>
/// The language a profile is shown in. <c>"system"</c> defers to whatever language the OS is set to.
/// </summary>
public static class ProfileLanguage
{
    public static string Normalize(string? choice) =>
        choice is "en" or "ja" or "zh-CN" or "zh-TW" ? choice : "system";

    public static string Resolve(string? choice, CultureInfo systemCulture)
    {
        // Anything unrecognised, null included, is treated as "system" and so follows the OS
        // language.
        var normal = Normalize(choice);
        if (normal != "system") return normal;

        // Any language besides Japanese and Chinese falls back to English.
        return systemCulture.TwoLetterISOLanguageName switch
        {
            "ja" => "ja",
            "zh" => Chinese(systemCulture.Name),
            _ => "en",
        };
    }

    // Uses the culture's own words for the script and region rather than a mapping table: there are
    // far more BCP-47 tags than there are languages, and the platform already spells them.
    private static string Chinese(string name)
    {
        // "zh-Hant-HK" splits into zh, Hant, HK; the explicit script wins before any region is
        // looked at.
        var parts = name.Split('-');
        if (parts.Contains("Hant", StringComparer.OrdinalIgnoreCase)) return "zh-TW";
        if (parts.Contains("Hans", StringComparer.OrdinalIgnoreCase)) return "zh-CN";
        // With no script, Taiwan, Hong Kong and Macau map to zh-TW; every other region, or none,
        // maps to zh-CN.
        return parts.Any(part => part is "TW" or "HK" or "MO") ? "zh-TW" : "zh-CN";
    }
}
