using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>SteamVR display settings, the OpenTrack driver install, the environment check.</summary>
public class SteamVRTests
{
    /// <summary>
    /// Colours as a show line prints them; each RGBA string here has the same length, so Colors can
    /// cut the colour from the end of a line using Red.Length.
    /// </summary>
    private const string Red = "RGBA(1.000, 0.000, 0.000, 1.000)", Black = "RGBA(0.000, 0.000, 0.000, 1.000)";
    private const string Green = "RGBA(0.196, 0.843, 0.294, 1.000)", Orange = "RGBA(1.000, 0.624, 0.039, 1.000)";
    /// <summary>
    /// Command prefixes for the FOV field and the two curvature fields; the value to type is
    /// appended after a space.
    /// </summary>
    private const string Fov = "type UIManager/GlassesTextFOV", K1 = "type UIManager/LeftLensCurvatureText", K2 = "type UIManager/RightLensCurvatureText";
    private const string Save = "click UIManager/displaySaveBtn";
    /// <summary>
    /// The seven display fields, in the order PanelTexts returns them and the expected arrays list
    /// them.
    /// </summary>
    private static readonly string[] Panel = { "ComputerRsolutionTextW", "ComputerRsolutionTextH", "DeviceRsolutionTextW", "DeviceRsolutionTextH", "LeftLensCurvatureText", "RightLensCurvatureText", "GlassesTextFOV" };
    private static readonly string ShowPanel = string.Join("\n", Panel.Select(p => $"show UIManager/{p}"));
    private const string GrayText = "RGBA(0.671, 0.667, 0.667, 1.000)";

    /// <summary>Numbers of the "opentrack" section of a settings file.</summary>
    private static double[] Values(string file, params string[] keys)
    {
        // Parses the whole file and reads the "opentrack" object; a missing key or a non-number
        // throws, which fails the test.
        var o = JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("opentrack");
        return keys.Select(k => o.GetProperty(k).GetDouble()).ToArray();
    }

    /// <summary>
    /// n selects which show of each field is read, counting from 0 for every field separately.
    /// </summary>
    private static string[] PanelTexts(Result r, int n = 0) => Panel.Select(p => r.Text($"UIManager/{p}", n)).ToArray();

    /// <summary>The colours of the first count shows of a text.</summary>
    private static string[] Colors(Result r, string path, int count) => Enumerable.Range(0, count).Select(n => r.Show(path, n)[^Red.Length..]).ToArray();

    /// <summary>The whole text (lines too) and the colour of the n-th show of a Text.</summary>
    private static (string, string) Label(Result r, string path, int n = 0)
    {
        // Multiline anchors the match to the start of a show line, and the lazy [\s\S]*? lets the
        // text span line breaks, as with the OS name followed by "64bit"; indexing past the last
        // match throws.
        var m = Regex.Matches(r.Output, $"^show {Regex.Escape(path)}: active=\\w+ text=\"([\\s\\S]*?)\" color=(RGBA\\([^)]*\\))", RegexOptions.Multiline)[n];
        return (m.Groups[1].Value, m.Groups[2].Value);
    }

