/*
 * Runs the Run scene with a fresh or prepared HOME and reads one text from each localized screen
 * plus the language dropdown's caption, printed by ShowAll. Save writes the prefs file before a
 * run and SavedLanguage reads back what the program stored there. CopyProgram gives a writable
 * copy of the program so the language files can be deleted, broken or re-encoded between runs of
 * the same App.
 */
using System.Text;
using Xunit;

/// <summary>The language files, the switcher and every localized screen.</summary>
public class LanguageTests
{
    // One text of each localized script: UIManager, GuideContainer, RecommendedConfiguration,
    // InspectionManagement and the LocalizedText "Title".
    private static readonly string[] Screens =
    {
        "UIManager/deviceinfoText", "UIManager/StepObject/steps1_title", "RecommendedConfiguration/recommendConfigTitle",
        "InspectionManagement/Inspection_Title", "Title",
    };
    private static readonly string[] Chinese = { "请连接眼镜", "连接设备", "推荐配置", "运行环境检测", "VIZO应用程序" };
    private static readonly string[] English = { "Please connect the glasses", "Connect the Device", "Recommended Configuration", "System Environment Check", "VIZO App" };
    private const string Dropdown = "LanguageSwitcher/languageDropdown";
    private static readonly string ShowAll = string.Join("\n", Screens.Append(Dropdown).Select(p => "show " + p));

    /// <summary>
    /// The n-th show block of a run gives one text per entry of Screens, in the same order as
    /// Chinese and English.
    /// </summary>
    private static string[] Texts(Result result, int n = 0) => Screens.Select(p => result.Text(p, n)).ToArray();
    private static string Caption(Result result, int n = 0) => System.Text.RegularExpressions.Regex.Match(result.Show(Dropdown, n), "caption=\"(.*)\"").Groups[1].Value;
    /// <summary>
    /// The prefs file in DataDir is JSON whose selected_language holds the code the program will
    /// start with.
    /// </summary>
    private static string SavedLanguage(App app) => System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(app.DataDir, "prefs"))).RootElement.GetProperty("selected_language").GetString();

    private static void Save(App app, string language)
    {
        Directory.CreateDirectory(app.DataDir);
        File.WriteAllText(Path.Combine(app.DataDir, "prefs"), $"{{\"selected_language\":\"{language}\"}}");
    }

    [Fact]
    public void SwitchingLanguageTurnsEveryScreenAndIsTheLanguageAtTheNextStart()
    {
        using var app = new App();
        // LocalizationSystem drops a switch within 0.1 s of its last load; --scene Run starts at Time.time 0.
        var first = app.Run($"wait 0.2\nselect {Dropdown} 1\nwait 1\n{ShowAll}\nselect {Dropdown} 0\nwait 1\n{ShowAll}\nselect {Dropdown} 1", "Run");
        // Dropdown index 1 is English and 0 Chinese; the script ends on index 1, so English is
        // what gets saved.
        Assert.Equal(English, Texts(first));
        Assert.Equal("English", Caption(first));
        Assert.Equal(Chinese, Texts(first, 1));
        Assert.Equal("简体中文", Caption(first, 1));
        Assert.Equal("en-US", SavedLanguage(app));

        // The same App keeps HOME, so this run starts from the prefs the first one wrote.
        var second = app.Run(ShowAll, "Run");
        Assert.Equal(English, Texts(second));
        Assert.Equal("English", Caption(second));
    }

    [Fact]
    public void UnknownSavedCodeMissingOrBrokenFilesGiveChineseAndGb2312FilesAreRead()
    {
        using var app = new App();
        Save(app, "xx-XX");
        Assert.Equal(Chinese, Texts(app.Run(ShowAll, "Run")));
        // An unknown saved code is replaced by zh-CN in the prefs.
        Assert.Equal("zh-CN", SavedLanguage(app));

        string languages = Path.Combine(app.CopyProgram(), "StreamingAssets", "Languages");
        Save(app, "en-US");
        File.Delete(Path.Combine(languages, "en-US.json"));
        Assert.Equal(Chinese, Texts(app.Run(ShowAll, "Run")));
        // With the English file missing the screens fall back to Chinese, yet the saved code stays
        // en-US.
        Assert.Equal("en-US", SavedLanguage(app));
        File.WriteAllText(Path.Combine(languages, "en-US.json"), "{ \"ui\": { not json");
        Assert.Equal(Chinese, Texts(app.Run(ShowAll, "Run")));

        // The GB2312 encoding is only available after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.WriteAllText(Path.Combine(languages, "zh-CN.json"), "{\"ui\":{\"title\":{\"app_name_text\":\"眼镜伴侣\"}}}", Encoding.GetEncoding("GB2312"));
        Save(app, "zh-CN");
        Assert.Equal("眼镜伴侣", app.Run("show Title", "Run").Text("Title"));
    }

    [Fact]
    public void LookupsResolveDottedKeysFallBackToBuiltInChineseAndReturnUnknownKeys()
    {
        using var app = new App();
        File.WriteAllText(Path.Combine(app.CopyProgram(), "StreamingAssets", "Languages", "en-US.json"), "{\"ui\":{\"buttons\":{\"returnBtn\":\"Go back\"}}}");
        Save(app, "en-US");
        var result = app.Run("call LocalizationSystem GetLocalizedValue ui.buttons.returnBtn\ncall LocalizationSystem GetLocalizedValue ui.buttons.next\ncall LocalizationSystem GetLocalizedValue ui.buttons.no_such_key", "Run");
        // 43 is the length of the "call LocalizationSystem GetLocalizedValue: " prefix; the three
        // results are a key present in the file, one absent from it that takes the built-in
        // Chinese, and an unknown key returned unchanged.
        Assert.Equal(new[] { "Go back", "下一步", "ui.buttons.no_such_key" },
            result.Lines.Where(l => l.StartsWith("call LocalizationSystem GetLocalizedValue: ")).Select(l => l.Substring(43)).ToArray());
    }
}
