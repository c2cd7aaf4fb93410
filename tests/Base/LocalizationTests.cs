using System.Globalization;
using MelsaRa.SafeErase.Resources.Properties;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.SafeErase.Tests.Base;

// Texts (Texts.resx + Texts.de.resx beside this file) hold "#APPNAME# is ready" and its German translation.
public class LocalizationTests
{
    public LocalizationTests()
    {
        // What the [ModuleInitializer] CustomResourceManagerInstaller of each resource assembly does.
        CustomResourceManager.Install(typeof(Texts).Assembly);
        var replacements = new AppResourceManager.ReplacementTexts();
        replacements.AddReplacement("#APPNAME#", "SafeErase");
        replacements.Finish();
        new AppResourceManager().SetReplacements(replacements);
    }

    [Fact]
    public void Strings_ResolveThroughTheInstalledResourceManager()
    {
        Assert.IsType<CustomResourceManager>(Strings.ResourceManager);
        Assert.Equal("3 of 7", string.Format(Strings.NOfM, 3, 7));
        Assert.Equal('Y', Strings.YesAbbreviation[0]);
    }

    [Fact]
    public void Install_ReplacesPlaceholdersSetAfterIt()
    {
        Assert.Equal("SafeErase is ready", Texts.Ready);
    }

    [Fact]
    public void SetCurrentCulture_OtherThreadsLookUpInThatLanguage()
    {
        CultureInfo original = CultureInfo.CurrentUICulture;
        try
        {
            UICulture.SetCurrentCulture("de");
            string? text = null;
            var worker = new Thread(() => text = Texts.Ready);
            worker.Start();
            worker.Join();

            Assert.Equal("SafeErase ist bereit", text);
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentUICulture = null;
            CultureInfo.CurrentUICulture = original;
        }
    }

    [Fact]
    public void GetAvailableLanguageCodes_FallbackFirstThenTheLanguagesWithResources()
    {
        IReadOnlyList<string> available = ResourceLanguageAvailability.GetAvailableLanguageCodes(Texts.ResourceManager, new[] { "en", "de", "fr" }, "en");

        Assert.Equal(new[] { "en", "de" }, available);
    }

    [Theory]
    [InlineData("de", "de")]
    [InlineData("de-AT", "de")]
    [InlineData("fr", null)]
    [InlineData(null, null)]
    public void ResolveLanguageCode_PreferredThenWindowsThenFallback(string? preferred, string? expected)
    {
        // Not available: the Windows display language when available, else the fallback.
        expected ??= ResourceLanguageAvailability.WindowsDisplayCulture.TwoLetterISOLanguageName == "de" ? "de" : "en";

        Assert.Equal(expected, ResourceLanguageAvailability.ResolveLanguageCode(preferred, new[] { "en", "de" }));
    }
}