    [Fact]
    public void DriverIsInstalledOnceAndThePanelShowsItsSettings()
    {
        using var app = new App();
        // No driver is installed here, so the first Run must copy it from StreamingAssets into the
        // SteamVR drivers folder.
        FakeSteam.Install(app.Home);
        string settings = FakeSteam.Settings(app.Home), manifest = Path.Combine(FakeSteam.Driver(app.Home), "driver.vrdrivermanifest");
        var first = app.Run("wait 0.2\n" + ShowPanel, "Run");
        // The installed settings file must match the bundled default.vrsettings exactly.
        Assert.Equal(File.ReadAllText(Path.Combine(FakeSteam.Source, "resources", "settings", "default.vrsettings")), File.ReadAllText(settings));
        Assert.True(File.Exists(manifest));
        // Formatting is traced by the expected texts: curvature uses two decimals (0.00) and FOV
        // one (43.0).
        Assert.Equal(new[] { "1920", "1080", "3840", "1080", "0.00", "0.00", "43.0" }, PanelTexts(first));

        // The installed file is edited and its manifest deleted; the second Run shows the edited
        // values (0.5 becomes 0.50, 35 becomes 35.0) and does not install the driver again, since
        // the manifest stays missing.
        FakeSteam.Edit(settings, ("windowWidth", "2560"), ("windowHeight", "720"), ("DistortionK1", "0.25"), ("DistortionK2", "0.5"), ("FOV", "35"));
        File.Delete(manifest);
        var second = app.Run("wait 0.2\n" + ShowPanel, "Run");
        Assert.Equal(new[] { "1920", "1080", "2560", "720", "0.25", "0.50", "35.0" }, PanelTexts(second));
        Assert.False(File.Exists(manifest));
        Assert.Equal(1, second.Count("OpenTrack 驱动已安装"));
    }

    [Fact]
    public void SavedDisplaySettingsLandInTheDriverSettings()
    {
        using var app = new App();
        FakeSteam.Install(app.Home, driver: true);
        FakeSteam.Edit(FakeSteam.Settings(app.Home), ("windowWidth", "2560"), ("windowHeight", "720"), ("windowX", "0"));
        // The window is set to 2560x720 at x=0 before FOV 30, K1 0.25 and K2 0.5 are saved; the
        // second wait gives the save time to finish.
        var result = app.Run($"wait 0.2\n{Fov} 30\n{K1} 0.25\n{K2} 0.5\n{Save}\nwait 0.2\nshow UIManager/GlassesTextFOV/Text\n" + ShowPanel, "Run");
        // A whole FOV is written as 30, with no decimal part.
        Assert.Contains("\"FOV\": 30,", File.ReadAllText(FakeSteam.Settings(app.Home)));
        // renderWidth becomes half the window width (2560 / 2 = 1280) and windowX becomes 1920,
        // the computer width on the panel, although the file held 0.
        Assert.Equal(new[] { 2560, 720, 1280, 720, 1920, 0, 0.25, 0.5 }, Values(FakeSteam.Settings(app.Home),
            "windowWidth", "windowHeight", "renderWidth", "renderHeight", "windowX", "windowY", "DistortionK1", "DistortionK2"));
        Assert.Equal(new[] { "1920", "1080", "2560", "720", "0.25", "0.50", "30.0" }, PanelTexts(result));
        // A valid FOV leaves its field text black.
        Assert.EndsWith(Black, result.Show("UIManager/GlassesTextFOV/Text"));
        Assert.Contains("3. SteamVR未在运行，跳过重启", result.Output);
        // With no vrserver running the save skips the restart, so vrstartup.exe never ran and left
        // no marker.
        Assert.False(File.Exists(FakeSteam.StartedMarker(app.Home)));
    }

    [Fact]
    public void InvalidFovOrCurvatureTurnsItsFieldRedAndSavingClampsTheValues()
    {
        using var app = new App();
        FakeSteam.Install(app.Home);
        const string fovColor = "show UIManager/GlassesTextFOV/Text", k1Color = "show UIManager/LeftLensCurvatureText/Text";
        // The six FOV inputs abc, 20, 12.345, 43.01, 43.00 and -5 each get a colour show, as do
        // the three K1 inputs 0.123, 1.5 and 1.00; out-of-range values are then saved.
        var result = app.Run($"wait 0.2\n{Fov} abc\n{fovColor}\n{Fov} 20\n{fovColor}\n{Fov} 12.345\n{fovColor}\n{Fov} 43.01\n{fovColor}\n{Fov} 43.00\n{fovColor}\n" +
            $"{K1} 0.123\n{k1Color}\n{K1} 1.5\n{k1Color}\n{K1} 1.00\n{k1Color}\n{Fov} -5\n{fovColor}\n{K1} 1.5\n{K2} -1\n{Save}\nwait 0.2", "Run");
        Assert.Equal(new[] { Red, Black, Red, Red, Black, Red }, Colors(result, "UIManager/GlassesTextFOV/Text", 6));
        Assert.Equal(new[] { Red, Red, Black }, Colors(result, "UIManager/LeftLensCurvatureText/Text", 3));

        // The save clamps the values even though the fields were red: FOV -5 is written as 0, K1
        // 1.5 as 1 and K2 -1 as 0.
        Assert.Equal(new[] { 0.0, 1, 0 }, Values(FakeSteam.Settings(app.Home), "FOV", "DistortionK1", "DistortionK2"));
    }

