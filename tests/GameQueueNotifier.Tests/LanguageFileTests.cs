// Job 1 (language picker): the language files copied to the build output, read the way
// MainForm.TryLoadLanguageDictionary reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

public class LanguageFileTests
{
    private static Dictionary<string, string> Load(string code)
    {
        // Files are read from assets/languages beside the test output, one per language code.
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "languages", code + ".json");
        return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
    }

    private static string Placeholders(string text)
    {
        // Collects placeholders such as "{0}" or "{1:N0}" and sorts them. A translation may
        // reorder its placeholders but must keep the same set, repeats included.
        return string.Join(" ", Regex.Matches(text, @"\{\d+[^}]*\}").Cast<Match>().Select(delegate(Match m) { return m.Value; }).OrderBy(delegate(string v) { return v; }));
    }

    [Fact]
    public void EveryOfferedLanguageTranslatesEveryEnglishKeyKeepingPlaceholders()
    {
        Dictionary<string, string> english = Load("en");
        Assert.NotEmpty(english);
        // English maps each key to itself, so the keys double as the English text.
        foreach (KeyValuePair<string, string> pair in english) Assert.Equal(pair.Key, pair.Value);
        string[] codes = { "pl", "de", "es", "fr", "pt-BR", "tr", "ja", "ko", "ru", "zh-Hans", "zh-Hant" };
        foreach (string code in codes)
        {
            Dictionary<string, string> translated = Load(code);
            Func<string, string> key = delegate(string k) { return k; };
            // Key sets are compared after ordinal sorting, so each language has exactly the
            // English keys.
            Assert.Equal(english.Keys.OrderBy(key, StringComparer.Ordinal), translated.Keys.OrderBy(key, StringComparer.Ordinal));
            foreach (KeyValuePair<string, string> pair in translated)
            {
                // The message names the language and key so a failure points at the entry.
                Assert.False(string.IsNullOrWhiteSpace(pair.Value), code + ": " + pair.Key);
                Assert.True(Placeholders(pair.Key) == Placeholders(pair.Value), code + ": " + pair.Key);
            }
        }
    }
}
