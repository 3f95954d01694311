/*
 * Loads per-language JSON string catalogs from the app's Resources/Strings folder during
 * construction, then answers key lookups against the active locale code. Lookups fall back first
 * to the English catalog, then to the caller's fallback or the key itself. ApplyLanguage sets the
 * active code, either from an explicit language or, for System, from the current UI culture.
 * Format looks up a template and fills printf-style tokens in order using invariant culture. Each
 * language change raises notifications for the indexer and both language properties so bound text
 * refreshes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

/// <summary>
/// Resolves UI strings from Resources/Strings catalogs.
/// </summary>
public sealed class L10nService : INotifyPropertyChanged
{
    /// <summary>
    /// These codes are both the catalog file names and the dictionary keys, and they match
    /// ToLanguageCode's outputs so a resolved code can find its catalog.
    /// </summary>
    private static readonly string[] SupportedCodes =
        ["en", "zh-Hans", "zh-Hant", "ja", "ko", "de", "es", "fr", "pt-BR", "ru"];

    /// <summary>
    /// Single shared instance; the constructor is private, so all callers see the same language
    /// state. It follows SupportedCodes, which its constructor reads.
    /// </summary>
    public static L10nService Instance { get; } = new();

    private readonly Dictionary<string, Dictionary<string, string>> _catalogs = new();

    private string _resolvedCode = "en";
    private AppLanguage _language;

    public event PropertyChangedEventHandler PropertyChanged;

    private L10nService()
    {
        LoadCatalogs();
        ApplyLanguage(AppLanguage.System);
    }

    public AppLanguage CurrentLanguage => _language;

    public string ResolvedLocaleCode => _resolvedCode;

    public string this[string key] => Get(key);

    /// <summary>
    /// An empty value counts as missing, so a blank translation falls through to English. If "Save"
    /// is in neither catalog and no fallback is given, the result is "Save".
    /// </summary>
    public string Get(string key, string fallback = null)
    {
        if (_catalogs.TryGetValue(_resolvedCode, out var catalog) &&
            catalog.TryGetValue(key, out var value) &&
            !string.IsNullOrEmpty(value))
        {
            return value;
        }
        if (_catalogs.TryGetValue("en", out var en) && en.TryGetValue(key, out var enValue) &&
            !string.IsNullOrEmpty(enValue))
        {
            return enValue;
        }
        return fallback ?? key;
    }

    /// <summary>
    /// Replaces %s, %d, %f and %.Nf tokens with the arguments in order.
    /// </summary>
    public string Format(string key, params object[] args)
    {
        var template = Get(key);
        if (args.Length == 0)
        {
            return template;
        }

        var idx = 0;
        // The pattern matches %s, %d, %f and %.Nf with any number of digits N.
        return System.Text.RegularExpressions.Regex.Replace(
            template,
            @"%(?:\.\d+f|[sdf])",
            match =>
            {
                // Tokens beyond the supplied arguments are left in the text unchanged.
                if (idx >= args.Length)
                {
                    return match.Value;
                }
                var arg = args[idx++];
                // Only %.1f and %.2f get fixed decimals: 3.14159 with %.1f gives "3.1". Other %.Nf
                // tokens fall to the default arm and use ToString as is. %d rounds through
                // Convert.ToInt64, so 7.6 becomes "8". A null argument becomes 0 for numeric
                // tokens and empty text for %s.
                return match.Value switch
                {
                    "%d" => Convert.ToInt64(arg ?? 0, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                    "%.1f" => Convert.ToDouble(arg ?? 0d, CultureInfo.InvariantCulture).ToString("0.0", CultureInfo.InvariantCulture),
                    "%.2f" => Convert.ToDouble(arg ?? 0d, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture),
                    "%f" => Convert.ToDouble(arg ?? 0d, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                    _ => arg?.ToString() ?? string.Empty
                };
            });
    }

    /// <summary>
    /// Unrecognised codes parse to System, so the app then follows the system culture.
    /// </summary>
    public void SetLanguageCode(string rawCode)
    {
        ApplyLanguage(ParseLanguageCode(rawCode));
    }

    public void ApplyLanguage(AppLanguage lang)
    {
        _language = lang;
        _resolvedCode = ResolveLocaleCode(lang);
        // "Item[]" is the property name WPF watches for indexer bindings, so bindings on this[key]
        // re-read their text.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguage)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ResolvedLocaleCode)));
    }

    public static AppLanguage ParseLanguageCode(string raw)
    {
        // Null input gives a null switch value and lands on System. Matching ignores case and
        // surrounding spaces, and "pt-pt" also maps to PtBR.
        return raw?.Trim().ToLowerInvariant() switch
        {
            "zh-hans" or "zh_cn" or "zh-cn" => AppLanguage.ZhHans,
            "en-us" or "en-gb" or "en" => AppLanguage.En,
            "zh-hant" or "zh_tw" or "zh-tw" => AppLanguage.ZhHant,
            "ja-jp" or "ja" => AppLanguage.Ja,
            "ko-kr" or "ko" => AppLanguage.Ko,
            "de-ch" or "de-de" or "de-at" or "de" => AppLanguage.De,
            "es-es" or "es-mx" or "es" or "es-419" => AppLanguage.Es,
            "fr-ca" or "fr-fr" or "fr" => AppLanguage.Fr,
            "pt-br" or "pt_br" or "pt-pt" or "pt" => AppLanguage.PtBR,
            "ru-ru" or "ru" => AppLanguage.Ru,
            _ => AppLanguage.System
        };
    }

    public static string ToLanguageCode(AppLanguage lang)
    {
        return lang switch
        {
            AppLanguage.ZhHans => "zh-Hans",
            AppLanguage.En => "en",
            AppLanguage.ZhHant => "zh-Hant",
            AppLanguage.Ja => "ja",
            AppLanguage.Ko => "ko",
            AppLanguage.De => "de",
            AppLanguage.Es => "es",
            AppLanguage.Fr => "fr",
            AppLanguage.PtBR => "pt-BR",
            AppLanguage.Ru => "ru",
            _ => "system"
        };
    }

    private static string ResolveLocaleCode(AppLanguage lang)
    {
        if (lang != AppLanguage.System)
        {
            return ToLanguageCode(lang);
        }
        // For example, zh-TW yields "zh" and "zh-tw", so it resolves to "zh-Hant", while zh-CN
        // resolves to "zh-Hans". Any Portuguese culture resolves to "pt-BR", and unlisted
        // languages resolve to "en".
        var culture = CultureInfo.CurrentUICulture;
        var two = culture.TwoLetterISOLanguageName.ToLowerInvariant();
        var name = culture.Name.ToLowerInvariant();
        return two switch
        {
            "zh" => name.Contains("hant") || name.Contains("-tw") || name.Contains("-hk") || name.Contains("-mo")
                ? "zh-Hant"
                : "zh-Hans",
            "ja" => "ja",
            "ko" => "ko",
            "de" => "de",
            "es" => "es",
            "fr" => "fr",
            "pt" => "pt-BR",
            "ru" => "ru",
            _ => "en"
        };
    }

    private void LoadCatalogs()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "Resources", "Strings");
        // With no folder the catalogs stay empty, and Get returns the fallback or the key.
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (var code in SupportedCodes)
        {
            var path = Path.Combine(root, $"{code}.json");
            if (!File.Exists(path))
            {
                continue;
            }
            try
            {
                var json = File.ReadAllText(path);
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                // Empty or null results are skipped, and read or parse errors are swallowed, so
                // that language falls back to English.
                if (dict is { Count: > 0 })
                {
                    _catalogs[code] = dict;
                }
            }
            catch
            {
                // ignore malformed catalog
            }
        }
    }
}
