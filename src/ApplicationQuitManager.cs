using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Runs every registered cleanup action once when the application quits, lowest priority number
/// first, each guarded so one failure does not stop the others.
/// </summary>
public class ApplicationQuitManager : MonoBehaviour
{
    private static ApplicationQuitManager _instance;

    /// <summary>
    /// Actions registered without a priority run after all prioritised ones.
    /// </summary>
    private const int DefaultPriority = int.MaxValue;

    private class CleanupEntry
    {
        public Action action;
        public int priority;
        public string description;
    }

    private readonly List<CleanupEntry> _cleanupActions = new List<CleanupEntry>();

    public bool IsQuitting { get; private set; }

    public static ApplicationQuitManager Instance
    {
        get
        {
            // Once quitting has begun no new object is created; the existing instance is kept.
            if (_instance == null && (_instance is null || !_instance.IsQuitting))
            {
                _instance = FindObjectOfType<ApplicationQuitManager>();
                if (_instance == null)
                {
                    GameObject host = new GameObject("ApplicationQuitManager");
                    _instance = host.AddComponent<ApplicationQuitManager>();
                    DontDestroyOnLoad(host);
                }
            }
            return _instance;
        }
    }

    #region 日志工具方法
    private void Log(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.Log($"[{timestamp}] ApplicationQuitManager: {message}");
    }

    private void LogError(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogError($"[{timestamp}] ApplicationQuitManager: {message}");
    }
    #endregion

    #region 生命周期方法
    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);
        Application.quitting += OnQuitting;
    }

    private void OnApplicationQuit()
    {
        OnQuitting();
    }

    private void OnDestroy()
    {
        Application.quitting -= OnQuitting;
    }
    #endregion

    #region 清理注册
    /// <summary>
    /// Registers an action to run at quit. A second registration of the same delegate is ignored.
    /// </summary>
    public void RegisterCleanupAction(Action action, int priority = DefaultPriority, string description = "")
    {
        if (action == null || _cleanupActions.Exists(entry => entry.action == action)) return;

        _cleanupActions.Add(new CleanupEntry
        {
            action = action,
            priority = priority,
            description = description
        });
    }

    public void UnregisterCleanupAction(Action action)
    {
        _cleanupActions.RemoveAll(entry => entry.action == action);
    }
    #endregion

    #region 退出处理
    /// <summary>
    /// Runs once, from Application.quitting or OnApplicationQuit, whichever comes first.
    /// </summary>
    private void OnQuitting()
    {
        if (IsQuitting) return;
        IsQuitting = true;

        Log($"应用程序退出，开始执行 {_cleanupActions.Count} 个清理操作");

        // OrderBy is stable: equal priorities run in registration order.
        foreach (CleanupEntry entry in _cleanupActions.OrderBy(e => e.priority).ToList())
        {
            try
            {
                entry.action();
            }
            catch (Exception ex)
            {
                LogError($"清理操作失败 [{entry.description}]: {ex.Message}");
            }
        }

        Log("所有清理操作已执行");
    }
    #endregion
}