    [Fact]
    public void ResetPutsTheDefaultsBackInTheFieldsAndTheFile()
    {
        using var app = new App();
        FakeSteam.Install(app.Home, driver: true);
        FakeSteam.Edit(FakeSteam.Settings(app.Home), ("windowWidth", "2560"), ("windowHeight", "720"), ("windowX", "0"));
        // Values are saved first so that Reset has something to undo; it restores the defaults in
        // the fields and in the file.
        var result = app.Run($"wait 0.2\n{Fov} 30\n{K1} 0.5\n{Save}\nclick UIManager/displayResetBtn\nwait 0.2\n" + ShowPanel, "Run");
        Assert.Equal(new[] { "1920", "1080", "3840", "1080", "0.00", "0.00", "43.0" }, PanelTexts(result));
        // Reset also rewrites the window geometry: 3840 wide, with render width and windowX at
        // 1920, replacing the 2560 and 0 written earlier.
        Assert.Equal(new[] { 3840.0, 1080, 1920, 1920, 43, 0, 0 }, Values(FakeSteam.Settings(app.Home),
            "windowWidth", "windowHeight", "renderWidth", "windowX", "FOV", "DistortionK1", "DistortionK2"));
    }

    [Fact]
    public void WithoutSteamTheDialogOpensAndSettingsAreKeptInTheDataDir()
    {
        using var app = new App();
        // Without any Steam tree, the dialog is open after 1.1 s; saving goes to the data
        // directory, and choosing language index 1 carries over to the next Run.
        var first = app.Run($"wait 1.1\nshow UIManager/steamErrorDialogPanel\nshow UIManager/steamDialogTitleText\n{Fov} 25.5\n{Save}\nselect LanguageSwitcher/languageDropdown 1", "Run");
        Assert.StartsWith("active=True", first.Show("UIManager/steamErrorDialogPanel"));
        Assert.Equal("Steam 和 SteamVR 均未安装", first.Text("UIManager/steamDialogTitleText"));
        Assert.Contains("\"FOV\": 25.5,", File.ReadAllText(Path.Combine(app.DataDir, "steamvr_opentrack_config.json")));
        // No Steam folder may be created when Steam is missing.
        Assert.False(Directory.Exists(Path.Combine(app.Home, "Steam")));

        // The second Run starts in the language chosen in the first and reads FOV 25.5 back from
        // the local file.
        var second = app.Run("wait 1.1\nshow UIManager/steamDialogTitleText\nshow UIManager/steamDialogErrorText\nshow UIManager/GlassesTextFOV", "Run");
        Assert.Equal("Steam and SteamVR Are Not Installed", second.Text("UIManager/steamDialogTitleText"));
        Assert.StartsWith("active=True text=\"Steam and SteamVR need to be installed", second.Show("UIManager/steamDialogErrorText"));
        Assert.Equal("25.5", second.Text("UIManager/GlassesTextFOV"));
    }

