/*
 * Checks the ModernStrings resources against the public static string properties of
 * ModernLocalization. Every property name must resolve to non-blank text in both pt-BR and en-US,
 * and each property must return its PresentationCulture text. Each text must hold exactly the
 * numbered placeholders its callers fill. The key list comes from reflection, so a new property is
 * covered without editing the test.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using PelnoTia.Addin.Modern.Localization;
using Xunit;

namespace PelnoTia.Addin.Tests;

public class ModernLocalizationTests
{
    /// <summary>
    /// The manifest name must match the embedded resource name in the add-in assembly exactly.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "PelnoTia.Addin.Modern.Modern.Localization.ModernStrings", typeof(ModernLocalization).Assembly);

    private static readonly CultureInfo[] Cultures = { new("pt-BR"), new("en-US") };

    // Arguments the FormatText/string.Format callers pass; every other *Format key gets one, the other keys none.
    private static readonly Dictionary<string, int> FormatArguments = new()
    {
        ["LibraryAnalyzingItemsInScopeFormat"] = 2, ["LibraryNavigationLoadedFormat"] = 2,
        ["LibraryNavigationPartiallyLoadedFormat"] = 2, ["LibraryLoadingLevelFormat"] = 2, ["LibraryPageFormat"] = 2,
        ["MainPanelTargetVersionFormat"] = 2, ["LibrarySearchLimitedPageSizeFormat"] = 2, ["LibrarySearchStatusFormat"] = 4,
        ["LibraryMyLibraryStatusFormat"] = 2, ["LibraryFilterStatusFormat"] = 3, ["LibraryLatestStatusFormat"] = 2,
        ["LibraryDownloadingFormat"] = 2,
    };

    /// <summary>
    /// Every public static string property except CurrentLanguageCode counts as a resource key.
    /// </summary>
    private static IEnumerable<PropertyInfo> Keys() => typeof(ModernLocalization)
        .GetProperties(BindingFlags.Public | BindingFlags.Static)
        .Where(p => p.PropertyType == typeof(string) && p.Name != nameof(ModernLocalization.CurrentLanguageCode));

    [Fact]
    public void EveryKeyResolvesToATextInPortugueseAndEnglish()
    {
        // A floor on the key count keeps the loops below from passing vacuously if reflection
        // finds few or no properties.
        Assert.True(Keys().Count() >= 272);
        foreach (var culture in Cultures)
        {
            // tryParents: false, so en-US must come from the satellite assembly and not fall back to pt-BR.
            var set = Resources.GetResourceSet(culture, true, tryParents: culture.Name == "pt-BR");
            Assert.NotNull(set);
            foreach (var key in Keys())
            {
                var text = set.GetString(key.Name);
                // A text equal to its key name counts as missing.
                Assert.False(string.IsNullOrWhiteSpace(text) || text == key.Name, $"{culture.Name} {key.Name}");
            }
        }

        foreach (var key in Keys())
            Assert.Equal(Resources.GetString(key.Name, ModernLocalization.PresentationCulture), key.GetValue(null));
        Assert.Equal("Downloads grátis hoje: 2/5", string.Format(Resources.GetString("LibraryFreeDownloadsFormat", Cultures[0]), "2/5"));
    }

    [Fact]
    public void EachTextHasThePlaceholdersItsCallersPass()
    {
        foreach (var key in Keys())
        {
            // Keys ending in Format expect the count in FormatArguments, or 1 if they are absent
            // there; other keys expect none. For example, LibraryFilterStatusFormat must use
            // exactly {0}, {1} and {2}.
            var expected = key.Name.EndsWith("Format") ? FormatArguments.GetValueOrDefault(key.Name, 1) : 0;
            foreach (var culture in Cultures)
            {
                var text = Resources.GetString(key.Name, culture);
                // Indexes are made distinct and sorted, so a text may repeat a placeholder or
                // order them differently in each language.
                var indexes = Regex.Matches(text, @"\{(\d+)\}").Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(i => i);
                Assert.True(Enumerable.Range(0, expected).SequenceEqual(indexes), $"{culture.Name} {key.Name}: {text}");
                // Actually formatting throws a FormatException on malformed braces that the regex
                // cannot see, such as a stray "{".
                string.Format(culture, text, Enumerable.Range(0, expected).Select(i => (object)i).ToArray());
            }
        }
    }
}
