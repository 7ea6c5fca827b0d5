/*
 * Reports whether Steam and SteamVR are installed and gives their product versions, asking
 * SteamVRConfigManager after EnsureInitialized. When initialization fails, both checks report not
 * installed with empty strings.
 */
using System.Diagnostics;
using System.IO;
using UnityEngine;

/// <summary>
/// Steam and SteamVR detection for the environment check, answered by SteamVRConfigManager's
/// path scan. Versions are the ProductVersion of steam.exe and of the SteamVR executable.
/// </summary>
public static class SteamDetectionTool
{
    public struct SteamCheckResult
    {
        public bool isInstalled;
        public string version;
        public string steamRootPath;
    }

    public struct SteamVRCheckResult
    {
        public bool isInstalled;
        public string version;
    }

    /// <summary>
    /// Empty where the file is missing or records no version.
    /// </summary>
    private static string GetProductVersion(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return "";
        return FileVersionInfo.GetVersionInfo(filePath).ProductVersion ?? "";
    }

    public static SteamCheckResult CheckSteamInstalled()
    {
        // Strings start empty rather than null, and isInstalled starts false.
        SteamCheckResult result = new SteamCheckResult { version = "", steamRootPath = "" };
        if (!SteamVRConfigManager.EnsureInitialized()) return result;

        result.isInstalled = SteamVRConfigManager.Instance.IsSteamInstalled();
        if (result.isInstalled)
        {
            result.steamRootPath = PlayerPrefs.GetString("SteamInstallPath", "");
            // With no SteamInstallPath preference the root is empty, and Path.Combine gives just
            // "steam.exe", a path relative to the working directory.
            result.version = GetProductVersion(Path.Combine(result.steamRootPath, "steam.exe"));
        }
        return result;
    }

    public static SteamVRCheckResult CheckSteamVRInstalled(string steamRootPath)
    {
        SteamVRCheckResult result = new SteamVRCheckResult { version = "" };
        // An empty root reports not installed; otherwise the root goes unused and the manager's
        // own paths decide.
        if (string.IsNullOrEmpty(steamRootPath) || !SteamVRConfigManager.EnsureInitialized()) return result;

        SteamVRConfigManager manager = SteamVRConfigManager.Instance;
        // Runs before the installed check; its return value is not used here.
        manager.GetSteamVRPath();
        result.isInstalled = manager.IsSteamVRInstalled();
        if (result.isInstalled)
        {
            result.version = GetProductVersion(manager.GetSteamVRExecutablePath());
        }
        return result;
    }

    public static void RefreshSteamPathCache()
    {
        if (SteamVRConfigManager.EnsureInitialized())
        {
            SteamVRConfigManager.Instance.RescanSteamPaths();
        }
    }
}
