using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Every Run scene kills all processes named "opentrack" on the machine when it quits, so these tests
/// run alone, after the others (a Run scene of another build running meanwhile still disturbs them).
/// </summary>
[CollectionDefinition("opentrack", DisableParallelization = true)]
public class OpenTrackCollection { }

/// <summary>The Run scene's OpenTrackLauncher starts, toggles, stops and restarts the bundled OpenTrack.</summary>
[Collection("opentrack")]
public class OpenTrackLauncherTests
{
    private static readonly string Exe = Path.Combine(App.ProgramDir, "StreamingAssets", "opentrack-app", "install", "opentrack.exe");

    /// <summary>Running processes of this build's opentrack.exe (other builds' are not ours).</summary>
    private static int[] Running() => Directory.GetDirectories("/proc")
        .Select(d => int.TryParse(Path.GetFileName(d), out int pid) ? pid : 0)
        .Where(pid => pid > 0 && Read(() => new FileInfo($"/proc/{pid}/exe").LinkTarget) == Exe).ToArray();

    private static string Read(Func<string> read) { try { return read(); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } }

    /// <summary>
    /// Runs the commands in the Run scene; `during` runs meanwhile. The stand-in writes to the start's
    /// output, so one left running would keep Run from returning: after 30 s it is killed and the test fails.
    /// </summary>
    private static Result Run(App app, string commands, Action during = null)
    {
        var run = Task.Run(() => app.Run(commands, "Run"));
        during?.Invoke();
        run.Wait(TimeSpan.FromSeconds(30));
        int[] left = Running();
        foreach (int pid in left) try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        Assert.Empty(left);
        return run.Result;
    }

    private static int[] Started(Result r) => Regex.Matches(r.Output, @"opentrack stand-in started \(pid (\d+)\)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();

    private static string[] Tracking(Result r) => r.Lines.Where(l => l.StartsWith("tracking ")).Select(l => l.Substring(9)).ToArray();

    private const string Call = "call OpenTrackLauncher ";

    // The stand-in takes its name "opentrack" a few milliseconds after it starts, hence the short waits.
    [Fact]
    public void StartRunsItWithStartAndQuitStopsIt()
    {
        using var app = new App();
        var result = Run(app, $"{Call}ManualStartButton\nwait 0.1\n{Call}IsOpenTrackRunning");
        int pid = Started(result).Single();
        Assert.Contains($"使用--start参数启动成功！进程ID: {pid}", result.Output);
        Assert.Contains($"{Call}IsOpenTrackRunning: True", result.Lines);
        Assert.Equal(new[] { "on", "off" }, Tracking(result)); // --start, then the F9 at quit
        Assert.Equal(1, result.Count("close requested, exiting"));
        Assert.Equal(0, result.ExitCode);
    }

    [Fact]
    public void F9TogglesTracking()
    {
        using var app = new App();
        var result = Run(app, $"{Call}ManualStartButton\nwait 0.3\n{Call}ManualSendF9Button\nwait 0.3\n{Call}ManualSendF9Button\nwait 0.3");
        Assert.Equal(new[] { "on", "off", "on", "off" }, Tracking(result));
    }

    [Fact]
    public void StopClosesItRestartStartsANewOneForceStopKillsAtOnce()
    {
        using var app = new App();
        var result = Run(app, $"{Call}ManualStartButton\nwait 0.3\n{Call}RestartOpenTrackButton\nwait 0.3\n{Call}IsOpenTrackRunning\n"
            + $"{Call}StopOpenTrackButton\n{Call}IsOpenTrackRunning\n{Call}ManualStartButton\nwait 0.3\n{Call}ForceStopImmediately\nwait 0.3\n{Call}IsOpenTrackRunning");
        int[] pids = Started(result);
        Assert.Equal(3, pids.Distinct().Count());
        Assert.Equal(new[] { "True", "False", "False" }, result.Lines.Where(l => l.StartsWith($"{Call}IsOpenTrackRunning: ")).Select(l => l.Split(' ')[^1]));
        Assert.Equal(new[] { "on", "off", "on", "off", "on" }, Tracking(result)); // stops send F9, ForceStop does not
        Assert.Equal(2, result.Count("close requested, exiting"));
        Assert.Contains($"立即杀死进程: {pids[2]} (opentrack)", result.Output);
    }

    [Fact]
    public void StartWithoutTheProgramFails()
    {
        using var app = new App();
        string dir = app.CopyProgram();
        File.Delete(Path.Combine(dir, Path.GetRelativePath(App.ProgramDir, Exe)));
        var result = Run(app, $"{Call}ManualStartButton\n{Call}IsOpenTrackRunning");
        string missing = "OpenTrack可执行文件不存在: " + Path.Combine(dir, "StreamingAssets", "opentrack-app", "install", "opentrack.exe");
        Assert.Contains(result.Lines, l => l.StartsWith("ERROR: ") && l.EndsWith(missing));
        Assert.Contains(result.Lines, l => l.StartsWith("ERROR: ") && l.EndsWith("OpenTrackLauncher: OpenTrack启动失败"));
        Assert.Contains($"{Call}IsOpenTrackRunning: False", result.Lines);
        Assert.Empty(Started(result));
    }

    /// <summary>A hung OpenTrack (stopped with SIGSTOP) ignores F9 and the close request: the stop kills it.</summary>
    [Fact]
    public void StopKillsAnOpenTrackThatDoesNotClose()
    {
        using var app = new App();
        int pid = 0;
        var result = Run(app, $"{Call}ManualStartButton\nwait 1\n{Call}StopOpenTrackButton\n{Call}IsOpenTrackRunning", () =>
        {
            SpinWait.SpinUntil(() => (pid = Running().FirstOrDefault(p => Read(() => File.ReadAllText($"/proc/{p}/comm")) == "opentrack\n")) != 0, 5000);
            if (pid > 0) Process.Start("kill", $"-STOP {pid}").WaitForExit();
        });
        Assert.Contains($"强制终止进程: {pid} (opentrack)", result.Output);
        Assert.Contains($"{Call}IsOpenTrackRunning: False", result.Lines);
        Assert.Equal(0, result.Count("close requested"));
    }

    /// <summary>In this process's engine stand-in: a second launcher, as when a scene holding one loads again.</summary>
    [Fact]
    public void ASecondLauncherDestroysItselfAndLeavesOpenTrackRunning()
    {
        var launcher = new UnityEngine.GameObject("OpenTrackLauncher").AddComponent<OpenTrackLauncher>();
        try
        {
            launcher.ManualStartButton();
            Thread.Sleep(200);
            new UnityEngine.GameObject("OpenTrackLauncher").AddComponent<OpenTrackLauncher>();
            UnityEngine.Player.Frame();
            Thread.Sleep(200);
            Assert.True(launcher.IsOpenTrackRunning());
        }
        finally
        {
            UnityEngine.Object.Destroy(launcher.gameObject);
            UnityEngine.Player.Frame();
        }
    }
}
