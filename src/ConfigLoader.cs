using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The startup settings saved in persistentDataPath/config.json.
/// </summary>
[Serializable]
public class GameConfig
{
    public int port = 4241;
}

/// <summary>
/// Loads, validates and saves GameConfig as JSON.
/// </summary>
public static class ConfigLoader
{
    private static string ConfigPath => Path.Combine(Application.persistentDataPath, "config.json");

    private static void LogWarning(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogWarning($"[{timestamp}] {message}");
    }

    /// <summary>
    /// A missing or unreadable file gives the default config.
    /// </summary>
    public static GameConfig Load()
    {
        try
        {
            GameConfig config = JsonUtility.FromJson<GameConfig>(File.ReadAllText(ConfigPath));
            if (config != null) return config;
            LogWarning("配置文件为空，使用默认配置");
        }
        catch (Exception ex)
        {
            LogWarning($"读取配置文件失败，使用默认配置: {ex.Message}");
        }
        return new GameConfig();
    }

    public static void Save(GameConfig config)
    {
        File.WriteAllText(ConfigPath, JsonUtility.ToJson(config, true));
    }

    public static bool ValidatePort(int port)
    {
        return port >= 1 && port <= 65535;
    }
}
