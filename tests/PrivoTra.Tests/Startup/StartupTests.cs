using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PrivoTra.Core;
using PrivoTra.Core.Interfaces;
using PrivoTra.Services;
using Xunit;

namespace PrivoTra.Tests.Startup;

[Collection(AppDataCollection.Name)]
public sealed class StartupTests : IDisposable
{
    /// <summary>
    /// The XAML x: namespace, used to read x:Key attributes.
    /// </summary>
    private static readonly XNamespace XamlX = "http://schemas.microsoft.com/winfx/2006/xaml";
    private readonly IEncryptionService _oldEncryption = CorePlatform.EncryptionService;
    private readonly CultureInfo _oldUiCulture = CultureInfo.CurrentUICulture;

    public StartupTests()
    {
        _ = LogService.LogDirectory;
        CorePlatform.EncryptionService = new Settings.SettingsServiceTests.MarkedBase64Encryption();
    }

    public void Dispose()
    {
        CorePlatform.EncryptionService = _oldEncryption;
        // Tests here change the UI culture, so it is restored for later tests.
        CultureInfo.CurrentUICulture = _oldUiCulture;
    }

    [Fact]
    public void The_language_resolved_at_start_up_is_saved_and_is_what_the_main_window_loads()
    {
        // App.OnStartup: load the settings, resolve the language, save when that changed them.
        CultureInfo.CurrentUICulture = new CultureInfo("de-AT");
        var startupService = new SettingsService();
        var settings = startupService.LoadSettings(forceReload: true);
        settings.LanguageMode = "System";
        var resolution = AppLanguageService.ResolveStartupLanguage(settings);
        if (resolution.SettingsChanged)
            startupService.SaveSettings(settings);

        Assert.Equal("de-DE", resolution.ResolvedLanguage);
        // Without forceReload the cached instance is returned, which is the same object the
        // start-up code resolved and saved.
        Assert.Same(settings, new SettingsService().LoadSettings()); // MainWindow's constructor
        Assert.Equal("de-DE", new SettingsService().LoadSettings(forceReload: true).Language); // next start
    }

    [Fact]
    public void Every_supported_language_has_a_dictionary_with_the_keys_and_placeholders_of_en_US()
    {
        var english = ReadDictionary("en-US");

        foreach (var language in AppLanguageService.GetSupportedLanguages())
        {
            var dictionary = ReadDictionary(language);
            // Both dictionaries must have the same keys; the order in the file does not matter.
            Assert.Equal(english.Keys.OrderBy(k => k), dictionary.Keys.OrderBy(k => k));
            foreach (var (key, text) in english)
                Assert.True(Placeholders(text) == Placeholders(dictionary[key]), $"{language}: {key}");
        }
    }

    [Fact]
    public void Every_resource_the_main_window_and_the_theme_use_is_defined()
    {
        var defined = ReadDictionary("en-US").Keys
            .Concat(XDocument.Load(SourcePath("src", "PrivoTra", "App.xaml")).Descendants().Attributes(XamlX + "Key").Select(a => a.Value))
            .ToHashSet();

        // Collects the keys used as {DynamicResource X} or {StaticResource X} in the main window.
        var used = Regex.Matches(File.ReadAllText(SourcePath("src", "PrivoTra", "MainWindow.xaml")),
                @"\{(?:Dynamic|Static)Resource (\w+)\}")
            .Select(m => m.Groups[1].Value)
            .Where(key => !key.EndsWith("Converter", StringComparison.Ordinal)) // the window's own resources
            .Distinct();

        Assert.All(used, key => Assert.Contains(key, defined));
    }

    private static Dictionary<string, string> ReadDictionary(string language) =>
        XDocument.Load(SourcePath("Languages", language + ".xaml")).Root!.Elements()
            .ToDictionary(e => e.Attribute(XamlX + "Key")!.Value, e => e.Value);

    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());

    private static string SourcePath(params string[] parts)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output to the folder holding PrivoTra.sln; if no ancestor has
        // it, dir becomes null and the loop throws.
        while (!File.Exists(Path.Combine(dir.FullName, "PrivoTra.sln")))
            dir = dir.Parent!;
        return Path.Combine(new[] { dir.FullName, "PrivoTra" }.Concat(parts).ToArray());
    }
}