    [Fact]
    public void SteamWithoutSteamVRGetsTheSteamVRDialogAndKeepsSettingsLocally()
    {
        using var app = new App();
        // steam.exe exists but SteamVR does not, so the dialog names SteamVR only.
        FakeSteam.Install(app.Home, steamVR: false);
        var result = app.Run($"wait 2.5\nshow UIManager/steamDialogTitleText\nshow InspectionManagement/Con_Steam\nshow InspectionManagement/Con_SteamVR\n{Fov} 20\n{Save}", "Run");
        Assert.Equal("SteamVR 未安装", result.Text("UIManager/steamDialogTitleText"));
        // The fake steam.exe is an empty file with no version information, so the version is shown
        // as unknown.
        Assert.Equal("已安装：V未知版本", result.Text("InspectionManagement/Con_Steam"));
        Assert.Equal("未找到 Steam VR 安装信息", result.Text("InspectionManagement/Con_SteamVR"));
        Assert.Contains("\"FOV\": 20,", File.ReadAllText(Path.Combine(app.DataDir, "steamvr_opentrack_config.json")));
        // steamapps/common is never created, so no driver install was attempted.
        Assert.False(Directory.Exists(Path.Combine(app.Home, "Steam", "steamapps", "common")));
    }

    [Fact]
    public void SteamVRInALibraryListedInLibraryFoldersIsFoundWithItsManifest()
    {
        using var app = new App();
        FakeSteam.Install(app.Home, steamVR: false);
        // Steam writes the file tab-indented, with doubled backslashes; on Linux the backslash is part of one folder name.
        string library = Path.Combine(app.Home, @"Games\SteamLibrary");
        Directory.CreateDirectory(Path.Combine(FakeSteam.VR(library), "drivers"));
        // The library holds the same appmanifest_250820.acf that FakeSteam.Install writes into the
        // main Steam root.
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_250820.acf"), "\"AppState\" { \"appid\" \"250820\" }\n");
        // The VDF lists the library under key "1", so SteamVR must be found through this file
        // rather than in the Steam root.
        File.WriteAllText(Path.Combine(app.Home, "Steam", "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library.Replace(@"\", @"\\")}\"\n\t}}\n}}\n");
        // Each call command logs "method: result"; the trailing newline in the next assertion
        // makes the whole path match, not a prefix.
        var result = app.Run("wait 0.2\ncall SteamVRConfigManager GetSteamVRPath\ncall SteamVRConfigManager IsSteamVRInstalled", "Run");
        Assert.Contains($"GetSteamVRPath: {FakeSteam.VR(library)}\n", result.Output);
        Assert.Contains("IsSteamVRInstalled: True\n", result.Output);
        Assert.Contains("找到manifest文件", result.Output);
    }

    [Fact]
    public void BrokenOrMissingDriverSettingsAreRewrittenWithTheDefaults()
    {
        using var app = new App();
        FakeSteam.Install(app.Home, driver: true);
        string settings = FakeSteam.Settings(app.Home);
        // The loop runs first with malformed JSON and then with no file at all; both times the
        // defaults are shown and written back.
        foreach (bool broken in new[] { true, false })
        {
            if (broken) File.WriteAllText(settings, "{ not json"); else File.Delete(settings);
            var result = app.Run("wait 0.2\n" + ShowPanel, "Run");
            Assert.Equal(new[] { "1920", "1080", "3840", "1080", "0.00", "0.00", "43.0" }, PanelTexts(result));
            Assert.Equal(new[] { 3840.0, 1920, 43 }, Values(settings, "windowWidth", "renderWidth", "FOV"));
        }
    }

