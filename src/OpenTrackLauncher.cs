/*
 * Starts an external tracker executable bundled under StreamingAssets, and stops it when the app
 * quits or the component is destroyed. On Windows, Start schedules StartOpenTrack after 3 s.
 * StartOpenTrack tries a launch with --start, then a plain launch followed by an F9 keystroke
 * after 3 s, then a plain launch, and stops at the first that succeeds. Stopping is one blocking
 * sequence: F9 to the tracker window, WM_CLOSE to windows found by title, then killing processes
 * by name. _resourcesCleaned limits that sequence to one run until the next StartOpenTrack, and
 * _isApplicationQuitting turns the public buttons and Update into no-ops once shutdown starts.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using System.IO;
using System.Collections;
using Debug = UnityEngine.Debug;

public class OpenTrackLauncher : MonoBehaviour
{
    // 进程对象
    private Process openTrackProcess;

    // 应用程序退出标志
    private bool _isApplicationQuitting = false;
    private bool _isCleaningUp = false;
    /// <summary>
    /// Cleared only by StartOpenTrack, so after one stop the sequence does not run again until a
    /// new launch.
    /// </summary>
    private bool _resourcesCleaned = false;

    // 静态标志，避免重复清理
    private static readonly object _lockObject = new object();
    /// <summary>
    /// Shared across instances, but only OnApplicationQuitting reads or sets it.
    /// </summary>
    private static bool s_isApplicationQuitting = false;

    // 常量定义
    private const uint WM_CLOSE = 0x0010;
    private const uint WM_QUIT = 0x0012;
    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_KEYUP = 0x0101;
    private const int VK_F9 = 0x78;
    private const byte VK_F9_KEY = 0x78;
    private const uint KEYEVENTF_KEYDOWN = 0x0000;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    // P/Invoke声明
    [DllImport("user32.dll")]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// The key goes into the system-wide input stream and reaches whichever window is in front,
    /// which is why callers bring the tracker window forward first.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, IntPtr dwExtraInfo);

    /// <summary>
    /// Queues the message and returns without waiting for the window to handle it, so callers sleep
    /// and then check the process list.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    // 路径属性
    private static string OpenTrackExePath => Path.Combine(
        Application.streamingAssetsPath,
        "opentrack-app",
        "install",
        "opentrack.exe"
    );

    /// <summary>
    /// Used as the working directory, so the executable starts in its own install folder.
    /// </summary>
    private static string OpenTrackDir => Path.Combine(
        Application.streamingAssetsPath,
        "opentrack-app",
        "install"
    );

    // 日志方法
    private void Log(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.Log($"[{timestamp}] OpenTrackLauncher: {message}");
    }

    private void LogWarning(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogWarning($"[{timestamp}] OpenTrackLauncher: {message}");
    }

    private void LogError(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogError($"[{timestamp}] OpenTrackLauncher: {message}");
    }

    // Start方法
    void Start()
    {
        if (_isApplicationQuitting) return;

        Log("OpenTrackLauncher 启动");

        // Only Windows players and the editor launch automatically; elsewhere nothing happens
        // here, but the public buttons can still be called.
        if (Application.platform == RuntimePlatform.WindowsPlayer ||
            Application.platform == RuntimePlatform.WindowsEditor)
        {
            // Invoked by method name after 3 s, so renaming StartOpenTrack would silently stop the
            // automatic launch.
            Invoke("StartOpenTrack", 3f);
        }
    }

    // 单例实例
    private static OpenTrackLauncher _instance;
    /// <summary>
    /// Finds an existing launcher or creates one on a new persistent GameObject. AddComponent runs
    /// that component's Awake immediately, and Awake adopts it as _instance.
    /// </summary>
    public static OpenTrackLauncher Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<OpenTrackLauncher>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("OpenTrackLauncher");
                    _instance = go.AddComponent<OpenTrackLauncher>();
                    DontDestroyOnLoad(go);
                }
            }
            return _instance;
        }
    }

    // Awake方法
    void Awake()
    {
        // A second launcher destroys itself before registering anything, and its OnDestroy then
        // returns early.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);

        // The stop sequence is reachable from ApplicationQuitManager, Application.quitting,
        // OnApplicationQuit, OnDestroy and the buttons; _resourcesCleaned keeps it from running
        // more than once.
        if (ApplicationQuitManager.Instance != null)
        {
            ApplicationQuitManager.Instance.RegisterCleanupAction(
                CleanupOpenTrackResources,
                priority: 5,
                description: "OpenTrack进程清理"
            );
        }

        // 订阅应用程序退出事件
        Application.quitting += OnApplicationQuitting;

        Log("OpenTrackLauncher单例初始化完成");
    }

    // 应用程序退出时的处理
    private void OnApplicationQuitting()
    {
        // Both flags are set before cleaning, so after the stop sequence no button, Update call or
        // coroutine can start the tracker again.
        if (_isApplicationQuitting || s_isApplicationQuitting) return;

        Log("收到应用程序退出信号");

        _isApplicationQuitting = true;
        s_isApplicationQuitting = true;

        CleanupOpenTrackResources();
    }

    // 统一的资源清理方法
    private void CleanupOpenTrackResources()
    {
        // The flag is checked outside and again inside the lock. The lock object is static while
        // the flag belongs to the instance, so cleanups of different instances are also
        // serialised.
        if (_resourcesCleaned) return;

        lock (_lockObject)
        {
            if (_resourcesCleaned) return;
            // Set before any step runs, so a repeat call returns at once even if a step throws.
            _resourcesCleaned = true;

            try
            {
                // Every step blocks the calling thread. With one window found and a tracker that
                // ignores WM_CLOSE, the waits are 150 ms for F9, 200, 300 after posting, 1000
                // before the recheck and 300 more. Up to 1000 per killed process comes on top, so
                // roughly 3 s pass on the main thread.
                Log("开始强制停止OpenTrack进程");

                // 1. 停止协程
                StopAllCoroutines();

                // 2. 直接发送F9键
                SendF9KeyToStop();

                // 3. 等待一下让跟踪停止
                Thread.Sleep(200);

                // 4. 优雅关闭窗口
                CloseOpenTrackWindowGracefully();

                // 5. 等待窗口关闭
                Thread.Sleep(300);

                // 6. 强制杀死进程
                ForceKillOpenTrackProcesses();

                Log("OpenTrack安全停止完成");
            }
            catch (Exception ex)
            {
                // If any step throws, the kill step still runs; it catches its own errors, so this
                // fallback cannot throw.
                LogError($"安全停止OpenTrack时发生异常: {ex.Message}");
                // 确保进程被杀死
                ForceKillOpenTrackProcesses();
            }
        }
    }

    // 安全停止方法（保持向后兼容）
    private void SafeStopOpenTrack()
    {
        CleanupOpenTrackResources();
    }

    // 发送F9键停止跟踪
    private bool SendF9KeyToStop()
    {
        try
        {
            Log("尝试发送F9键停止OpenTrack跟踪");

            // Two window titles are tried in turn; if neither matches, no key is sent and the
            // method returns false.
            IntPtr hWnd = FindWindow(null, "opentrack");
            if (hWnd == IntPtr.Zero)
            {
                hWnd = FindWindow(null, "OpenTrack");
            }

            if (hWnd != IntPtr.Zero)
            {
                // The 100 ms pause after the focus change and the 50 ms between key-down and
                // key-up are both spent blocking the calling thread.
                SetForegroundWindow(hWnd);
                Thread.Sleep(100);

                keybd_event(VK_F9, 0, KEYEVENTF_KEYDOWN, IntPtr.Zero);
                Thread.Sleep(50);
                keybd_event(VK_F9, 0, KEYEVENTF_KEYUP, IntPtr.Zero);

                Log("已发送F9键停止跟踪");
                return true;
            }
            else
            {
                Log("未找到OpenTrack窗口，跳过发送F9键");
                return false;
            }
        }
        catch (Exception ex)
        {
            LogError($"发送F9键失败: {ex.Message}");
            return false;
        }
    }

    // 优雅关闭窗口方法
    private bool CloseOpenTrackWindowGracefully()
    {
        try
        {
            Log("尝试优雅关闭OpenTrack窗口");

            // All four title lookups happen up front. If two titles resolve to the same handle,
            // that window is posted to again, and each successful post adds 300 ms.
            IntPtr[] windowHandles = new IntPtr[]
            {
                FindWindow(null, "opentrack"),
                FindWindow(null, "OpenTrack"),
                FindWindow(null, "opentrack 2.3"),
                FindWindow(null, "opentrack ")
            };

            bool anyWindowClosed = false;

            foreach (IntPtr hWnd in windowHandles)
            {
                if (hWnd != IntPtr.Zero)
                {
                    if (PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero))
                    {
                        Log($"已发送关闭消息到窗口: 0x{hWnd.ToInt64():X}");
                        anyWindowClosed = true;
                        Thread.Sleep(300);
                    }
                }
            }

            if (anyWindowClosed)
            {
                Log("已尝试优雅关闭所有OpenTrack窗口");
            }

            // 检查进程是否已退出
            if (!IsOpenTrackProcessRunning())
            {
                Log("OpenTrack已成功关闭");
                return true;
            }

            // 等待窗口关闭
            Thread.Sleep(1000);

            // One more second is allowed before the final check; CleanupOpenTrackResources ignores
            // this result and runs the kill step either way.
            return !IsOpenTrackProcessRunning();
        }
        catch (Exception ex)
        {
            LogError($"优雅关闭窗口失败: {ex.Message}");
            return false;
        }
    }

    // 强制终止进程方法
    private void ForceKillOpenTrackProcesses()
    {
        try
        {
            Log("开始强制终止OpenTrack进程");

            // 方法1: 通过进程名查找
            Process[] processes = Process.GetProcessesByName("opentrack");

            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        Log($"强制终止进程: {process.Id} ({process.ProcessName})");
                        process.Kill();
                        process.WaitForExit(1000);
                    }
                }
                catch (Exception ex)
                {
                    LogWarning($"终止进程 {process.Id} 失败: {ex.Message}");
                }
            }

            // 方法2: 直接根据已知路径查找
            try
            {
                // The name derived from OpenTrackExePath equals the first pass's literal, so this
                // pass mainly catches processes still alive after it. It runs only when the
                // executable file exists and swallows all errors.
                if (File.Exists(OpenTrackExePath))
                {
                    string processName = Path.GetFileNameWithoutExtension(OpenTrackExePath);
                    Process[] targetProcesses = Process.GetProcessesByName(processName);

                    foreach (var process in targetProcesses)
                    {
                        try
                        {
                            if (!process.HasExited)
                            {
                                Log($"强制终止进程(通过exe名): {process.Id} ({process.ProcessName})");
                                process.Kill();
                                process.WaitForExit(1000);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // The count is the size of the first lookup, including processes that had already
            // exited or could not be killed; the second pass is not counted.
            Log($"已强制终止 {processes.Length} 个OpenTrack进程");
        }
        catch (Exception ex)
        {
            LogError($"强制终止进程失败: {ex.Message}");
        }
    }

    // 检查进程是否在运行
    private bool IsOpenTrackProcessRunning()
    {
        try
        {
            // Any process with this name counts, not only the one this component launched, and a
            // failed lookup reports not running.
            Process[] processes = Process.GetProcessesByName("opentrack");
            return processes.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    // 公共方法 - 启动OpenTrack
    public void StartOpenTrack()
    {
        if (_isApplicationQuitting) return;

        // Re-arms the stop sequence, so a later quit or stop button cleans up the new process.
        _resourcesCleaned = false;

        Log("启动OpenTrack");
        // The handle of an earlier start is released before a new process takes its place.
        openTrackProcess?.Dispose();
        openTrackProcess = null;

        // Each fallback runs only if the previous one failed. A missing executable makes all three
        // fail, and only the first logs the path.
        bool success = TryLaunchWithStartParameter();
        if (!success)
        {
            Log("方法1失败，尝试方法2...");
            success = TryLaunchAndSendF9Key();
        }
        if (!success)
        {
            Log("方法2失败，尝试方法3...");
            success = TrySimpleLaunch();
        }

        if (success)
        {
            Log("OpenTrack启动成功");
        }
        else
        {
            LogError("OpenTrack启动失败");
        }
    }

    // 方法1: 使用--start参数启动
    private bool TryLaunchWithStartParameter()
    {
        if (_isApplicationQuitting) return false;

        try
        {
            if (!File.Exists(OpenTrackExePath))
            {
                LogError($"OpenTrack可执行文件不存在: {OpenTrackExePath}");
                return false;
            }

            Log("尝试使用 --start 参数启动...");

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = OpenTrackExePath,
                WorkingDirectory = OpenTrackDir,
                Arguments = "--start",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal,
                CreateNoWindow = false
            };

            openTrackProcess = Process.Start(startInfo);

            // Success here needs a non-null process that is still alive right after Start. One
            // that exits at once sends control to the next method, which starts another process.
            if (openTrackProcess != null && !openTrackProcess.HasExited)
            {
                Log($"✓ 使用--start参数启动成功！进程ID: {openTrackProcess.Id}");
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            LogError($"使用--start参数启动失败: {ex.Message}");
            return false;
        }
    }

    // 方法2: 启动后自动发送F9键
    private bool TryLaunchAndSendF9Key()
    {
        if (_isApplicationQuitting) return false;

        try
        {
            if (!File.Exists(OpenTrackExePath))
            {
                return false;
            }

            Log("启动OpenTrack，然后发送F9键...");

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = OpenTrackExePath,
                WorkingDirectory = OpenTrackDir,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal,
                CreateNoWindow = false
            };

            openTrackProcess = Process.Start(startInfo);

            if (openTrackProcess == null)
            {
                return false;
            }

            Log($"✓ OpenTrack启动成功！进程ID: {openTrackProcess.Id}");

            // Success is reported before the keystroke. The F9 press follows 3 s later from a
            // coroutine, and only if shutdown has not begun by then.
            StartCoroutine(SendF9KeyAfterDelay());

            return true;
        }
        catch (Exception ex)
        {
            LogError($"启动后发送F9键失败: {ex.Message}");
            return false;
        }
    }

    // 延迟发送F9键的协程
    private IEnumerator SendF9KeyAfterDelay()
    {
        if (_isApplicationQuitting) yield break;

        Log("等待3秒后发送F9键...");
        yield return new WaitForSeconds(3f);

        if (_isApplicationQuitting) yield break;

        // Reuses the shutdown helper, so the key is sent only when a tracker window is found; the
        // same F9 press is sent both after launch and during shutdown.
        SendF9KeyToStop();
        Log("已发送F9键");
    }

    // 发送F9键方法
    private void SendF9Key()
    {
        if (_isApplicationQuitting) return;

        try
        {
            IntPtr hWnd = FindWindow(null, "opentrack");
            if (hWnd == IntPtr.Zero)
            {
                hWnd = FindWindow(null, "OpenTrack");
            }

            if (hWnd != IntPtr.Zero)
            {
                SetForegroundWindow(hWnd);
                Log("已将OpenTrack窗口带到前台");
            }

            // Unlike SendF9KeyToStop, this sends F9 even when no tracker window was found, so the
            // key then reaches whatever window is in front; the sleeps block the main thread for
            // 250 ms.
            Thread.Sleep(200);

            keybd_event(VK_F9, 0, KEYEVENTF_KEYDOWN, IntPtr.Zero);
            Thread.Sleep(50);
            keybd_event(VK_F9, 0, KEYEVENTF_KEYUP, IntPtr.Zero);

            Log("✓ F9键发送成功！");
        }
        catch (Exception ex)
        {
            LogError($"发送F9键失败: {ex.Message}");
        }
    }

    // 方法3: 简单启动
    private bool TrySimpleLaunch()
    {
        if (_isApplicationQuitting) return false;

        try
        {
            if (!File.Exists(OpenTrackExePath))
            {
                return false;
            }

            Log("直接启动OpenTrack...");

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = OpenTrackExePath,
                WorkingDirectory = OpenTrackDir,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal,
                CreateNoWindow = false
            };

            openTrackProcess = Process.Start(startInfo);

            // Only a null process counts as failure here; an immediate exit is not checked.
            if (openTrackProcess != null)
            {
                Log($"✓ OpenTrack启动成功！进程ID: {openTrackProcess.Id}");
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            LogError($"直接启动失败: {ex.Message}");
            return false;
        }
    }

    // 公共方法 - 手动启动按钮
    public void ManualStartButton()
    {
        if (_isApplicationQuitting) return;

        Log("手动启动OpenTrack");
        StartOpenTrack();
    }

    // 公共方法 - 手动发送F9键按钮
    public void ManualSendF9Button()
    {
        if (_isApplicationQuitting) return;

        Log("手动发送F9键");
        SendF9Key();
    }

    // 公共方法 - 停止OpenTrack按钮
    public void StopOpenTrackButton()
    {
        if (_isApplicationQuitting) return;

        // After one stop, further calls do nothing until StartOpenTrack re-arms _resourcesCleaned.
        SafeStopOpenTrack();
    }

    // 公共方法 - 获取OpenTrack是否正在运行
    public bool IsOpenTrackRunning()
    {
        if (_isApplicationQuitting) return false;

        return IsOpenTrackProcessRunning();
    }

    // 公共方法 - 重启OpenTrack
    public void RestartOpenTrackButton()
    {
        if (_isApplicationQuitting) return;

        Log("重启OpenTrack");
        // Stop and start both run on the main thread with a 1 s sleep between them, so the frame
        // freezes for the whole stop sequence plus that second.
        StopOpenTrackButton();
        Thread.Sleep(1000);
        StartOpenTrack();
    }

    // OnApplicationQuit方法
    private void OnApplicationQuit()
    {
        if (_isApplicationQuitting) return;

        Log("OnApplicationQuit被调用");
        // Sets only the instance flag. If OnApplicationQuitting has already cleaned up,
        // _resourcesCleaned makes SafeStopOpenTrack return at once.
        _isApplicationQuitting = true;

        SafeStopOpenTrack();
    }

    // Update方法
    void Update()
    {
        if (_isApplicationQuitting) return;

        // 检查进程状态
        if (openTrackProcess != null && openTrackProcess.HasExited)
        {
            Log("OpenTrack进程已退出");
            openTrackProcess.Dispose();
            openTrackProcess = null;
        }
    }

    void OnDestroy()
    {
        // _isCleaningUp is never set in this class, so only a duplicate that destroyed itself in
        // Awake returns here: it owns no process and cleans up nothing.
        if (_isCleaningUp || _instance != this) return;

        Log("OnDestroy被调用");
        _isApplicationQuitting = true;

        try
        {
            // Unsubscribes from the static Application.quitting, so the event no longer refers to
            // this destroyed component.
            Application.quitting -= OnApplicationQuitting;
        }
        catch { }

        if (!_resourcesCleaned)
        {
            CleanupOpenTrackResources();
        }

        Log("OpenTrackLauncher 资源已清理");
    }

    public void SafeStopAllOpenTrackProcesses()
    {
        if (_isApplicationQuitting) return;

        // Stops every process with the tracker's name, not only the one launched here.
        SafeStopOpenTrack();
    }

    // 紧急强制停止方法
    public void ForceStopImmediately()
    {
        // Skips the F9 and WM_CLOSE steps and ignores both _isApplicationQuitting and
        // _resourcesCleaned. Any process whose lower-cased name contains the text is killed
        // without waiting for it to exit, so the method returns quickly while processes may still
        // be closing.
        try
        {
            Log("立即强制停止OpenTrack");

            // 立即杀死所有OpenTrack进程
            Process[] processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                try
                {
                    if (process.ProcessName.ToLower().Contains("opentrack") && !process.HasExited)
                    {
                        Log($"立即杀死进程: {process.Id} ({process.ProcessName})");
                        process.Kill();
                    }
                }
                catch { }
            }

            // 如果专属进程还在运行，也杀死它
            if (openTrackProcess != null && !openTrackProcess.HasExited)
            {
                try
                {
                    openTrackProcess.Kill();
                }
                catch { }
                // The handle is disposed and cleared even if Kill failed, so Update stops polling
                // it.
                openTrackProcess.Dispose();
                openTrackProcess = null;
            }

            Log("立即强制停止完成");
        }
        catch (Exception ex)
        {
            LogError($"立即强制停止失败: {ex.Message}");
        }
    }
}
