using System;
using System.Globalization;
using System.IO;

namespace LorlaTec.Technician;

/// <summary>
/// A language the console offers; the picker shows its name.
/// </summary>
public sealed record OblanixLanguage(string Culture, string Name)
{
    public override string ToString() => Name;
}

public static class LanguagePreferences
{
    private static readonly string PreferenceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaTec", "idioma.txt");

    public static IReadOnlyList<OblanixLanguage> Supported { get; } = [new("pt-BR", "Português (Brasil)"), new("en-US", "English")];

    /// <summary>
    /// The saved choice, else the one in the system's UI language, else Portuguese.
    /// </summary>
    public static OblanixLanguage Resolve()
    {
        var saved = File.Exists(PreferenceFile) ? File.ReadAllText(PreferenceFile).Trim() : null;
        return Supported.FirstOrDefault(language => language.Culture == saved)
            ?? Supported.FirstOrDefault(language => language.Culture[..2] == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            ?? Supported[0];
    }

    public static void ApplyCulture(OblanixLanguage language)
    {
        var culture = CultureInfo.GetCultureInfo(language.Culture);
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// Kept for the next start, which Resolve reads.
    /// </summary>
    public static void Save(OblanixLanguage language)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferenceFile)!);
        File.WriteAllText(PreferenceFile, language.Culture);
    }
}
