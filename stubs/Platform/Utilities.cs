// Stand-in for the platform's utility library: configuration sections read from a JSON file, the
// section/value helpers, and string encryption handed to ASP.NET Core Data Protection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.DataProtection;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.SkylineUtilities;

/// <summary>Reads configuration sections and values.</summary>
public static class ConfigurationManagerService
{
    /// <summary>The key/values of the named section, or null when it is absent.</summary>
    public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name) =>
        sections?.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.KeyValues;

    public static string GetValue(Dictionary<string, string> section, string key, string defaultValue) =>
        section != null && section.TryGetValue(key, out string value) && value != null ? value : defaultValue;

    public static int GetValue(Dictionary<string, string> section, string key, int defaultValue) =>
        int.TryParse(GetValue(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;

    /// <summary>Reads a JSON file whose top-level objects are the sections (values read as text).</summary>
    internal static List<SectionKeyValues> ReadFile(string path)
    {
        List<SectionKeyValues> sections = new List<SectionKeyValues>();
        foreach (JProperty section in JObject.Parse(File.ReadAllText(path)).Properties().Where(p => p.Value is JObject))
        {
            SectionKeyValues entry = new SectionKeyValues { Name = section.Name };
            foreach (JProperty value in ((JObject)section.Value).Properties())
            {
                entry.KeyValues[value.Name] = value.Value is JValue scalar
                    ? Convert.ToString(scalar.Value, CultureInfo.InvariantCulture)
                    : value.Value.ToString(Formatting.None);
            }
            sections.Add(entry);
        }
        return sections;
    }
}

/// <summary>Encrypts strings at rest with ASP.NET Core Data Protection, keys kept in KeyDirectory.</summary>
public static class CryptoUtilities
{
    private static readonly object Sync = new object();
    private static IDataProtector _protector;
    private static string _protectorDirectory;

    /// <summary>Folder of the protection keys; it must survive restarts.</summary>
    public static string KeyDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpcClientStandIn", "keys");

    public static string EncryptString(string text) => text == null ? null : Protector().Protect(text);

    /// <summary>Throws CryptographicException (ArgumentNullException for null) for text it did not produce.</summary>
    public static string DecryptString(string text) => Protector().Unprotect(text ?? throw new ArgumentNullException(nameof(text)));

    private static IDataProtector Protector()
    {
        lock (Sync)
        {
            if (_protector == null || _protectorDirectory != KeyDirectory)
            {
                _protectorDirectory = KeyDirectory;
                _protector = DataProtectionProvider.Create(new DirectoryInfo(_protectorDirectory), b => b.SetApplicationName("OpcClientStandIn"))
                    .CreateProtector("CryptoUtilities.String");
            }
            return _protector;
        }
    }
}
