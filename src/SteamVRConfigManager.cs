/*
 * Locates Steam and SteamVR on a Windows machine, copies a bundled opentrack folder into SteamVR's
 * drivers directory, keeps a JSON settings file there in step with an in-memory VRConfigData, and
 * stops, starts or restarts SteamVR processes. One instance survives scene loads. Its Awake runs
 * Initialize, which scans paths, checks or installs the driver, then loads the file. Every setter
 * edits configData and calls SaveConfig, which writes the SteamVR file plus a copy under
 * persistentDataPath and raises OnConfigDataUpdated. Most methods return early once _isQuitting is
 * set, either by CleanupOnQuit or by StopAllFileOperations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

public class SteamVRConfigManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake to run or by EnsureInitialized; Instance is null before either has
    /// happened.
    /// </summary>
    private static SteamVRConfigManager _instance;
    public static SteamVRConfigManager Instance => _instance;

    /// <summary>
    /// These four paths are filled by ScanAndSetSteamPaths, which assigns all of them on every run,
    /// so a value typed in the Inspector is replaced as soon as Initialize scans. An empty value
    /// makes the matching getter rescan.
    /// </summary>
    [Header("SteamVR Paths")]
    [SerializeField] private string steamVRPath = "";
    [SerializeField] private string openTrackDriverPath = "";
    /// <summary>
    /// Points at resources/settings/default.vrsettings inside the driver folder; LoadConfig and
    /// SaveConfig read and write JSON at this path.
    /// </summary>
    [SerializeField] private string defaultConfigPath = "";
    /// <summary>
    /// Filled from FindSteamVRExecutable; LaunchSteamVR refuses to start when this is empty or the
    /// file is missing on disk.
    /// </summary>
    [SerializeField] private string steamVrExecutablePath = "";
    
    [Header("Default Values")]
    [SerializeField] private int defaultScreenWidth = 1920;
    [SerializeField] private int defaultScreenHeight = 1080;
    /// <summary>
    /// 43 is also the upper bound SetFOV clamps to, so the default sits at the top of the accepted
    /// range.
    /// </summary>
    [SerializeField] private float defaultFOV = 43.0f;
    /// <summary>
    /// The default device size is 3840x1080; SaveConfig halves the width for renderWidth, giving
    /// 1920.
    /// </summary>
    [SerializeField] private int defaultDeviceWidth = 3840;
    [SerializeField] private int defaultDeviceHeight = 1080;
    /// <summary>
    /// With no initializer both distortion defaults are 0 unless set in the Inspector;
    /// SetDistortionValues clamps later user values into 0 to 1.
    /// </summary>
    [SerializeField] private float defaultDistortionK1;
    [SerializeField] private float defaultDistortionK2;
    
    /// <summary>
    /// Cached from Screen.currentResolution by UpdateCurrentComputerResolution, which falls back to
    /// 1920x1080 when the read throws.
    /// </summary>
    private int _currentComputerWidth = 1920;
    private int _currentComputerHeight = 1080;
    
    /// <summary>
    /// Created in Initialize. GetConfigData and every event hand out this same reference, so a
    /// caller that edits it changes the live values without writing the file.
    /// </summary>
    private VRConfigData configData;
    /// <summary>
    /// isSteamVRInstalled gates LoadConfig, SaveConfig, LaunchSteamVR and driver installation; only
    /// ScanAndSetSteamPaths assigns it.
    /// </summary>
    private bool isSteamInstalled = false;
    private bool isSteamVRInstalled = false;
    /// <summary>
    /// Set once the language handler is attached, so Start does not attach it a second time.
    /// </summary>
    private bool languageEventSubscribed = false;
    
    /// <summary>
    /// _isQuitting stops most methods at entry and silences Log and LogWarning; nothing in this
    /// class sets it back to false.
    /// </summary>
    private bool _isQuitting = false;
    /// <summary>
    /// _isCleaningUp blocks a nested CleanupOnQuit on the same thread, which the reentrant lock
    /// alone would let through; the static lock serializes cleanup across threads.
    /// </summary>
    private bool _isCleaningUp = false;
    private static readonly object _cleanupLock = new object();
    
    /// <summary>
    /// Handle to the last process this component started; it is disposed before each new launch and
    /// during cleanup.
    /// </summary>
    private Process _steamVRProcess;
    /// <summary>
    /// Mirrors the latest result of a running check, a kill or a launch.
    /// </summary>
    private bool _isSteamVRRunning = false;
    
    /// <summary>
    /// Raised through the SafeInvoke methods, which skip them once quitting; ClearEventSubscribers
    /// drops every handler during cleanup.
    /// </summary>
    public event Action<bool> OnSteamVRStatusChanged;
    public event Action<bool> OnOpenTrackStatusChanged;
    public event Action<VRConfigData> OnConfigDataUpdated;

    /// <summary>
    /// Plain data mirrored into the opentrack JSON. Distortion, FOV, device size and the computer
    /// width reach the file, while the computer height stays in memory.
    /// </summary>
    [Serializable]
    public class VRConfigData
    {
        public int computerResolutionW;
        public int computerResolutionH;
        public float distortionK1;
        public float distortionK2;
        public float fov;
        public int deviceResolutionW;
        public int deviceResolutionH;
    }

    #region 安全日志方法
    
    /// <summary>
    /// Log and LogWarning do nothing after _isQuitting is set, while LogError always writes, so
    /// during cleanup only errors reach the console. Each message is prefixed with local time to
    /// the millisecond in brackets.
    /// </summary>
    private void Log(string message)
    {
        if (_isQuitting) return;
        
        string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.Log($"[{timestamp}] {message}");
    }
    
    private void LogWarning(string message)
    {
        if (_isQuitting) return;
        
        string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogWarning($"[{timestamp}] {message}");
    }
    
    private void LogError(string message)
    {
        string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogError($"[{timestamp}] {message}");
    }
    
    #endregion
    
    #region 初始化和清理
    
    /// <summary>
    /// The first instance claims the singleton and stays across scenes. A later one destroys its
    /// whole GameObject, which also removes any other components on that object.
    /// </summary>
    private void Awake()
    {
        Log("SteamVRConfigManager Awake 开始执行");
        
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);

            // Cleanup is registered with ApplicationQuitManager only if that manager already
            // exists at this moment; otherwise OnDestroy is the only trigger.
            if (ApplicationQuitManager.Instance != null)
            {
                ApplicationQuitManager.Instance.RegisterCleanupAction(CleanupOnQuit);
            }

            Log("SteamVRConfigManager 实例创建成功");
            
            // Resolution is read here and again inside Initialize. The language subscription runs
            // as a coroutine, so it may complete on later frames.
            UpdateCurrentComputerResolution();
            SubscribeToLanguageEvents();
            Initialize();
        }
        else
        {
            LogWarning("已存在 SteamVRConfigManager 实例，销毁当前对象");
            Destroy(gameObject);
        }
    }
    
    /// <summary>
    /// Called by ApplicationQuitManager or by OnDestroy. _isQuitting is set before the Log calls
    /// below, so those messages are suppressed and only LogError output appears. SteamVR processes
    /// are killed first, then the handle, the language handler, event subscribers, coroutines and
    /// pending Invoke calls are released. _isCleaningUp returns to false afterwards, but
    /// _isQuitting stays true, so the component remains inert.
    /// </summary>
    private void CleanupOnQuit()
    {
        lock (_cleanupLock)
        {
            if (_isCleaningUp) return;
            _isCleaningUp = true;
            _isQuitting = true;
            
            try
            {
                Log("开始安全清理SteamVRConfigManager资源...");
                
                StopSteamVRProcessesImmediately();
                // Dispose releases the handle only; it does not end the process.
                _steamVRProcess?.Dispose();
                
                if (LocalizationSystem.Instance != null)
                {
                    LocalizationSystem.Instance.OnLanguageChanged -= OnLanguageChanged;
                    Log("已取消订阅语言切换事件");
                }
                
                ClearEventSubscribers();
                
                StopAllCoroutines();
                CancelInvoke();
                
                Log("SteamVRConfigManager资源清理完成");
            }
            catch (Exception e)
            {
                LogError($"清理资源时发生异常: {e.Message}");
            }
            finally
            {
                _isCleaningUp = false;
            }
        }
    }
    
    /// <summary>
    /// Kills every process whose lower-cased name contains vrserver, vrstartup, vrcompositor or
    /// steamvr, with no graceful close and no wait. Substring matching means a name such as
    /// mysteamvrtool also matches. A failure on one process, such as access denied, is swallowed so
    /// the loop continues.
    /// </summary>
    private void StopSteamVRProcessesImmediately()
    {
        try
        {
            Log("立即停止所有SteamVR相关进程");
            var processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                try
                {
                    string processName = process.ProcessName.ToLower();
                    if (processName.Contains("vrserver") || 
                        processName.Contains("vrstartup") || 
                        processName.Contains("vrcompositor") ||
                        processName.Contains("steamvr"))
                    {
                        Log($"强制终止进程: {process.ProcessName} (ID: {process.Id})");
                        process.Kill();
                        process.Dispose();
                    }
                }
                catch
                {
                }
            }
            Log("所有SteamVR进程已停止");
            _isSteamVRRunning = false;
        }
        catch (Exception e)
        {
            LogError($"停止SteamVR进程失败: {e.Message}");
        }
    }
    
    /// <summary>
    /// Screen.currentResolution is the display's current mode, not the game window size, so a
    /// 2560x1440 monitor gives 2560x1440 even when the window is smaller.
    /// </summary>
    private void UpdateCurrentComputerResolution()
    {
        try
        {
            _currentComputerWidth = Screen.currentResolution.width;
            _currentComputerHeight = Screen.currentResolution.height;
            Log($"获取当前电脑分辨率: {_currentComputerWidth}x{_currentComputerHeight}");
        }
        catch (System.Exception e)
        {
            LogError($"获取电脑分辨率失败: {e.Message}");
            _currentComputerWidth = 1920;
            _currentComputerHeight = 1080;
        }
    }
    
    #endregion

    #region SteamVR进程管理

    /// <summary>
    /// Scans all processes and stops at the first name containing vrserver, vrstartup or
    /// vrcompositor. Unlike the kill methods it does not match steamvr, so a process whose name has
    /// only that fragment is not counted as running. The result is stored in _isSteamVRRunning and
    /// logged on every call. Processes that throw when their name is read are skipped.
    /// </summary>
    public bool IsSteamVRRunning()
    {
        try
        {
            var processes = Process.GetProcesses();
            bool isRunning = false;
            
            foreach (Process process in processes)
            {
                try
                {
                    string processName = process.ProcessName.ToLower();
                    if (processName.Contains("vrserver") || 
                        processName.Contains("vrstartup") || 
                        processName.Contains("vrcompositor"))
                    {
                        Log($"检测到SteamVR核心进程正在运行: {process.ProcessName} (ID: {process.Id})");
                        isRunning = true;
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
            
            _isSteamVRRunning = isRunning;
            if (isRunning)
            {
                Log("SteamVR正在运行");
            }
            else
            {
                Log("SteamVR未在运行");
            }
            return isRunning;
        }
        catch (Exception e)
        {
            LogError($"检查SteamVR进程时出错: {e.Message}");
            _isSteamVRRunning = false;
            return false;
        }
    }
    /// <summary>
    /// Runs synchronously on the caller's thread. KillSteamVRProcesses may wait up to 2 seconds per
    /// process and then a fixed 3-second sleep follows, so with two matching processes the call can
    /// block for about 7 seconds. Nothing happens when SteamVR is not already running.
    /// </summary>
    public void RestartSteamVR()
    {
        try
        {
            if (_isQuitting) return;
            
            Log("检查是否重启SteamVR...");
            
            if (IsSteamVRRunning())
            {
                Log("SteamVR正在运行，开始重启流程...");
                
                Log("关闭SteamVR进程...");
                KillSteamVRProcesses();
                
                Log("等待进程关闭...");
                System.Threading.Thread.Sleep(3000);
                
                // A second check after the sleep: if any core process survived, the relaunch is
                // abandoned and the user is asked to close SteamVR by hand.
                if (IsSteamVRRunning())
                {
                    LogWarning("SteamVR未能完全关闭，请手动关闭");
                    return;
                }
                
                Log("启动SteamVR...");
                LaunchSteamVR();
                
                Log("SteamVR重启完成");
            }
            else
            {
                Log("SteamVR未在运行，跳过重启操作 - 不启动也不重启");
            }
        }
        catch (Exception e)
        {
            LogError($"重启SteamVR失败: {e.Message}");
        }
    }

    /// <summary>
    /// Graceful variant of the immediate stop, using the same four name fragments. Each match first
    /// gets CloseMainWindow, then 2000 ms to exit before Kill. A failure on one process is logged
    /// and the loop moves on, and the running flag is cleared even if some kills failed.
    /// </summary>
    private void KillSteamVRProcesses()
    {
        try
        {
            var processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                try
                {
                    string processName = process.ProcessName.ToLower();
                    if (processName.Contains("vrserver") || 
                        processName.Contains("vrstartup") || 
                        processName.Contains("vrcompositor") ||
                        processName.Contains("steamvr"))
                    {
                        Log($"关闭SteamVR进程: {process.ProcessName} (ID: {process.Id})");
                        process.CloseMainWindow();
                        if (!process.WaitForExit(2000))
                        {
                            process.Kill();
                            Log("强制结束进程: " + process.ProcessName);
                        }
                        process.Dispose();
                    }
                }
                catch (Exception e)
                {
                    LogWarning($"关闭进程 {process?.ProcessName} 失败: {e.Message}");
                }
            }
            Log("所有SteamVR进程已关闭");
            _isSteamVRRunning = false;
        }
        catch (Exception e)
        {
            LogError($"关闭SteamVR进程时出错: {e.Message}");
        }
    }

    /// <summary>
    /// Starts SteamVR only when no core process runs, SteamVR was verified by the last scan and the
    /// executable path names an existing file.
    /// </summary>
    public void LaunchSteamVR()
    {
        try
        {
            if (_isQuitting) return;
            
            if (IsSteamVRRunning())
            {
                Log("SteamVR已经在运行，无需启动");
                return;
            }
            
            if (!isSteamVRInstalled || string.IsNullOrEmpty(steamVrExecutablePath))
            {
                LogWarning("SteamVR未安装或找不到可执行文件，无法启动");
                return;
            }
            
            if (!File.Exists(steamVrExecutablePath))
            {
                LogError($"SteamVR可执行文件不存在: {steamVrExecutablePath}");
                return;
            }
            
            Log($"启动SteamVR: {steamVrExecutablePath}");
            var processInfo = new ProcessStartInfo
            {
                FileName = steamVrExecutablePath,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The previous handle is disposed before being replaced, so only the newest launch is
            // tracked. Process.Start can return null when no new process is started, which the
            // null-conditional Id in the log tolerates.
            _steamVRProcess?.Dispose();
            _steamVRProcess = Process.Start(processInfo);
            _isSteamVRRunning = true;
            
            Log($"已启动SteamVR进程 (ID: {_steamVRProcess?.Id})");
            
            // The coroutine checks again after 5 seconds and only logs the outcome; it does not
            // retry.
            StartCoroutine(CheckSteamVRStartup());
        }
        catch (Exception e)
        {
            LogError($"启动SteamVR失败: {e.Message}");
            _isSteamVRRunning = false;
        }
    }

    private IEnumerator CheckSteamVRStartup()
    {
        yield return new WaitForSeconds(5.0f);
        
        if (IsSteamVRRunning())
        {
            Log("SteamVR启动成功");
        }
        else
        {
            LogWarning("SteamVR可能未启动成功");
        }
    }

    /// <summary>
    /// Writes first, then restarts SteamVR only if it is running, so the relaunched SteamVR starts
    /// after the new file is on disk. RestartSteamVR checks the running state again itself, so the
    /// process list is scanned once more before any kill.
    /// </summary>
    public void SaveConfigAndHandleSteamVR()
    {
        if (_isQuitting) return;
        
        Log("=== 保存配置流程开始 ===");
        
        Log("1. 保存配置...");
        SaveConfig();
        
        Log("2. 保存后检查SteamVR状态...");
        bool isSteamVrRunningAfterSave = IsSteamVRRunning();
        Log($"保存后SteamVR状态: {(isSteamVrRunningAfterSave ? "运行中" : "未运行")}");
        
        if (isSteamVrRunningAfterSave)
        {
            Log("3. SteamVR正在运行，执行重启...");
            RestartSteamVR();
        }
        else
        {
            Log("3. SteamVR未在运行，跳过重启");
        }
        
        Log("=== 保存配置流程结束 ===");
    }

    /// <summary>
    /// Same sequence as SaveConfigAndHandleSteamVR with defaults restored first;
    /// RestoreDefaultConfig already saves, so no separate save step is needed.
    /// </summary>
    public void RestoreDefaultConfigAndHandleSteamVR()
    {
        if (_isQuitting) return;
        
        Log("=== 恢复默认配置流程开始 ===");
        
        Log("1. 恢复默认配置...");
        RestoreDefaultConfig();
        
        Log("2. 恢复后检查SteamVR状态...");
        bool isSteamVrRunningAfterRestore = IsSteamVRRunning();
        Log($"恢复后SteamVR状态: {(isSteamVrRunningAfterRestore ? "运行中" : "未运行")}");
        
        if (isSteamVrRunningAfterRestore)
        {
            Log("3. SteamVR正在运行，执行重启...");
            RestartSteamVR();
        }
        else
        {
            Log("3. SteamVR未在运行，跳过重启");
        }
        
        Log("=== 恢复默认配置流程结束 ===");
    }

    /// <summary>
    /// Resets configData to the Inspector defaults plus the current display size, then saves. These
    /// are the same values Initialize and CreateDefaultConfig build, for example a 3840x1080 device
    /// and FOV 43.
    /// </summary>
    public void RestoreDefaultConfig()
    {
        try
        {
            if (_isQuitting) return;
            
            Log("开始恢复默认配置");
            
            UpdateCurrentComputerResolution();
            
            configData.computerResolutionW = _currentComputerWidth;
            configData.computerResolutionH = _currentComputerHeight;
            configData.distortionK1 = defaultDistortionK1;
            configData.distortionK2 = defaultDistortionK2;
            configData.fov = defaultFOV;
            configData.deviceResolutionW = defaultDeviceWidth;
            configData.deviceResolutionH = defaultDeviceHeight;
            
            Log($"恢复默认配置 - 电脑分辨率: {configData.computerResolutionW}x{configData.computerResolutionH}, " +
                $"设备分辨率: {configData.deviceResolutionW}x{configData.deviceResolutionH}, " +
                $"FOV: {configData.fov}, 曲率: {configData.distortionK1}/{configData.distortionK2}");
            
            SaveConfig();
            
            Log("默认配置恢复完成");
        }
        catch (Exception e)
        {
            LogError($"恢复默认配置失败: {e.Message}");
        }
    }

    #endregion

    #region 语言切换处理

    private void SubscribeToLanguageEvents()
    {
        StartCoroutine(SubscribeToLanguageEventsDelayed());
    }
    
    /// <summary>
    /// Polls every 0.1 s for up to 50 tries, about 5 seconds, until LocalizationSystem exists.
    /// StartCoroutine runs this up to its first yield at once, so if the system already exists the
    /// handler is attached during Awake. Removing the handler before adding it keeps a single
    /// handler even if this runs after Start has already attached one.
    /// </summary>
    private IEnumerator SubscribeToLanguageEventsDelayed()
    {
        int maxAttempts = 50;
        int attempt = 0;
        
        while (LocalizationSystem.Instance == null && attempt < maxAttempts && !_isQuitting)
        {
            yield return new WaitForSeconds(0.1f);
            attempt++;
        }
        
        if (_isQuitting) yield break;
        
        if (LocalizationSystem.Instance != null)
        {
            LocalizationSystem.Instance.OnLanguageChanged -= OnLanguageChanged;
            LocalizationSystem.Instance.OnLanguageChanged += OnLanguageChanged;
            languageEventSubscribed = true;
            Log("成功订阅语言切换事件");
        }
        else
        {
            LogWarning("LocalizationSystem 未找到，语言切换事件订阅失败");
        }
    }

    #endregion

    #region 核心逻辑
    
    /// <summary>
    /// Order matters. configData must exist before LoadConfig writes into it, and
    /// ScanAndSetSteamPaths must set isSteamVRInstalled and openTrackDriverPath before
    /// CheckAndInstallOpenTrackDriver reads them. The final running check only refreshes the stored
    /// flag.
    /// </summary>
    private void Initialize()
    {
        if (_isQuitting) return;
        
        UpdateCurrentComputerResolution();
        
        configData = new VRConfigData
        {
            computerResolutionW = _currentComputerWidth,
            computerResolutionH = _currentComputerHeight,
            distortionK1 = defaultDistortionK1,
            distortionK2 = defaultDistortionK2,
            fov = defaultFOV,
            deviceResolutionW = defaultDeviceWidth,
            deviceResolutionH = defaultDeviceHeight
        };
        
        ScanAndSetSteamPaths();
        CheckAndInstallOpenTrackDriver();
        LoadConfig();
        
        IsSteamVRRunning();
    }

    /// <summary>
    /// Rebuilds all four path fields. If Steam is not found, every path is cleared. Otherwise the
    /// SteamVR folder is located and verified, and the driver, settings and executable paths are
    /// derived from it, or cleared when verification fails. For a SteamVR folder
    /// D:\S\steamapps\common\SteamVR, the settings file becomes that folder plus
    /// drivers\opentrack\resources\settings\default.vrsettings.
    /// </summary>
    private void ScanAndSetSteamPaths()
    {
        if (_isQuitting) return;
        
        Log("开始扫描Steam和SteamVR安装路径");
        
        string steamInstallPath = FindSteamInstallPath();
        if (string.IsNullOrEmpty(steamInstallPath))
        {
            LogError("未找到Steam安装路径");
            isSteamInstalled = false;
            steamVRPath = "";
            openTrackDriverPath = "";
            defaultConfigPath = "";
            steamVrExecutablePath = "";
            return;
        }
        
        Log($"找到Steam安装路径: {steamInstallPath}");
        isSteamInstalled = true;
        
        steamVRPath = FindSteamVRInAllLibraries(steamInstallPath);
        Log($"检测到的SteamVR路径: {steamVRPath}");
        
        isSteamVRInstalled = IsSteamVRProperlyInstalled(steamVRPath);
        Log($"SteamVR有效安装状态: {isSteamVRInstalled}");
        
        if (isSteamVRInstalled && !string.IsNullOrEmpty(steamVRPath))
        {
            openTrackDriverPath = Path.Combine(steamVRPath, "drivers", "opentrack");
            defaultConfigPath = Path.Combine(openTrackDriverPath, "resources", "settings", "default.vrsettings");
            
            steamVrExecutablePath = FindSteamVRExecutable(steamVRPath);
            if (!string.IsNullOrEmpty(steamVrExecutablePath))
            {
                Log($"找到SteamVR可执行文件: {steamVrExecutablePath}");
            }
            else
            {
                LogWarning("未找到SteamVR可执行文件");
            }
        }
        else
        {
            Log("SteamVR未正确安装，不设置相关路径");
            openTrackDriverPath = "";
            defaultConfigPath = "";
            steamVrExecutablePath = "";
        }
        
        Log($"Steam路径扫描完成");
        Log($"安装状态: Steam={isSteamInstalled}, SteamVR={isSteamVRInstalled}");
    }

    /// <summary>
    /// Counts up to five pieces of evidence: the win64 and win32 vrstartup.exe, steamvr.vrmanifest,
    /// the drivers folder, and a manifest file found by FindSteamVRManifestFile. Two are enough. A
    /// folder holding only drivers scores 1 and fails, while drivers plus the win64 launcher scores
    /// 2 and passes. The manifest search can walk whole drives, so this check can be slow.
    /// </summary>
    private bool IsSteamVRProperlyInstalled(string steamVRPath)
    {
        if (_isQuitting) return false;
        
        if (string.IsNullOrEmpty(steamVRPath) || !Directory.Exists(steamVRPath))
        {
            Log("SteamVR文件夹不存在");
            return false;
        }
        
        List<string> verificationPaths = new List<string>();
        
        verificationPaths.Add(Path.Combine(steamVRPath, "bin", "win64", "vrstartup.exe"));
        verificationPaths.Add(Path.Combine(steamVRPath, "bin", "win32", "vrstartup.exe"));
        verificationPaths.Add(Path.Combine(steamVRPath, "steamvr.vrmanifest"));
        verificationPaths.Add(Path.Combine(steamVRPath, "drivers"));
        
        int validCount = 0;
        foreach (var path in verificationPaths)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (File.Exists(path) || Directory.Exists(path))
                {
                    validCount++;
                    Log($"SteamVR验证通过: {path} 存在");
                }
            }
        }
        
        // A manifest found anywhere counts, even one in a different library from steamVRPath.
        string manifestPath = FindSteamVRManifestFile();
        if (!string.IsNullOrEmpty(manifestPath) && File.Exists(manifestPath))
        {
            validCount++;
            Log($"SteamVR验证通过: 找到manifest文件 {manifestPath}");
        }
        
        bool isValid = validCount >= 2;
        
        if (isValid)
        {
            Log("SteamVR验证通过：为有效安装");
        }
        else
        {
            LogWarning($"SteamVR验证失败 - 仅满足 {validCount} 个条件（需要至少2个）");
        }
        
        return isValid;
    }

    /// <summary>
    /// Search order: steamapps\common\SteamVR under the Steam root, then each library listed in
    /// libraryfolders.vdf, then three fixed folder layouts on every ready fixed drive. When nothing
    /// is found it still returns the default path, so the result is non-null except when quitting,
    /// and IsSteamVRProperlyInstalled decides whether that folder is real.
    /// </summary>
    private string FindSteamVRInAllLibraries(string steamRootPath)
    {
        try
        {
            if (_isQuitting) return null;
            
            string defaultSteamVRPath = Path.Combine(steamRootPath, "steamapps", "common", "SteamVR");
            if (Directory.Exists(defaultSteamVRPath))
            {
                return defaultSteamVRPath;
            }
        
            string libraryFoldersPath = Path.Combine(steamRootPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(libraryFoldersPath))
            {
                string[] lines = File.ReadAllLines(libraryFoldersPath);
                foreach (string line in lines)
                {
                    if (_isQuitting) break;
                    
                    // Only lines with escaped double backslashes count as library entries.
                    // Splitting on quotes and the tabs around them, with empty parts removed,
                    // leaves the key at [0] and the path at [1].
                    if (line.Contains("\"path\"") && line.Contains("\\\\"))
                    {
                        string[] parts = line.Split(new char[] { '"', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            // The file stores each backslash doubled, so a stored D:\\Games\\Lib
                            // becomes D:\Games\Lib here.
                            string libraryPath = parts[1].Replace("\\\\", "\\");
                            string librarySteamVRPath = Path.Combine(libraryPath, "steamapps", "common", "SteamVR");
                            if (Directory.Exists(librarySteamVRPath))
                            {
                                Log($"在Steam库 {libraryPath} 中找到SteamVR");
                                return librarySteamVRPath;
                            }
                        }
                    }
                }
            }
            
            // Fallback guesses per fixed drive; with drives C and D this checks six folders and
            // returns the first that exists.
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (_isQuitting) break;
                
                if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                {
                    string[] possiblePaths = {
                        Path.Combine(drive.Name, "SteamLibrary", "steamapps", "common", "SteamVR"),
                        Path.Combine(drive.Name, "Games", "Steam", "steamapps", "common", "SteamVR"),
                        Path.Combine(drive.Name, "Steam", "steamapps", "common", "SteamVR")
                    };
                    
                    foreach (string path in possiblePaths)
                    {
                        if (Directory.Exists(path))
                        {
                            Log($"在驱动器 {drive.Name} 找到SteamVR: {path}");
                            return path;
                        }
                    }
                }
            }
        
            LogWarning("未在任何Steam库中找到SteamVR");
            return defaultSteamVRPath;
        }
        catch (Exception e)
        {
            LogError($"查找SteamVR库路径失败: {e.Message}");
            return Path.Combine(steamRootPath, "steamapps", "common", "SteamVR");
        }
    }

    /// <summary>
    /// Looks for a fixed manifest file name in the Steam root's steamapps folder, then in each
    /// listed library, and last recursively across every ready fixed drive. The first hit wins. Any
    /// exception during one drive's recursive search ends that drive and moves on to the next.
    /// Because it calls FindSteamInstallPath, it can also store a found Steam path in PlayerPrefs.
    /// </summary>
    private string FindSteamVRManifestFile()
    {
        try
        {
            if (_isQuitting) return null;
            
            string manifestFileName = "appmanifest_250820.acf";
            
            string steamRootPath = FindSteamInstallPath();
            if (!string.IsNullOrEmpty(steamRootPath))
            {
                string defaultManifestPath = Path.Combine(steamRootPath, "steamapps", manifestFileName);
                if (File.Exists(defaultManifestPath))
                {
                    return defaultManifestPath;
                }
                
                string libraryFoldersPath = Path.Combine(steamRootPath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(libraryFoldersPath))
                {
                    string[] lines = File.ReadAllLines(libraryFoldersPath);
                    foreach (string line in lines)
                    {
                        if (_isQuitting) break;
                        
                        if (line.Contains("\"path\"") && line.Contains("\\\\"))
                        {
                            string[] parts = line.Split(new char[] { '"', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 2)
                            {
                                string libraryPath = parts[1].Replace("\\\\", "\\");
                                string steamVRManifestPath = Path.Combine(libraryPath, "steamapps", manifestFileName);
                                if (File.Exists(steamVRManifestPath))
                                {
                                    return steamVRManifestPath;
                                }
                            }
                        }
                    }
                }
            }
            
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (_isQuitting) break;
                
                if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                {
                    try
                    {
                        string[] foundFiles = Directory.GetFiles(drive.Name, manifestFileName, SearchOption.AllDirectories);
                        if (foundFiles.Length > 0)
                        {
                            return foundFiles[0];
                        }
                    }
                    catch { }
                }
            }
            
            return null;
        }
        catch (Exception e)
        {
            LogError($"查找manifest文件失败: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Tries five candidates in order and returns the first that exists on disk: the win64
    /// vrstartup.exe is preferred and vrserver.exe is a last resort. Null input or no hit returns
    /// null, which ScanAndSetSteamPaths stores as the executable path.
    /// </summary>
    private string FindSteamVRExecutable(string steamVRPath)
    {
        if (string.IsNullOrEmpty(steamVRPath))
            return null;
            
        string[] executablePaths = {
            Path.Combine(steamVRPath, "bin", "win64", "vrstartup.exe"),
            Path.Combine(steamVRPath, "bin", "win32", "vrstartup.exe"),
            Path.Combine(steamVRPath, "vrstartup.exe"),
            Path.Combine(steamVRPath, "bin", "win64", "vrserver.exe"),
            Path.Combine(steamVRPath, "bin", "win32", "vrserver.exe")
        };
        
        foreach (string exePath in executablePaths)
        {
            if (File.Exists(exePath))
            {
                return exePath;
            }
        }
        
        return null;
    }

    /// <summary>
    /// A path counts only if steam.exe sits in it. The PlayerPrefs value is tried first and is
    /// deleted if it no longer qualifies. Candidates then come from config.vdf, the running steam
    /// process, the per-drive scan and the common list, in that order. The first valid one is saved
    /// back to PlayerPrefs. Candidates can repeat; the first match returns, so a duplicate costs
    /// only one extra check.
    /// </summary>
    private string FindSteamInstallPath()
    {
        try
        {
            if (_isQuitting) return null;
            
            string savedPath = PlayerPrefs.GetString("SteamInstallPath", "");
            if (!string.IsNullOrEmpty(savedPath) && Directory.Exists(savedPath))
            {
                if (File.Exists(Path.Combine(savedPath, "steam.exe")))
                {
                    Log($"从PlayerPrefs找到Steam路径: {savedPath}");
                    return savedPath;
                }
                else
                {
                    LogWarning("保存的Steam路径无效，重新扫描");
                    PlayerPrefs.DeleteKey("SteamInstallPath");
                }
            }
            
            List<string> foundPaths = new List<string>();
            
            string steamFromConfig = GetSteamPathFromConfig();
            if (!string.IsNullOrEmpty(steamFromConfig))
            {
                foundPaths.Add(steamFromConfig);
            }
            
            string steamFromProcess = GetSteamPathFromRunningProcess();
            if (!string.IsNullOrEmpty(steamFromProcess))
            {
                foundPaths.Add(steamFromProcess);
            }
            
            foundPaths.AddRange(ScanAllDrivesForSteam());
            
            foundPaths.AddRange(GetCommonSteamPaths());
            
            foreach (string path in foundPaths)
            {
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path) && 
                    File.Exists(Path.Combine(path, "steam.exe")))
                {
                    Log($"找到有效的Steam路径: {path}");
                    PlayerPrefs.SetString("SteamInstallPath", path);
                    return path;
                }
            }
            
            LogWarning("未找到Steam安装路径");
            return null;
        }
        catch (Exception e)
        {
            LogError($"查找Steam路径时出错: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only looks under UserProfile\Steam. It first takes BaseInstallFolder from config.vdf.
    /// Failing that, it returns UserProfile\Steam itself when any library listed there contains a
    /// SteamVR folder. The caller still requires steam.exe in whatever comes back.
    /// </summary>
    private string GetSteamPathFromConfig()
    {
        try
        {
            if (_isQuitting) return null;
            
            string steamConfigFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Steam", "config", "config.vdf");

            if (File.Exists(steamConfigFilePath))
            {
                string steamPath = ExtractSteamPathFromConfigFile(steamConfigFilePath);
                if (!string.IsNullOrEmpty(steamPath))
                {
                    return steamPath;
                }
            }

            string libraryFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Steam", "steamapps", "libraryfolders.vdf");
                
            if (File.Exists(libraryFile))
            {
                string[] lines = File.ReadAllLines(libraryFile);
                foreach (string line in lines)
                {
                    if (_isQuitting) break;
                    
                    if (line.Contains("\"path\"") && line.Contains("\\\\"))
                    {
                        // Splitting only on quotes keeps the tab runs as pieces:
                        // \t\t"path"\t\t"D:\\Lib" gives [\t\t, path, \t\t, D:\\Lib, empty], so the
                        // value sits at index 3, not at index 1 as in the tab-aware split used in
                        // the library searches.
                        string[] parts = line.Split('"');
                        if (parts.Length >= 4)
                        {
                            string potentialSteamVRPath = Path.Combine(parts[3].Replace("\\\\", "\\"), "steamapps", "common", "SteamVR");
                            if (Directory.Exists(potentialSteamVRPath))
                            {
                                string steamPath = Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                    "Steam");
                                if (Directory.Exists(steamPath))
                                {
                                    return steamPath;
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }
        catch (Exception e)
        {
            LogWarning($"读取Steam配置文件失败: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the first BaseInstallFolder entry whose value names an existing directory; once one
    /// matches, later entries are not looked at. Read or parse errors are logged as warnings and
    /// give null.
    /// </summary>
    private string ExtractSteamPathFromConfigFile(string configPath)
    {
        try
        {
            string[] lines = File.ReadAllLines(configPath);
            foreach (string line in lines)
            {
                if (_isQuitting) break;
                
                // Matches any key that contains BaseInstallFolder, such as a numbered variant; the
                // same quote split puts the value at index 3.
                if (line.Contains("BaseInstallFolder"))
                {
                    string[] parts = line.Split('"');
                    if (parts.Length >= 4)
                    {
                        string path = parts[3].Replace("\\\\", "\\");
                        if (Directory.Exists(path))
                        {
                            return path;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            LogWarning($"解析配置文件失败: {e.Message}");
        }
        return null;
    }

    /// <summary>
    /// Uses the folder of the first steam process whose main module path can be read. Reading
    /// MainModule can throw for a process the current user can't inspect; such a process is logged
    /// and skipped.
    /// </summary>
    private string GetSteamPathFromRunningProcess()
    {
        try
        {
            if (_isQuitting) return null;
            
            var processes = Process.GetProcessesByName("steam");
            foreach (var process in processes)
            {
                try
                {
                    string steamPath = Path.GetDirectoryName(process.MainModule.FileName);
                    if (!string.IsNullOrEmpty(steamPath) && Directory.Exists(steamPath))
                    {
                        return steamPath;
                    }
                }
                catch (Exception e)
                {
                    LogWarning($"获取进程路径失败: {e.Message}");
                }
            }
        }
        catch (Exception e)
        {
            LogWarning($"查找Steam进程失败: {e.Message}");
        }
        return null;
    }

    /// <summary>
    /// Checks six folder layouts on each ready fixed drive and keeps every one that holds
    /// steam.exe, so one machine can yield several paths. The order follows the drive list, then
    /// the array below.
    /// </summary>
    private List<string> ScanAllDrivesForSteam()
    {
        List<string> steamPaths = new List<string>();
        
        try
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (_isQuitting) break;
                
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    try
                    {
                        string[] possiblePaths = {
                            Path.Combine(drive.Name, "Program Files (x86)", "Steam"),
                            Path.Combine(drive.Name, "Program Files", "Steam"),
                            Path.Combine(drive.Name, "Steam"),
                            Path.Combine(drive.Name, "Games", "Steam"),
                            Path.Combine(drive.Name, "SteamLibrary"),
                            Path.Combine(drive.Name, "Valve", "Steam")
                        };
                        
                        foreach (string path in possiblePaths)
                        {
                            if (_isQuitting) break;
                            
                            if (Directory.Exists(path) && File.Exists(Path.Combine(path, "steam.exe")))
                            {
                                steamPaths.Add(path);
                                Log($"在驱动器 {drive.Name} 找到Steam: {path}");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWarning($"扫描驱动器 {drive.Name} 失败: {e.Message}");
                    }
                }
            }
        }
        catch (Exception e)
        {
            LogWarning($"扫描驱动器失败: {e.Message}");
        }
        
        return steamPaths;
    }

    /// <summary>
    /// Returns existing folders from a fixed list of special folders and drive-letter guesses,
    /// without checking for steam.exe; FindSteamInstallPath and GetAllFoundSteamPaths apply that
    /// check.
    /// </summary>
    private List<string> GetCommonSteamPaths()
    {
        if (_isQuitting) return new List<string>();
        
        List<string> paths = new List<string>();
        
        string[] commonPaths = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam", "steam"),
            "C:\\Steam",
            "D:\\Steam",
            "E:\\Steam",
            "F:\\Steam",
            "C:\\Games\\Steam",
            "D:\\Games\\Steam",
            "E:\\Games\\Steam"
        };
        
        foreach (string path in commonPaths)
        {
            if (Directory.Exists(path))
            {
                paths.Add(path);
            }
        }
        
        return paths;
    }

    /// <summary>
    /// Each of the four getters rescans only when its own field is empty. A rescan rewrites all
    /// four fields, and if SteamVR stays unfound the field stays empty, so every later call scans
    /// again.
    /// </summary>
    public string GetSteamVRExecutablePath()
    {
        if (_isQuitting) return null;
        
        if (string.IsNullOrEmpty(steamVrExecutablePath))
        {
            ScanAndSetSteamPaths();
        }
        return steamVrExecutablePath;
    }

    public string GetSteamVRPath()
    {
        if (_isQuitting) return null;
        
        if (string.IsNullOrEmpty(steamVRPath))
        {
            ScanAndSetSteamPaths();
        }
        return steamVRPath;
    }

    public string GetOpenTrackDriverPath()
    {
        if (_isQuitting) return null;
        
        if (string.IsNullOrEmpty(openTrackDriverPath))
        {
            ScanAndSetSteamPaths();
        }
        return openTrackDriverPath;
    }

    public string GetDefaultConfigPath()
    {
        if (_isQuitting) return null;
        
        if (string.IsNullOrEmpty(defaultConfigPath))
        {
            ScanAndSetSteamPaths();
        }
        return defaultConfigPath;
    }

    /// <summary>
    /// Backup subscription. If LocalizationSystem exists now and the coroutine started in Awake has
    /// not attached the handler yet, it is attached here. Removing before adding keeps a single
    /// handler even if the coroutine attaches it later as well.
    /// </summary>
    void Start()
    {
        if (_isQuitting) return;
        
        Log("SteamVRConfigManager Start 执行");
        
        if (LocalizationSystem.Instance != null && !languageEventSubscribed)
        {
            LogWarning("Start中检测到语言事件未订阅，重新订阅");
            LocalizationSystem.Instance.OnLanguageChanged -= OnLanguageChanged;
            LocalizationSystem.Instance.OnLanguageChanged += OnLanguageChanged;
            languageEventSubscribed = true;
        }
    }

    /// <summary>
    /// The handler only logs the change.
    /// </summary>
    private void OnLanguageChanged()
    {
        if (_isQuitting) return;
        Log("检测到语言切换，SteamVRConfigManager刷新");
    }

    /// <summary>
    /// Raises OnSteamVRStatusChanged with false when Steam or a verified SteamVR is missing, and
    /// true otherwise. It then installs the driver if its folder is absent, or reports true if the
    /// folder is present. Steam is located again here, which may reuse the PlayerPrefs entry, while
    /// SteamVR relies on the flag from the last scan. An existing driver folder counts as installed
    /// whatever it contains.
    /// </summary>
    public void CheckAndInstallOpenTrackDriver()
    {
        try
        {
            if (_isQuitting) return;
            
            Log("开始检查 Steam 和 SteamVR 安装状态");

            if (string.IsNullOrEmpty(FindSteamInstallPath()))
            {
                LogError("Steam 未安装");
                SafeInvokeSteamVRStatusChanged(false);
                return;
            }

            Log("Steam 已安装");

            if (!isSteamVRInstalled)
            {
                LogError("SteamVR 未正确安装");
                SafeInvokeSteamVRStatusChanged(false);
                return;
            }

            Log("SteamVR 已正确安装");
            SafeInvokeSteamVRStatusChanged(true);

            if (!Directory.Exists(openTrackDriverPath))
            {
                Log("OpenTrack 驱动未安装，开始安装");
                InstallOpenTrackDriver();
            }
            else
            {
                Log("OpenTrack 驱动已安装");
                SafeInvokeOpenTrackStatusChanged(true);
            }
        }
        catch (Exception e)
        {
            LogError($"检查 OpenTrack 驱动时出错: {e.Message}");
        }
    }

    /// <summary>
    /// Source lookup order: StreamingAssets/opentrack, then dataPath/StreamingAssets/opentrack,
    /// then the folder beside dataPath, then the working directory; the first that exists is
    /// copied. Every failure path raises OnOpenTrackStatusChanged with false, and success raises
    /// true.
    /// </summary>
    private void InstallOpenTrackDriver()
    {
        try
        {
            if (_isQuitting) return;
            
            if (!isSteamVRInstalled || string.IsNullOrEmpty(steamVRPath) || !Directory.Exists(steamVRPath))
            {
                LogError("无法安装OpenTrack驱动：SteamVR未安装或路径无效");
                SafeInvokeOpenTrackStatusChanged(false);
                return;
            }

            string sourcePath = Path.Combine(Application.streamingAssetsPath, "opentrack");
            Log($"检查 StreamingAssets 路径: {sourcePath}");

            if (!Directory.Exists(sourcePath))
            {
                string[] alternativePaths = {
                    Path.Combine(Application.dataPath, "StreamingAssets", "opentrack"),
                    Path.Combine(Directory.GetParent(Application.dataPath).FullName, "opentrack"),
                    Path.Combine(Directory.GetCurrentDirectory(), "opentrack")
                };
                
                foreach (string path in alternativePaths)
                {
                    if (Directory.Exists(path))
                    {
                        sourcePath = path;
                        Log($"在备选路径找到 opentrack 文件夹: {sourcePath}");
                        break;
                    }
                }

                if (!Directory.Exists(sourcePath))
                {
                    LogError("项目中未找到 opentrack 文件夹！");
                    SafeInvokeOpenTrackStatusChanged(false);
                    return;
                }
            }

            Log($"开始复制 OpenTrack 驱动文件到: {openTrackDriverPath}");
            
            if (string.IsNullOrEmpty(openTrackDriverPath))
            {
                LogError("OpenTrack驱动路径为空，无法复制");
                SafeInvokeOpenTrackStatusChanged(false);
                return;
            }
            
            // Copies over whatever is already at the target. Files that fail one by one are logged
            // inside CopyDirectory and do not turn the result into a failure.
            CopyDirectory(sourcePath, openTrackDriverPath);
            Log("OpenTrack 驱动安装成功");
            SafeInvokeOpenTrackStatusChanged(true);
        }
        catch (Exception e)
        {
            LogError("安装 OpenTrack 驱动失败: " + e.Message);
            SafeInvokeOpenTrackStatusChanged(false);
        }
    }

    /// <summary>
    /// Recursive copy that overwrites existing files and creates missing folders. A missing source
    /// root throws. A failing file or subfolder is logged and skipped, so a partial copy still
    /// returns normally. Setting _isQuitting during the copy stops it at the next file or folder.
    /// </summary>
    private void CopyDirectory(string sourceDir, string destinationDir)
    {
        if (_isQuitting) return;
        
        DirectoryInfo dir = new DirectoryInfo(sourceDir);
        
        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException($"源目录不存在: {sourceDir}");
        }

        Log($"开始复制: {sourceDir} -> {destinationDir}");

        if (!Directory.Exists(destinationDir))
        {
            Directory.CreateDirectory(destinationDir);
            Log($"创建目标目录: {destinationDir}");
        }

        foreach (FileInfo file in dir.GetFiles())
        {
            if (_isQuitting) break;
            try
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath, true);
                Log($"复制文件: {file.Name}");
            }
            catch (Exception e)
            {
                LogError($"复制文件 {file.Name} 失败: {e.Message}");
            }
        }

        foreach (DirectoryInfo subDir in dir.GetDirectories())
        {
            if (_isQuitting) break;
            try
            {
                string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestinationDir);
                Log($"复制子目录: {subDir.Name}");
            }
            catch (Exception e)
            {
                LogError($"复制目录 {subDir.Name} 失败: {e.Message}");
            }
        }

        Log($"复制完成: {sourceDir} -> {destinationDir}");
    }

    /// <summary>
    /// Falls back to the persistentDataPath copy when SteamVR is not installed or when the settings
    /// path stays empty after a rescan. A missing file or unusable JSON leads to
    /// CreateDefaultConfig, which writes defaults through SaveConfig. On a good read, the device
    /// size, FOV and distortion come from the file, with windowWidth and windowHeight mapping to
    /// the device size.
    /// </summary>
    public void LoadConfig()
    {
        try
        {
            if (_isQuitting) return;
            if (!isSteamVRInstalled)
            {
                LogWarning("无法从SteamVR目录加载配置：SteamVR未安装");
                LoadConfigFromTempFile();
                return;
            }

            if (string.IsNullOrEmpty(defaultConfigPath))
            {
                LogWarning("配置文件路径为空，尝试重新扫描路径");
                ScanAndSetSteamPaths();
                if (string.IsNullOrEmpty(defaultConfigPath))
                {
                    LogError("配置文件路径仍然为空，无法加载配置");
                    LoadConfigFromTempFile();
                    return;
                }
            }

            Log($"尝试加载配置文件: {defaultConfigPath}");
            
            if (!File.Exists(defaultConfigPath))
            {
                LogWarning("配置文件不存在，创建默认配置");
                CreateDefaultConfig();
                return;
            }

            string fileContent = File.ReadAllText(defaultConfigPath);
            Log($"配置文件内容: {fileContent}");
            
            // JsonUtility fills only public fields whose names match the JSON. A file without the
            // opentrack object gives a null member and goes to the else branch, while text that
            // isn't JSON throws and is handled in the catch.
            OpenTrackRootConfig rootConfig = JsonUtility.FromJson<OpenTrackRootConfig>(fileContent);
            
            if (rootConfig != null && rootConfig.opentrack != null)
            {
                OpenTrackConfig config = rootConfig.opentrack;
                
                UpdateCurrentComputerResolution();
                configData.computerResolutionW = _currentComputerWidth;
                // The file keeps no computer height (windowY is always written as 0), so the width
                // and the height both come from the live screen, not from the file.
                configData.computerResolutionH = _currentComputerHeight;
                configData.distortionK1 = config.DistortionK1;
                configData.distortionK2 = config.DistortionK2;
                configData.fov = config.FOV;
                configData.deviceResolutionW = config.windowWidth;
                configData.deviceResolutionH = config.windowHeight;
                
                Log($"加载配置成功 - 电脑分辨率: {configData.computerResolutionW}x{configData.computerResolutionH}, " +
                    $"设备分辨率: {configData.deviceResolutionW}x{configData.deviceResolutionH}, " +
                    $"FOV: {configData.fov}, 曲率: {configData.distortionK1}/{configData.distortionK2}");
            }
            else
            {
                LogError("配置文件格式错误，创建默认配置");
                CreateDefaultConfig();
            }
            
            // Raised after both branches, so when defaults were just created, subscribers also
            // receive the events SaveConfig raised moments earlier.
            SafeInvokeConfigDataUpdated(configData);
        }
        catch (Exception e)
        {
            LogError("加载配置失败: " + e.Message);
            CreateDefaultConfig();
        }
    }

    /// <summary>
    /// Reads the path remembered in PlayerPrefs, or else the fixed persistentDataPath file name. A
    /// missing or malformed file only logs a warning and leaves configData as Initialize built it;
    /// no defaults are written here.
    /// </summary>
    private void LoadConfigFromTempFile()
    {
        try
        {
            if (_isQuitting) return;
            
            string tempConfigPath = PlayerPrefs.GetString("TempConfigPath", "");
            if (string.IsNullOrEmpty(tempConfigPath))
            {
                tempConfigPath = Path.Combine(Application.persistentDataPath, "steamvr_opentrack_config.json");
            }

            if (File.Exists(tempConfigPath))
            {
                string fileContent = File.ReadAllText(tempConfigPath);
                OpenTrackRootConfig rootConfig = JsonUtility.FromJson<OpenTrackRootConfig>(fileContent);
                
                if (rootConfig != null && rootConfig.opentrack != null)
                {
                    OpenTrackConfig config = rootConfig.opentrack;
                    
                    // This fallback path takes the computer width from windowX, unlike LoadConfig,
                    // which uses the live screen width. windowY is always written as 0, so the
                    // height comes from the screen.
                    configData.computerResolutionW = config.windowX;
                    configData.computerResolutionH = _currentComputerHeight;
                    configData.distortionK1 = config.DistortionK1;
                    configData.distortionK2 = config.DistortionK2;
                    configData.fov = config.FOV;
                    configData.deviceResolutionW = config.windowWidth;
                    configData.deviceResolutionH = config.windowHeight;
                    
                    Log($"从临时文件加载配置成功 - 电脑分辨率: {configData.computerResolutionW}x{configData.computerResolutionH}, " +
                        $"设备分辨率: {configData.deviceResolutionW}x{configData.deviceResolutionH}, " +
                        $"FOV: {configData.fov}, 曲率: {configData.distortionK1}/{configData.distortionK2}");
                    
                    SafeInvokeConfigDataUpdated(configData);
                }
                else
                {
                    LogWarning("临时配置文件格式错误");
                }
            }
            else
            {
                LogWarning("临时配置文件不存在");
            }
        }
        catch (Exception e)
        {
            LogError("从临时文件加载配置失败: " + e.Message);
        }
    }

    /// <summary>
    /// Builds the opentrack JSON from configData and writes it into the SteamVR driver settings,
    /// then mirrors it to the persistentDataPath file. Any path or write problem sends the data
    /// only to that file. On success OnConfigDataUpdated fires twice, once from
    /// SaveConfigToTempFile and once at the end here.
    /// </summary>
    public void SaveConfig()
    {
        try
        {
            if (_isQuitting) return;
            
            if (!isSteamVRInstalled)
            {
                LogWarning("SteamVR未安装，配置将保存到本地缓存");
                SaveConfigToTempFile();
                return;
            }

            if (string.IsNullOrEmpty(defaultConfigPath))
            {
                LogWarning("配置文件路径为空，尝试重新扫描路径");
                ScanAndSetSteamPaths();
                if (string.IsNullOrEmpty(defaultConfigPath))
                {
                    LogError("配置文件路径仍然为空，无法保存配置");
                    SaveConfigToTempFile();
                    return;
                }
            }

            Log($"开始保存配置文件到: {defaultConfigPath}");

            // Only distortion, FOV, device size and computer width come from configData; the rest
            // are fixed. With a 3840x1080 device and a computer width of 1920, this gives
            // renderWidth 1920, renderHeight 1080, windowWidth 3840, windowHeight 1080 and windowX
            // 1920. Integer division drops any remainder, so 3841 also gives a renderWidth of
            // 1920.
            OpenTrackRootConfig rootConfig = new OpenTrackRootConfig
            {
                opentrack = new OpenTrackConfig
                {
                    DebugMode = false,
                    CrouchPressKey = "PAUSE",
                    CrouchOffset = 0.7f,
                    DistanceBetweenEyes = 0,
                    DistortionK1 = configData.distortionK1,
                    DistortionK2 = configData.distortionK2,
                    ScreenOffsetX = 0,
                    ZoomHeight = 0.5625f,
                    ZoomWidth = 1f,
                    FOV = configData.fov,
                    ipd = 0.065f,
                    displayFrequency = 60,
                    renderHeight = configData.deviceResolutionH,
                    renderWidth = configData.deviceResolutionW / 2,
                    secondsFromVsyncToPhotons = 0.005f,
                    serialNumber = "1001",
                    windowHeight = configData.deviceResolutionH,
                    windowWidth = configData.deviceResolutionW,
                    windowX = configData.computerResolutionW,
                    windowY = 0
                }
            };

            // The true flag pretty-prints the JSON, and the whole text is also written to the log.
            string json = JsonUtility.ToJson(rootConfig, true);
            Log($"生成的配置内容: {json}");

            string directory = Path.GetDirectoryName(defaultConfigPath);
            if (!Directory.Exists(directory))
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    Log($"创建目录: {directory}");
                }
                catch (Exception e)
                {
                    LogError($"创建目录失败: {e.Message}");
                    SaveConfigToTempFile();
                    return;
                }
            }

            File.WriteAllText(defaultConfigPath, json);
            Log("配置保存成功到SteamVR目录");
            
            SaveConfigToTempFile();
            
            SafeInvokeConfigDataUpdated(configData);
        }
        catch (Exception e)
        {
            LogError("保存配置失败: " + e.Message);
            SaveConfigToTempFile();
        }
    }

    /// <summary>
    /// Writes the same object as SaveConfig to a fixed file under persistentDataPath and records
    /// that path in PlayerPrefs for LoadConfigFromTempFile. The object is built separately here, so
    /// a field changed in one builder must be changed in the other to keep the two files alike.
    /// </summary>
    private void SaveConfigToTempFile()
    {
        try
        {
            if (_isQuitting) return;
            
            string tempConfigPath = Path.Combine(Application.persistentDataPath, "steamvr_opentrack_config.json");
            
            OpenTrackRootConfig rootConfig = new OpenTrackRootConfig
            {
                opentrack = new OpenTrackConfig
                {
                    DebugMode = false,
                    CrouchPressKey = "PAUSE",
                    CrouchOffset = 0.7f,
                    DistanceBetweenEyes = 0,
                    DistortionK1 = configData.distortionK1,
                    DistortionK2 = configData.distortionK2,
                    ScreenOffsetX = 0,
                    ZoomHeight = 0.5625f,
                    ZoomWidth = 1f,
                    FOV = configData.fov,
                    ipd = 0.065f,
                    displayFrequency = 60,
                    renderHeight = configData.deviceResolutionH,
                    renderWidth = configData.deviceResolutionW / 2,
                    secondsFromVsyncToPhotons = 0.005f,
                    serialNumber = "1001",
                    windowHeight = configData.deviceResolutionH,
                    windowWidth = configData.deviceResolutionW,
                    windowX = configData.computerResolutionW,
                    windowY = 0
                }
            };

            string json = JsonUtility.ToJson(rootConfig, true);
            File.WriteAllText(tempConfigPath, json);
            Log($"配置已保存到临时文件: {tempConfigPath}");
            
            PlayerPrefs.SetString("TempConfigPath", tempConfigPath);
            SafeInvokeConfigDataUpdated(configData);
        }
        catch (Exception e)
        {
            LogError("保存临时配置文件失败: " + e.Message);
        }
    }

    /// <summary>
    /// Resets configData to the defaults and display size, then saves, which writes the file
    /// LoadConfig found missing or broken. If SaveConfig falls back, only the temp file is written.
    /// </summary>
    private void CreateDefaultConfig()
    {
        if (_isQuitting) return;
        
        Log("创建默认配置");
        
        UpdateCurrentComputerResolution();
        
        configData.computerResolutionW = _currentComputerWidth;
        configData.computerResolutionH = _currentComputerHeight;
        configData.distortionK1 = defaultDistortionK1;
        configData.distortionK2 = defaultDistortionK2;
        configData.fov = defaultFOV;
        configData.deviceResolutionW = defaultDeviceWidth;
        configData.deviceResolutionH = defaultDeviceHeight;
        
        SaveConfig();
    }

    /// <summary>
    /// No range check. Only the width is persisted, as windowX. The height is kept in configData
    /// alone and is replaced by the display height on the next load.
    /// </summary>
    public void SetComputerResolution(int width, int height)
    {
        if (_isQuitting) return;
        
        Log($"设置电脑分辨率: {width}x{height}");
        configData.computerResolutionW = width;
        configData.computerResolutionH = height;
        SaveConfig();
    }

    public void SetDistortionValues(float k1, float k2)
    {
        if (_isQuitting) return;
        
        Log($"设置镜头曲率: {k1}, {k2}");
        // Each coefficient is clamped to 0..1 before the save; for example 1.3 becomes 1 and -0.2
        // becomes 0.
        configData.distortionK1 = Mathf.Clamp(k1, 0f, 1f);
        configData.distortionK2 = Mathf.Clamp(k2, 0f, 1f);
        SaveConfig();
    }

    public void SetFOV(float fov)
    {
        if (_isQuitting) return;
        
        Log($"设置 FOV: {fov}");
        // FOV is clamped to 0..43, so 60 is stored as 43 and -5 as 0.
        configData.fov = Mathf.Clamp(fov, 0f, 43f);
        SaveConfig();
    }

    /// <summary>
    /// No range check. The width is halved for renderWidth on save, so an odd width such as 1081
    /// writes 540.
    /// </summary>
    public void SetDeviceResolution(int width, int height)
    {
        if (_isQuitting) return;
        
        Log($"设置设备分辨率: {width}x{height}");
        configData.deviceResolutionW = width;
        configData.deviceResolutionH = height;
        SaveConfig();
    }

    public VRConfigData GetConfigData()
    {
        return configData;
    }

    public bool IsSteamInstalled()
    {
        return isSteamInstalled;
    }

    /// <summary>
    /// Unlike IsSteamInstalled, which returns the stored flag, this reruns the full verification on
    /// the current steamVRPath on each call, including the manifest search. It does not update
    /// isSteamVRInstalled.
    /// </summary>
    public bool IsSteamVRInstalled()
    {
        return IsSteamVRProperlyInstalled(steamVRPath);
    }

    /// <summary>
    /// Directory.Exists returns false for an empty path, so this stays false until a scan has set
    /// the driver path.
    /// </summary>
    public bool IsOpenTrackDriverInstalled()
    {
        return Directory.Exists(openTrackDriverPath);
    }

    /// <summary>
    /// Recomputes all three states and logs them. It installs the driver only when Steam and
    /// SteamVR both pass and the driver folder is absent. InstallOpenTrackDriver still requires the
    /// stored isSteamVRInstalled flag itself.
    /// </summary>
    public void CheckInstallationStatus()
    {
        if (_isQuitting) return;
        
        bool hasSteam = !string.IsNullOrEmpty(FindSteamInstallPath());
        bool hasSteamVR = IsSteamVRProperlyInstalled(steamVRPath);
        bool hasOpenTrack = Directory.Exists(openTrackDriverPath);
        
        Log("=== 安装状态检查 ===");
        Log($"Steam 安装状态: {hasSteam}");
        Log($"SteamVR 安装状态: {hasSteamVR}");
        Log($"OpenTrack 驱动安装状态: {hasOpenTrack}");
        Log("=== 检查完成 ===");
        
        if (!hasSteam)
        {
            LogError("Steam未安装");
            return;
        }
        
        if (!hasSteamVR)
        {
            LogError("SteamVR未安装");
            return;
        }
        
        if (!hasOpenTrack)
        {
            InstallOpenTrackDriver();
        }
    }

    /// <summary>
    /// Takes the display size and saves it as the computer resolution, which writes the settings
    /// file at once.
    /// </summary>
    public void UpdateComputerResolutionOnStart()
    {
        if (_isQuitting) return;
        
        UpdateCurrentComputerResolution();
        Log($"更新电脑分辨率: {_currentComputerWidth}x{_currentComputerHeight}");
        SetComputerResolution(_currentComputerWidth, _currentComputerHeight);
    }

    /// <summary>
    /// Passes the connected device's size to SetDeviceResolution, which saves immediately.
    /// </summary>
    public void OnGlassesConnected(int deviceWidth, int deviceHeight)
    {
        if (_isQuitting) return;
        
        Log($"眼镜已连接，分辨率: {deviceWidth}x{deviceHeight}");
        SetDeviceResolution(deviceWidth, deviceHeight);
    }

    /// <summary>
    /// Returns the existing singleton, or else adopts a SteamVRConfigManager already in the scene,
    /// or else creates one. AddComponent runs Awake at once while _instance is still null, so the
    /// new component claims the singleton and initializes before the assignment below repeats it.
    /// </summary>
    public static bool EnsureInitialized()
    {
        if (_instance != null)
        {
            return true;
        }

        _instance = FindObjectOfType<SteamVRConfigManager>();
        
        if (_instance != null)
        {
            return true;
        }

        GameObject go = new GameObject("SteamVRConfigManager");
        _instance = go.AddComponent<SteamVRConfigManager>();
        DontDestroyOnLoad(go);
        
        return _instance != null;
    }

    /// <summary>
    /// Deleting the saved key forces FindSteamInstallPath to search from scratch instead of reusing
    /// the stored Steam folder.
    /// </summary>
    public void RescanSteamPaths()
    {
        if (_isQuitting) return;
        
        Log("手动重新扫描Steam路径");
        PlayerPrefs.DeleteKey("SteamInstallPath");
        ScanAndSetSteamPaths();
        CheckInstallationStatus();
    }

    /// <summary>
    /// Accepts only a folder containing steam.exe. Saving it to PlayerPrefs first means the scan
    /// that follows picks it as the Steam root before any other source.
    /// </summary>
    public void SetSteamPathManually(string path)
    {
        if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
        {
            if (File.Exists(Path.Combine(path, "steam.exe")))
            {
                PlayerPrefs.SetString("SteamInstallPath", path);
                Log($"手动设置Steam路径: {path}");
                ScanAndSetSteamPaths();
                CheckInstallationStatus();
            }
            else
            {
                LogError($"路径 {path} 不是有效的Steam安装目录");
            }
        }
        else
        {
            LogError($"无效的Steam路径: {path}");
        }
    }

    /// <summary>
    /// Merges the common list and the drive scan, keeping only folders with steam.exe and dropping
    /// exact duplicates, so C:\Steam found by both lists appears once. Comparison is by exact text,
    /// so entries that differ only in letter case are both kept.
    /// </summary>
    public List<string> GetAllFoundSteamPaths()
    {
        List<string> allPaths = new List<string>();
        allPaths.AddRange(GetCommonSteamPaths());
        allPaths.AddRange(ScanAllDrivesForSteam());
        
        List<string> validPaths = new List<string>();
        foreach (string path in allPaths)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path) && 
                !validPaths.Contains(path) && File.Exists(Path.Combine(path, "steam.exe")))
            {
                validPaths.Add(path);
            }
        }
        
        return validPaths;
    }

    #endregion

    #region 安全的事件调用方法

    /// <summary>
    /// Invoking a multicast delegate stops at the first handler that throws, so later handlers miss
    /// that event. The exception is logged and not rethrown, and nothing is raised once quitting.
    /// </summary>
    private void SafeInvokeSteamVRStatusChanged(bool status)
    {
        if (_isQuitting || OnSteamVRStatusChanged == null) return;
        
        try
        {
            OnSteamVRStatusChanged.Invoke(status);
        }
        catch (System.Exception e)
        {
            LogError($"调用OnSteamVRStatusChanged事件失败: {e.Message}");
        }
    }

    private void SafeInvokeOpenTrackStatusChanged(bool status)
    {
        if (_isQuitting || OnOpenTrackStatusChanged == null) return;
        
        try
        {
            OnOpenTrackStatusChanged.Invoke(status);
        }
        catch (System.Exception e)
        {
            LogError($"调用OnOpenTrackStatusChanged事件失败: {e.Message}");
        }
    }

    private void SafeInvokeConfigDataUpdated(VRConfigData data)
    {
        if (_isQuitting || OnConfigDataUpdated == null) return;
        
        try
        {
            OnConfigDataUpdated.Invoke(data);
        }
        catch (System.Exception e)
        {
            LogError($"调用OnConfigDataUpdated事件失败: {e.Message}");
        }
    }

    /// <summary>
    /// The invocation lists are read only to log how many handlers each event had; setting each
    /// field to null drops all of its handlers at once.
    /// </summary>
    private void ClearEventSubscribers()
    {
        try
        {
            if (OnSteamVRStatusChanged != null)
            {
                Delegate[] subscribers = OnSteamVRStatusChanged.GetInvocationList();
                Log($"清除OnSteamVRStatusChanged事件的{subscribers.Length}个订阅者");
                OnSteamVRStatusChanged = null;
            }
            
            if (OnOpenTrackStatusChanged != null)
            {
                Delegate[] subscribers = OnOpenTrackStatusChanged.GetInvocationList();
                Log($"清除OnOpenTrackStatusChanged事件的{subscribers.Length}个订阅者");
                OnOpenTrackStatusChanged = null;
            }
            
            if (OnConfigDataUpdated != null)
            {
                Delegate[] subscribers = OnConfigDataUpdated.GetInvocationList();
                Log($"清除OnConfigDataUpdated事件的{subscribers.Length}个订阅者");
                OnConfigDataUpdated = null;
            }
            
            Log("所有事件订阅者已清除");
        }
        catch (Exception e)
        {
            LogError($"清除事件订阅者时发生异常: {e.Message}");
        }
    }

    #endregion

    #region 安全执行文件操作

    /// <summary>
    /// Sets _isQuitting permanently, so afterwards nearly every method here returns at entry and
    /// OnDestroy skips CleanupOnQuit. SteamVR processes are not touched by this call.
    /// </summary>
    public void StopAllFileOperations()
    {
        if (_isQuitting) return;
        
        Log("停止所有文件操作");
        _isQuitting = true;
        
        StopAllCoroutines();
        CancelInvoke();
    }

    #endregion

    #region 生命周期方法

    /// <summary>
    /// Once _isQuitting is set, by CleanupOnQuit or by StopAllFileOperations, destruction runs no
    /// cleanup here.
    /// </summary>
    private void OnDestroy()
    {
        // A duplicate that destroyed itself in Awake owns no SteamVR process and cleans up nothing.
        if (!_isQuitting && _instance == this)
        {
            CleanupOnQuit();
        }
    }

    #endregion
}