    [Fact]
    public void EnvironmentCheckShowsThisMachineAndTheSteamVersions()
    {
        using var app = new App();
        FakeSteam.Install(app.Home);
        // example.dll is copied as steam.exe so that Steam's version is that file's
        // ProductVersion; SteamVR has no such file and shows an unknown version.
        string version = Path.Combine(App.ProgramDir, "example.dll");
        File.Copy(version, Path.Combine(app.Home, "Steam", "steam.exe"), true);
        // The 2.5 s wait lets the environment check finish before its eight fields are shown.
        var result = app.Run("wait 2.5\n" + string.Join("\n", new[] { "Con_Gpu", "Con_Cpu", "Con_Memory", "Con_System", "Con_Steam", "Con_SteamVR", "Error_Message", "Con_Steam_Installed" }
            .Select(p => $"show InspectionManagement/{p}")), "Run");
        Assert.Equal(SystemInfo.graphicsDeviceName, result.Text("InspectionManagement/Con_Gpu"));
        Assert.Equal($"{SystemInfo.processorType} ({SystemInfo.processorCount}核)", result.Text("InspectionManagement/Con_Cpu"));
        // Memory is megabytes divided by 1024 and rounded to one decimal, e.g. 15872 MB gives 15.5
        // GB.
        Assert.Equal($"{Math.Round(SystemInfo.systemMemorySize / 1024.0, 1)} GB", result.Text("InspectionManagement/Con_Memory"));
        // The system field holds the OS name and "64bit" on a second line, in gray.
        Assert.Equal((SystemInfo.operatingSystem + "\n64bit", GrayText), Label(result, "InspectionManagement/Con_System"));
        Assert.Equal("已安装：V" + FileVersionInfo.GetVersionInfo(version).ProductVersion, result.Text("InspectionManagement/Con_Steam"));
        Assert.Equal("已安装：V未知版本", result.Text("InspectionManagement/Con_SteamVR"));
        Assert.Equal(("您的电脑配置能够流畅使用", Green), Label(result, "InspectionManagement/Error_Message"));
        // The Steam download hint is hidden once Steam is found.
        Assert.StartsWith("active=False", result.Show("InspectionManagement/Con_Steam_Installed"));
    }

    [Fact]
    public void RecheckButtonsShowCheckingForASecondAndFollowSteamBeingInstalledAndRemoved()
    {
        using var app = new App();
        // Live keeps one session open across sends, so files can be changed between sends while
        // the app is running.
        using var live = new Live(app, "Run");
        const string steam = "InspectionManagement/Btn_Steam_Text", steamVR = "InspectionManagement/Btn_SteamVR_Text";
        // Steam is missing at first; the link button opens the store page, which must be logged
        // exactly once.
        live.Send("wait 2.5\nshow InspectionManagement/Con_Steam\nshow InspectionManagement/Con_Steam_Installed\nclick InspectionManagement/SteamLinkButton\nshow " + steam);
        FakeSteam.Install(app.Home);
        // After a click the button reads checking at once and still after 0.9 s, then the idle
        // label after a further 0.2 s; the Steam version is already updated in the show right
        // after the click.
        live.Send($"click InspectionManagement/Bn_Steam_Detection\nshow {steam}\nshow InspectionManagement/Con_Steam\nwait 0.9\nshow {steam}\nwait 0.2\nshow {steam}\n" +
                  $"click InspectionManagement/Bn_SteamVR_Detection\nshow {steamVR}\nshow InspectionManagement/Con_SteamVR\nwait 1.1\nshow {steamVR}\nshow InspectionManagement/Error_Message");
        // Removing Steam and checking again gives the not-found text and the orange warning that
        // names both Steam and SteamVR.
        Directory.Delete(Path.Combine(app.Home, "Steam"), true);
        live.Send($"click InspectionManagement/Bn_Steam_Detection\nshow InspectionManagement/Con_Steam\nshow InspectionManagement/Error_Message");
        var result = live.Quit();

        Assert.Equal("未找到 Steam 安装信息", result.Text("InspectionManagement/Con_Steam"));
        Assert.Equal("请打开官网Steam进行安装", result.Text("InspectionManagement/Con_Steam_Installed"));
        Assert.Equal(1, result.Count("OpenURL: https://store.steampowered.com/about/"));
        // Index 0 comes from the first send, before any click; indices 1 to 3 are the shows after
        // the Steam click.
        Assert.Equal(new[] { "重新检测", "检测中...", "检测中...", "重新检测" }, Enumerable.Range(0, 4).Select(n => result.Text(steam, n)));
        Assert.Equal("已安装：V未知版本", result.Text("InspectionManagement/Con_Steam", 1));
        Assert.Equal(new[] { "检测中...", "重新检测" }, Enumerable.Range(0, 2).Select(n => result.Text(steamVR, n)));
        Assert.Equal("已安装：V未知版本", result.Text("InspectionManagement/Con_SteamVR"));
        Assert.Equal(("您的电脑配置能够流畅使用", Green), Label(result, "InspectionManagement/Error_Message"));
        Assert.Equal("未找到 Steam 安装信息", result.Text("InspectionManagement/Con_Steam", 2));
        Assert.Equal(("检测到您未安装Steam,\n检测到您未安装SteamVR", Orange), Label(result, "InspectionManagement/Error_Message", 1));
    }

