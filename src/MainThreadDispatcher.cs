/*
 * Runs actions on Unity's main thread. Enqueue may be called from any thread and adds to a locked
 * queue, which Update drains each frame. Instance finds or creates a persistent host on first use
 * and returns null once the application is quitting. Cleanup can be triggered by the quit manager,
 * Application.quitting or OnDestroy, and a flag makes it run only once.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections;

public class MainThreadDispatcher : MonoBehaviour
{
    private static MainThreadDispatcher _instance;
    private readonly Queue<Action> _actions = new Queue<Action>();
    private bool _isApplicationQuitting = false;
    private bool _resourcesCleaned = false;
    private static bool s_isApplicationQuitting = false;

    /// <summary>
    /// Creating a GameObject is a Unity API call, so the first access to Instance must come from
    /// the main thread.
    /// </summary>
    public static MainThreadDispatcher Instance
    {
        get
        {
            if (s_isApplicationQuitting)
                return null;

            if (_instance == null)
            {
                _instance = FindObjectOfType<MainThreadDispatcher>();
                if (_instance == null && !s_isApplicationQuitting)
                {
                    GameObject host = new GameObject("MainThreadDispatcher");
                    _instance = host.AddComponent<MainThreadDispatcher>();
                    DontDestroyOnLoad(host);
                }
            }
            return _instance;
        }
    }

    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);

        if (ApplicationQuitManager.Instance != null)
        {
            ApplicationQuitManager.Instance.RegisterCleanupAction(CleanupResources, 30, "主线程调度器清理");
        }

        Application.quitting += OnApplicationQuitting;
    }

    private void OnApplicationQuitting()
    {
        _isApplicationQuitting = true;
        s_isApplicationQuitting = true;
        CleanupResources();
    }

    private void CleanupResources()
    {
        if (_resourcesCleaned) return;

        // The unlocked test skips the lock on later calls, and the locked test stops two
        // concurrent callers from both running the cleanup.
        lock (this)
        {
            if (_resourcesCleaned) return;
            _resourcesCleaned = true;

            Log("开始清理主线程调度器资源");

            StopAllCoroutines();

            lock (_actions)
            {
                _actions.Clear();
            }

            try
            {
                Application.quitting -= OnApplicationQuitting;
            }
            catch { }

            Log("主线程调度器资源已清理");
        }
    }

    private void Log(string message)
    {
        if (_isApplicationQuitting) return;

        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.Log($"[{timestamp}] MainThreadDispatcher: {message}");
    }

    private void Update()
    {
        if (_isApplicationQuitting) return;

        // Only the actions queued before this frame run; one that an action enqueues waits for the
        // next Update, so a task that reschedules itself cannot keep this loop going.
        lock (_actions)
        {
            int pending = _actions.Count;
            while (pending-- > 0)
            {
                Action action = _actions.Dequeue();
                // Each action's exception is logged on its own, so one failure does not stop the
                // rest of the batch. The lock is held throughout, so other threads calling Enqueue
                // wait until the batch finishes.
                try
                {
                    action?.Invoke();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"主线程执行错误: {e.Message}");
                }
            }
        }
    }

    public void Enqueue(Action action)
    {
        if (_isApplicationQuitting || action == null) return;

        lock (_actions)
        {
            _actions.Enqueue(action);
        }
    }

    /// <summary>
    /// Uses StartCoroutine, so unlike Enqueue it belongs on the main thread. WaitForSeconds counts
    /// scaled game time, and the action runs on a later Update once the delay has passed.
    /// </summary>
    public void EnqueueWithDelay(Action action, float delaySeconds)
    {
        if (_isApplicationQuitting || action == null) return;

        StartCoroutine(DelayedAction(action, delaySeconds));
    }

    private IEnumerator DelayedAction(Action action, float delaySeconds)
    {
        if (_isApplicationQuitting) yield break;

        yield return new WaitForSeconds(delaySeconds);
        Enqueue(action);
    }

    private void OnDestroy()
    {
        // Cleanup also runs here when the object is destroyed without a quit, such as a duplicate
        // destroyed in Awake.
        if (!_resourcesCleaned)
        {
            CleanupResources();
        }

        UnityEngine.Debug.Log("MainThreadDispatcher OnDestroy完成");
    }
}
