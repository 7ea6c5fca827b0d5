using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Runs the start (example.dll) as a new user would: a fresh HOME, commands on standard input,
/// the output read back. Each test gets its own HOME, so runs do not share settings.
/// </summary>
public sealed class App : IDisposable
{
    public string Home { get; } = Directory.CreateTempSubdirectory("companion-test-").FullName;
    public string DataDir => Path.Combine(Home, ".config", "unity3d", "DefaultCompany", "GlassesCompanion");
    public static string ProgramDir => AppContext.BaseDirectory;
    /// <summary>The program folder runs start from: ProgramDir, or the copy CopyProgram made.</summary>
    public string Program { get; private set; } = ProgramDir;

    /// <summary>From now on runs a copy of the program made in Home, whose files the test may change; returns its folder.</summary>
    public string CopyProgram()
    {
        Program = Path.Combine(Home, "program");
        foreach (var file in Directory.GetFiles(ProgramDir, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(Program, Path.GetRelativePath(ProgramDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        return Program;
    }

    public Result Run(string commands, string scene = null, int timeoutSeconds = 120)
    {
        using var live = new Live(this, scene);
        live.Send(commands, waitForShows: false);
        return live.Quit(timeoutSeconds);
    }

    public void Dispose()
    {
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}

/// <summary>The start kept running, so a test can change the disk between commands.</summary>
sealed class Live : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();
    private int shows;

    public Live(App app, string scene)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = app.Home,
        };
        psi.ArgumentList.Add(Path.Combine(app.Program, "example.dll"));
        if (scene != null) { psi.ArgumentList.Add("--scene"); psi.ArgumentList.Add(scene); }
        psi.Environment["HOME"] = app.Home;
        psi.Environment.Remove("XDG_CONFIG_HOME");
        process = Process.Start(psi);
        DataReceivedEventHandler add = (_, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
        process.OutputDataReceived += add;
        process.ErrorDataReceived += add;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    private string Output { get { lock (output) return output.ToString(); } }

    /// <summary>Sends the commands and returns once all their show lines are printed.</summary>
    public void Send(string commands, bool waitForShows = true)
    {
        process.StandardInput.Write(commands.Replace("\r", "").Trim() + "\n");
        process.StandardInput.Flush();
        if (!waitForShows) return;
        shows += commands.Split('\n').Count(l => l.StartsWith("show "));
        var clock = Stopwatch.StartNew();
        while (Output.Split('\n').Count(l => l.StartsWith("show ")) < shows)
        {
            if (clock.Elapsed.TotalSeconds > 60) throw new TimeoutException(Output);
            Thread.Sleep(20);
        }
    }

    public Result Quit(int timeoutSeconds = 60)
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(timeoutSeconds * 1000)) throw new TimeoutException($"the start did not quit within {timeoutSeconds}s:\n{Output}");
        process.WaitForExit();
        return new Result(Output, process.ExitCode);
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}

public record Result(string Output, int ExitCode)
{
    public string[] Lines => Output.Split('\n');

    /// <summary>The n-th "show PATH:" line (0 = first), without its prefix.</summary>
    public string Show(string path, int n = 0) =>
        Lines.Where(l => l.StartsWith($"show {path}: ")).Select(l => l.Substring($"show {path}: ".Length)).ElementAtOrDefault(n)
        ?? throw new Xunit.Sdk.XunitException($"no 'show {path}' number {n} in:\n{Output}");

    /// <summary>The quoted text="..." of a show line.</summary>
    public string Text(string path, int n = 0) => Regex.Match(Show(path, n), "text=\"(.*?)\"( |$)").Groups[1].Value;

    public int Count(string fragment) => Lines.Count(l => l.Contains(fragment));
}