    [Fact]
    public void RescanAndAManualPathFindSteamMovedElsewhereAndAFolderWithoutSteamExeIsRefused()
    {
        using var app = new App();
        FakeSteam.Install(app.Home);
        using var live = new Live(app, "Run");
        const string path = "call SteamVRConfigManager GetSteamVRPath";
        // The first send only waits for startup, so the app begins with Steam in its default
        // place.
        live.Send("wait 0.2\nshow UIManager/GlassesTextFOV");
        string dotSteam = Path.Combine(app.Home, ".steam", "steam"), games = Path.Combine(app.Home, "games", "Steam"), empty = Path.Combine(app.Home, "games");
        Directory.CreateDirectory(Path.GetDirectoryName(dotSteam));
        Directory.CreateDirectory(empty);
        // The whole Steam tree is moved to ~/.steam/steam, where RescanSteamPaths finds it.
        Directory.Move(Path.Combine(app.Home, "Steam"), dotSteam);
        live.Send($"call SteamVRConfigManager RescanSteamPaths\n{path}\nshow UIManager/GlassesTextFOV");
        // ~/games/Steam is not found by a rescan, so IsSteamInstalled stays False until the path
        // is set by hand.
        Directory.Move(dotSteam, games);
        // ~/games has no steam.exe and is refused; ~/games/Steam is accepted, and GetSteamVRPath
        // then points into it.
        live.Send($"call SteamVRConfigManager RescanSteamPaths\ncall SteamVRConfigManager IsSteamInstalled\ncall SteamVRConfigManager SetSteamPathManually {empty}\n" +
                  $"call SteamVRConfigManager IsSteamInstalled\ncall SteamVRConfigManager SetSteamPathManually {games}\ncall SteamVRConfigManager IsSteamInstalled\n{path}\nshow UIManager/GlassesTextFOV");
        var result = live.Quit();

        // Only the five value-returning calls are expected among the "call " lines, and they are
        // compared in send order.
        string[] calls = result.Lines.Where(l => l.StartsWith("call ")).ToArray();
        Assert.Equal(new[]
        {
            $"{path}: {FakeSteam.VR(dotSteam)}",
            "call SteamVRConfigManager IsSteamInstalled: False",
            "call SteamVRConfigManager IsSteamInstalled: False",
            "call SteamVRConfigManager IsSteamInstalled: True",
            $"{path}: {FakeSteam.VR(games)}",
        }, calls);
        Assert.Contains($"路径 {empty} 不是有效的Steam安装目录", result.Output);
    }
}

