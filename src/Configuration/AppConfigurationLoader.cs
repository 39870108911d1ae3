/*
 * Reads an AppConfiguration from a .env file and rewrites one flag in an INI file. Load parses the
 * .env without setting process environment variables. It requires five keys to be non-blank and
 * defaults the other four: strings to empty, flags to false. SaveAttachmentAllowed changes only
 * the AttachmentAllowed line of the [KSeF] section and writes every line back. The two methods
 * share no state.
 */
using DotNetEnv;

namespace KsefAPI.Configuration;

/// <summary>
/// Reads AppConfiguration from a .env file whose keys are the record's property names, and keeps
/// the attachment permission in the INI file that ApiConnectorPath names.
/// </summary>
public static class AppConfigurationLoader
{
    private const string IniSection = "[KSeF]";
    private const string AttachmentAllowedKey = "AttachmentAllowed";

    public static AppConfiguration Load(string envPath)
    {
        if (!File.Exists(envPath))
            throw new FileNotFoundException($"Nie znaleziono pliku konfiguracyjnego: {envPath}", envPath);

        // A key may appear more than once; grouping by key and taking Last makes the final
        // occurrence win and keeps ToDictionary from throwing on duplicates.
        var values = Env.NoEnvVars().Load(envPath)
            .GroupBy(pair => pair.Key)
            .ToDictionary(group => group.Key, group => group.Last().Value);

        // A key that is absent, empty or whitespace-only stops Load with an exception naming both
        // key and file; a value that passes is returned untrimmed.
        string Required(string key) =>
            values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : throw new InvalidOperationException($"Brak wymaganego klucza {key} w pliku {envPath}.");

        // An absent key yields an empty string rather than null, so optional values can be tested
        // with string.IsNullOrEmpty.
        string Optional(string key) => values.TryGetValue(key, out var value) ? value : string.Empty;

        // Only text that bool.TryParse reads as true gives true, so "True" counts while "1", "yes"
        // or an absent key all give false.
        bool Flag(string key) => bool.TryParse(Optional(key), out var flag) && flag;

        return new AppConfiguration(
            BaseDirPath: Required(nameof(AppConfiguration.BaseDirPath)),
            BaseUrl: Required(nameof(AppConfiguration.BaseUrl)),
            Nip: Required(nameof(AppConfiguration.Nip)),
            CertificatePath: Required(nameof(AppConfiguration.CertificatePath)),
            PrivateKeyPath: Required(nameof(AppConfiguration.PrivateKeyPath)),
            CertificatePassword: Optional(nameof(AppConfiguration.CertificatePassword)),
            ApiConnectorPath: Optional(nameof(AppConfiguration.ApiConnectorPath)),
            DownloadInvoices: Flag(nameof(AppConfiguration.DownloadInvoices)),
            AutoGeneratePdf: Flag(nameof(AppConfiguration.AutoGeneratePdf)));
    }

    /// <summary>
    /// Sets AttachmentAllowed=1 or 0 in the [KSeF] section, keeping every other line of the file.
    /// </summary>
    public static void SaveAttachmentAllowed(string path, bool isAttachmentAllowed)
    {
        // When the file does not exist the list starts empty, so the written file holds just the
        // section header and the entry.
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        var entry = $"{AttachmentAllowedKey}={(isAttachmentAllowed ? 1 : 0)}";

        // The header is matched after trimming and ignoring case, and only the first matching
        // section is edited.
        var sectionIndex = lines.FindIndex(line => line.Trim().Equals(IniSection, StringComparison.OrdinalIgnoreCase));
        if (sectionIndex < 0)
        {
            lines.Add(IniSection);
            lines.Add(entry);
        }
        else
        {
            // The section runs up to the next line whose trimmed start is '[', or to the end of
            // the file when no later section exists.
            var sectionEnd = lines.FindIndex(sectionIndex + 1, line => line.TrimStart().StartsWith('['));
            if (sectionEnd < 0)
                sectionEnd = lines.Count;

            var keyIndex = lines.FindIndex(sectionIndex + 1, sectionEnd - sectionIndex - 1,
                line => line.Split('=')[0].Trim().Equals(AttachmentAllowedKey, StringComparison.OrdinalIgnoreCase));

            // A missing key is inserted directly under the header, not at the end of the section.
            if (keyIndex < 0)
                lines.Insert(sectionIndex + 1, entry);
            else
                lines[keyIndex] = entry;
        }

        // Every line is written back, so comments and other sections outside the replaced or
        // inserted line stay as they were.
        File.WriteAllLines(path, lines);
    }
}
