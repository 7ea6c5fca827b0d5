using System.Diagnostics;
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

    public Result Run(string commands, string scene = null, int timeoutSeconds = 120, string programDir = null)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Home,
        };
        psi.ArgumentList.Add(Path.Combine(programDir ?? ProgramDir, "example.dll"));
        if (scene != null) { psi.ArgumentList.Add("--scene"); psi.ArgumentList.Add(scene); }
        psi.Environment["HOME"] = Home;
        psi.Environment.Remove("XDG_CONFIG_HOME");
        using var process = Process.Start(psi);
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(commands.Replace("\r", "").Trim() + "\n");
        process.StandardInput.Close();
        if (!process.WaitForExit(timeoutSeconds * 1000))
        {
            process.Kill(true);
            throw new TimeoutException($"the start did not quit within {timeoutSeconds}s:\n{stdout.Result}");
        }
        return new Result(stdout.Result + stderr.Result, process.ExitCode);
    }

    public void Dispose()
    {
        try { Directory.Delete(Home, true); } catch (IOException) { }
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