/// <summary>Runs the engine stand-in in this process: an Inspector minimum no command reaches.</summary>
[Collection("in-process engine")]
public class InspectionMemoryTests
{
    [Fact]
    public void AMemoryMinimumAboveThisMachinesMemoryGivesTheOrangeWarning()
    {
        // HOME is moved to an empty temp folder so that no Steam is found, and hadManager records
        // whether the check's manager existed before, so only one created by this test is
        // destroyed.
        string home = Environment.GetEnvironmentVariable("HOME"), temp = Directory.CreateTempSubdirectory("companion-test-").FullName;
        bool hadManager = SteamVRConfigManager.Instance != null;
        Environment.SetEnvironmentVariable("HOME", temp);
        var go = new GameObject("InspectionManagement");
        // The object is made inactive before AddComponent so that its fields can be set before
        // Unity's Awake runs on activation.
        go.SetActive(false);
        var check = go.AddComponent<InspectionManagement>();
        check.Error_Message = new GameObject("Error_Message").AddComponent<Text>();
        try
        {
            // One GB in whole numbers above the machine plus one more, e.g. 16384 MB gives 16 + 2
            // = 18 GB, so the check must fail.
            check.MinMemoryGB = SystemInfo.systemMemorySize / 1024 + 2;
            go.SetActive(true);
            // 150 frames give the running check time to set the message.
            for (int i = 0; i < 150; i++) Player.Frame();
            Assert.Contains("检测到您的内存配置太低", check.Error_Message.text);
            // 255, 159, 10 is the Orange used in SteamVRTests: 159 / 255 rounds to 0.624 and 10 /
            // 255 to 0.039.
            Assert.Equal(new Color32(255, 159, 10, 255), (Color32)check.Error_Message.color);
        }
        finally
        {
            UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(check.Error_Message.gameObject);
            if (!hadManager && SteamVRConfigManager.Instance != null) UnityEngine.Object.Destroy(SteamVRConfigManager.Instance.gameObject);
            Player.Frame();
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(temp, true);
        }
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside any other test collection.
/// </summary>
[CollectionDefinition("SteamVR processes", DisableParallelization = true)]
public class SteamVRProcessesCollection { }

/// <summary>Every Run scene kills the processes named vrserver when it quits, so this runs alone.</summary>
[Collection("SteamVR processes")]
public class SteamVRRestartTests
{
    [Fact]
    public void SavingWhileVrserverRunsClosesItAndStartsSteamVRAgain()
    {
        using var app = new App();
        FakeSteam.Install(app.Home);
        string copy = Path.Combine(app.Home, "vrserver");
        // A copy of /bin/sleep named vrserver gives a process with that name that can be killed
        // safely.
        File.Copy("/bin/sleep", copy);
        using var live = new Live(app, "Run");
        live.Send("wait 0.2\ntype UIManager/GlassesTextFOV 30\nshow UIManager/GlassesTextFOV");
        // Started only now: any Run scene quitting on this machine kills every vrserver.
        using var vrserver = Process.Start(copy, "60");
        try
        {
            live.Send("click UIManager/displaySaveBtn\nshow UIManager/GlassesTextFOV");
            // Waits up to 10 s for the fake vrstartup.exe to leave its marker, so Quit does not
            // cut the restart short.
            SpinWait.SpinUntil(() => File.Exists(FakeSteam.StartedMarker(app.Home)), 10000);
            var result = live.Quit();
            Assert.True(vrserver.HasExited);
            // The log must name the very process started above, by its ID.
            Assert.Contains($"关闭SteamVR进程: vrserver (ID: {vrserver.Id})", result.Output);
            Assert.Contains(result.Lines, l => l.Contains("启动SteamVR: ") && l.EndsWith(Path.Combine("Steam", "steamapps", "common", "SteamVR", "bin", "win64", "vrstartup.exe")));
            Assert.True(File.Exists(FakeSteam.StartedMarker(app.Home)));
            Assert.Contains("\"FOV\": 30,", File.ReadAllText(FakeSteam.Settings(app.Home)));
        }
        finally
        {
            if (!vrserver.HasExited) vrserver.Kill();
        }
    }

    /// <summary>In this process's engine stand-in: a second manager, as when a scene holding one loads again.</summary>
    [Fact]
    public void ASecondManagerDestroysItselfAndLeavesSteamVRRunning()
    {
        // HOME points to a temp folder so that the managers find no Steam and the real one is left
        // alone.
        string home = Environment.GetEnvironmentVariable("HOME"), temp = Directory.CreateTempSubdirectory("companion-test-").FullName;
        Environment.SetEnvironmentVariable("HOME", temp);
        string copy = Path.Combine(temp, "vrserver");
        File.Copy("/bin/sleep", copy);
        var manager = new GameObject("SteamVRConfigManager").AddComponent<SteamVRConfigManager>();
        using var vrserver = Process.Start(copy, "60");
        try
        {
            // A second manager added in this process is expected to remove itself within one
            // frame.
            new GameObject("SteamVRConfigManager").AddComponent<SteamVRConfigManager>();
            Player.Frame();
            // vrserver still running after 500 ms shows that the removed duplicate did not kill
            // it.
            Assert.False(vrserver.WaitForExit(500));
        }
        finally
        {
            // Destroying the first manager also happens in a frame, so one more frame is stepped
            // before HOME is restored and the folder deleted.
            UnityEngine.Object.Destroy(manager.gameObject);
            Player.Frame();
            if (!vrserver.HasExited) vrserver.Kill();
            Environment.SetEnvironmentVariable("HOME", home);
            Directory.Delete(temp, true);
        }
    }
}

/// <summary>A fake Steam install under a test's HOME; vrstartup.exe is a script that leaves a marker file.</summary>
static class FakeSteam
{
    public static string Source => Path.Combine(App.ProgramDir, "StreamingAssets", "opentrack");
    public static string VR(string steamRoot) => Path.Combine(steamRoot, "steamapps", "common", "SteamVR");
    /// <summary>
    /// The driver lives under the default Steam root, ~/Steam, inside SteamVR's drivers folder.
    /// </summary>
    public static string Driver(string home) => Path.Combine(VR(Path.Combine(home, "Steam")), "drivers", "opentrack");
    public static string Settings(string home) => Path.Combine(Driver(home), "resources", "settings", "default.vrsettings");
    public static string StartedMarker(string home) => Path.Combine(home, "vrstartup-ran");

    public static void Install(string home, bool steamVR = true, bool driver = false)
    {
        // Always creates a Steam root with an empty steam.exe; with steamVR it adds the SteamVR
        // tree, and with driver it also copies the bundled driver.
        string root = Path.Combine(home, "Steam"), vr = VR(root), startup = Path.Combine(vr, "bin", "win64", "vrstartup.exe");
        Directory.CreateDirectory(Path.Combine(root, "steamapps"));
        File.WriteAllText(Path.Combine(root, "steam.exe"), "");
        if (!steamVR) return;
        File.WriteAllText(Path.Combine(root, "steamapps", "appmanifest_250820.acf"), "\"AppState\" { \"appid\" \"250820\" }\n");
        Directory.CreateDirectory(Path.GetDirectoryName(startup));
        Directory.CreateDirectory(Path.Combine(vr, "drivers"));
        File.WriteAllText(Path.Combine(vr, "steamvr.vrmanifest"), "{}");
        // The marker file lets tests see that SteamVR was started without starting anything real.
        File.WriteAllText(startup, $"#!/bin/sh\ntouch '{StartedMarker(home)}'\n");
        // The script must be executable for the app to start it on Linux or macOS.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(startup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (!driver) return;
        // The bundled driver is copied with its relative layout, matching what the app would
        // install.
        foreach (string file in Directory.GetFiles(Source, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(Driver(home), Path.GetRelativePath(Source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    /// <summary>Sets "key": value in a settings file.</summary>
    public static void Edit(string file, params (string key, string value)[] edits) =>
        File.WriteAllText(file, edits.Aggregate(File.ReadAllText(file), (text, e) => Regex.Replace(text, $"\"{e.key}\": [^,\\n]+", $"\"{e.key}\": {e.value}")));
}
