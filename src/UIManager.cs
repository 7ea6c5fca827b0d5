/*
 * Drives the desktop UI of a single head-tracking device as a persistent singleton. It shows the
 * connection state reported by EvdeRoDeviceManager, the raw and forwarded axis values, the
 * OpenTrack UDP target, and the display settings read from and written to SteamVRConfigManager.
 * Start wires the listeners, then a chain of Invokes and coroutines runs at set delays: 0.01 s
 * axis states, 0.1 s text refresh and IP/port check, 0.2 s debug dump, and 1 s device and Steam
 * checks. Device changes go through HandleActiveDeviceChanged. A connection runs
 * UpdateUIOnDeviceConnected, which ends in SetDataLoaded(true) and starts auto calibration. A
 * disconnection runs ForceShowDisconnectedState, which stops every coroutine and sets
 * isDisconnectedLocked, so no connected UI returns until a real device does. Other components hear
 * from this class only through four events, each raised by a wrapper that logs subscriber
 * exceptions; once cleanup sets _isQuitting, most methods return at their first line.
 */
using HidSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class UIManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake and cleared by OnDestroy or FinalUIManagerCleanup, in each case only
    /// while it still points at this object, so a destroyed duplicate cannot clear the live
    /// instance.
    /// </summary>
    public static UIManager Instance;
    /// <summary>
    /// Start shows exactly one of StepObject and homeObject according to the PlayerPrefs key
    /// "IsFirstLaunch"; if either is unassigned it logs an error and leaves both as the scene set
    /// them.
    /// </summary>
    public GameObject StepObject;
    public GameObject homeObject;


    #region UI引用
    [Header("UI References")]
    [SerializeField] private Text AppNameText;
    [SerializeField] private Text OutputSettingsText;
    [SerializeField] private Text PortText;               
    [SerializeField] private Text RawDataText;             
    [SerializeField] private Text ToOpenTrackDataText;   
    [SerializeField] private Text deviceNameText;          
    [SerializeField] private Text deviceConnectStateText;    
    /// <summary>
    /// Tinted with connectedColor or disconnectedColor by SetDeviceConnectStateBox, and directly
    /// with disconnectedColor by ForceShowDisconnectedState.
    /// </summary>
    [SerializeField] private Image deviceConnectStateBox;  
    [SerializeField] private Text deviceinfoText;         
    /// <summary>
    /// Shown while no device is connected and swapped with StartCalibrationBtn on connection;
    /// UpdateWaitingForConnection keeps the two mutually exclusive.
    /// </summary>
    [SerializeField] private Text WaitingForConnection;   
    /// <summary>
    /// Its interactable flag doubles as the "IP and port both filled in" state:
    /// CheckIPPortEmptyState writes it and UpdateToggleOpenTrackButtonUI reads it back to choose
    /// colours.
    /// </summary>
    [SerializeField] private Button toggleOpenTrackUDP;   
    [SerializeField] private Image toggleOpenTrackUDPBg;   
    /// <summary>
    /// Read by CheckIPPortEmptyState, NotifyIPPortChanged and GetIPAndPort. The restore-defaults
    /// handler writes ipInput and portInput without a null check, so both must be assigned before
    /// that button can be used.
    /// </summary>
    [SerializeField] private TMP_InputField ipInput;      
    [SerializeField] private TMP_InputField portInput;    
    [SerializeField] private Button toggleOpenTrackUDPRestoreDefaults;    
    /// <summary>
    /// Each axis toggle is mirrored into XDataState, YDataState or ZDataState; SetAxisData returns
    /// early unless all three toggles are assigned.
    /// </summary>
    [SerializeField] private Toggle xAxisToggle;           
    [SerializeField] private Toggle yAxisToggle;          
    [SerializeField] private Toggle zAxisToggle;          
    [SerializeField] private Text rawXdataText;           
    [SerializeField] private Text rawYdataText;            
    [SerializeField] private Text rawZdataText;            
    [SerializeField] private Text toOpenTrackXdataText;    
    [SerializeField] private Text toOpenTrackYdataText;    
    [SerializeField] private Text toOpenTrackZdataText;    
    /// <summary>
    /// Holds "calibrating" or "calibrated" text during the period when StartCalibrationBtn is
    /// hidden; ForceShowDisconnectedState empties it as well as hiding it.
    /// </summary>
    [SerializeField] private Text CalibratedText;        
    /// <summary>
    /// OnStartCalibrationHandler dereferences this button without a null check.
    /// UpdateWaitingForConnection also returns early when it is missing, in which case the waiting
    /// text is not toggled either.
    /// </summary>
    [SerializeField] private Button StartCalibrationBtn;   
    #endregion

    #region 显示设置界面组件
    // 界面文本
    [SerializeField] private Text DisplaySettings;
    [SerializeField] private Text BasicSettings;
    [SerializeField] private Text ComputerRsolutionTitle;      
    [SerializeField] private Text ComputerRsolutionTitleW;
    [SerializeField] private Text ComputerRsolutionTitleH;
    /// <summary>
    /// The computer resolution fields show Screen.currentResolution, not the stored config.
    /// SaveDisplaySettings falls back to the screen value when the text does not parse to a
    /// positive number.
    /// </summary>
    [SerializeField] private Text ComputerRsolutionTextW;        
    [SerializeField] private Text ComputerRsolutionTextH;
    [SerializeField] private Text DeviceRsolutionTitle;       
    [SerializeField] private Text DeviceRsolutionTitleW;
    [SerializeField] private Text DeviceRsolutionTitleH;
    /// <summary>
    /// Device resolution fields show the config values; on save any integer that parses is
    /// accepted, and unparseable text falls back to 3840 or 1080.
    /// </summary>
    [SerializeField] private Text DeviceRsolutionTextW;        
    [SerializeField] private Text DeviceRsolutionTextH;

    [SerializeField] private Text EyeglassRoundedCorners;
    [SerializeField] private Text LeftLensCurvatureTitle;
    [SerializeField] private Text RightLensCurvatureTitle;
    /// <summary>
    /// Shows distortionK1 with two decimals; ValidateCurvatureInput checks it when editing ends,
    /// and SaveDisplaySettings clamps it to 0–1.
    /// </summary>
    [SerializeField] private TMP_InputField LeftLensCurvatureText;        
    [SerializeField] private TMP_InputField RightLensCurvatureText;
    [SerializeField] private Text WideAngleGlasses;
    [SerializeField] private Text GlassesTitleFOV;
    /// <summary>
    /// Shows the config FOV with one decimal, for example 43 becomes "43.0"; it is validated to the
    /// range 0–43 and clamped to the same range on save.
    /// </summary>
    [SerializeField] private TMP_InputField GlassesTextFOV;        
    // 界面切换面板
    [Header("界面切换面板")]
    [SerializeField] private GameObject BasicSettingsPanel;
    /// <summary>
    /// The two tab panels are switched only when both references exist; Start and the two
    /// Show…Panel methods leave exactly one of them active.
    /// </summary>
    [SerializeField] private GameObject openTrackUDPPanel; 
    [SerializeField] private GameObject displaySettingsPanel;   
    // 按钮选中样式
    [Header("按钮选中样式")]
    [SerializeField] private TextMeshProUGUI UserGuideBtnText;
    [SerializeField] private Text QuickStartBtn;
    [SerializeField] private TextMeshProUGUI BasicSettingsBtnText;
    /// <summary>
    /// SetButtonTextColor resets this label to grey on every call, whichever button it is given, so
    /// the grey survives every colour change.
    /// </summary>
    [SerializeField] private Text ConfigureYourGlassesBtnText;
    [SerializeField] private Button RestoreDefaultBtn;    
    [SerializeField] private Image openTrackUDPBtnImage;     
    [SerializeField] private Image displaySettingsBtnImage; 
    [SerializeField] private Button openTrackUDPBtn;            
    [SerializeField] private Button displaySettingsBtn;          
    [SerializeField] private Button displaySaveBtn;              
    [SerializeField] private Button displayResetBtn;            
    // 基础设置按钮控制
    [Header("基础设置按钮控制")]
    [SerializeField] private Button BasicSettingsBtn;
    [SerializeField] private Image BasicSettingsBtnImage;
    // Steam和SteamVR安装状态提示UI
    [Header("Steam和SteamVR安装状态提示")]
    [SerializeField] private GameObject steamErrorDialogPanelBox;
    /// <summary>
    /// The box and the panel are shown and hidden as a pair; RefreshSteamErrorMessageDialog uses
    /// the panel's activeSelf as the test for "the dialog is open".
    /// </summary>
    [SerializeField] private GameObject steamErrorDialogPanel;
    [SerializeField] private Text steamDialogTitleText;
    [SerializeField] private Text steamDialogErrorText;
    [SerializeField] private Button dialogCloseButton;  
    [SerializeField] private Button steamDialogOKButton; 
    // 设备未连接提示框引用
    [Header("设备未连接提示")]
    [SerializeField] private GameObject NotConnectedBox;
    /// <summary>
    /// Same pairing as the Steam dialog; OnLanguageChanged uses this panel's activeSelf to decide
    /// whether to re-translate its texts.
    /// </summary>
    [SerializeField] private GameObject NotConnectedDialogPanel;
    [SerializeField] private Text NotConnectedTitleText;          
    [SerializeField] private Text NotConnectedErrorText;          
    [SerializeField] private Button NotConnectedCloseButton;      
    [SerializeField] private Button NotConnectedOKButton;         


    #endregion

    #region 状态变量
    /// <summary>
    /// OpenTrack UDP是否正在运行
    /// </summary>
    public bool OpentrackUDPRunning { get; private set; } = true;

    // 数据缓存
    private Vector3 lastRawData = Vector3.zero;       
    /// <summary>
    /// Last value passed to SetToOpenTrackData; RefreshToOpenTrackDataDisplay masks it per axis
    /// with the toggle states before showing it.
    /// </summary>
    private Vector3 lastToOpenTrackData = Vector3.zero; 
    private string currentDeviceName = "";             

    // UI控制参数
    private string lastIpValue = ""; 
    /// <summary>
    /// lastIpValue and lastPortValue serve only as the "before" value in change logs and are
    /// overwritten on every edit.
    /// </summary>
    private string lastPortValue = ""; 

    // 颜色定义
    [SerializeField] private Color connectedColor = Color.green;     
    [SerializeField] private Color disconnectedColor = Color.red;      
    /// <summary>
    /// Background while UDP is running, when the button offers "stop"; pausedColor is shown while
    /// it is stopped and the button offers "start".
    /// </summary>
    [SerializeField] private Color runningColor = Color.red;          
    [SerializeField] private Color pausedColor = Color.green;         
    [Header("暂停按钮禁用样式")]
    // 暂停按钮禁用颜色
    [SerializeField] private Color pausedButtonDisabledColor = new Color(0.8f, 0.8f, 0.8f, 0.5f); // 禁用背景色
    /// <summary>
    /// Used for the button label whenever the button is not interactable, which happens while the
    /// IP or port field is empty.
    /// </summary>
    [SerializeField] private Color pausedButtonTextDisabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f); // 禁用文字色
    // 轴Toggle默认值
    [Header("轴Toggle默认值")]
    [SerializeField] private bool defaultXAxisToggle = true;
    [SerializeField] private bool defaultYAxisToggle = true;
    [SerializeField] private bool defaultZAxisToggle = true;
    // IP和端口默认值
    [Header("IP和端口默认值")]
    [SerializeField] private string defaultIP = "127.0.0.1";
    [SerializeField] private string defaultPort = "4241";
    // 按钮选中样式相关
    [SerializeField] private Color selectedColor = new Color(0.227f, 0.463f, 0.980f, 0.7f);        
    /// <summary>
    /// Background of the tab button that is not selected; selectedColor marks the active tab.
    /// </summary>
    [SerializeField] private Color defaultColor = new Color(1f, 1f, 1f, 0.16f);    
    [SerializeField] private Color textColor = Color.white;      
    // 基础设置按钮颜色
    [SerializeField] private Color basicSettingsEnabledColor = new Color(0.188f, 0.239f, 0.294f, 1.0f);
    [SerializeField] private Color basicSettingsDisabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
    // 错误提示多语言键
    private string currentErrorTitleKey = "";    
    /// <summary>
    /// The keys, not the translated text, are cached so that a later language change can resolve
    /// them again in the new language.
    /// </summary>
    private string currentErrorMessageKey = "";  
    [Header("自动校准设置")]
    [SerializeField] private bool enableAutoCalibration = true;
    /// <summary>
    /// Start passes this inspector value to SetAutoCalibrationConfig, so it overrides that method's
    /// default of 3 s.
    /// </summary>
    [SerializeField] private float autoCalibrationDelay = 4f;
    /// <summary>
    /// Sets both the length of recentDataBuffer, allocated once in Start, and the number of
    /// consecutive stable samples required. When TriggerDeviceMovement lowers it temporarily, only
    /// the first minStableFrames slots are written and read.
    /// </summary>
    [SerializeField] private int minStableFrames = 8; 
    /// <summary>
    /// Base value that the per-axis variance limits scale from: x 10 and x 100. See
    /// CalculateStability.
    /// </summary>
    [SerializeField] private float stabilityThreshold = 0.05f;

    // 输入校验正则
    private Regex ipRegex = new Regex("^((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$");
    /// <summary>
    /// Accepts 1 to 65535 with no leading zero: "4241" and "65535" pass, while "0", "04241" and
    /// "65536" fail.
    /// </summary>
    private Regex portRegex = new Regex("^([1-9][0-9]{0,3}|[1-5][0-9]{4}|6[0-4][0-9]{3}|65[0-4][0-9]{2}|655[0-2][0-9]|6553[0-5])$");
    private Regex numberRegex = new Regex("^\\d+$");
    /// <summary>
    /// Allows digits with an optional point and at most two decimals: "0.5", "43.25", "." and ""
    /// match; "-1", "1.234" and "1e2" do not. Callers return early on empty input, and "." then
    /// fails float.TryParse, which leaves the error marking unchanged.
    /// </summary>
    private Regex floatRegex = new Regex("^\\d*(\\.\\d{0,2})?$");

    // 校准状态控制
    private bool isDataLoaded = false; 
    /// <summary>
    /// Set when an auto run starts and used as a cancel flag, because TriggerAutoCalibration checks
    /// it after the stability wait. After a successful run it stays true until a reset or a
    /// disconnection, which blocks a second automatic run.
    /// </summary>
    private bool isAutoCalibrationTriggered = false;
    /// <summary>
    /// Ring buffer of recent raw samples. A zero vector marks an empty slot and is skipped by
    /// CalculateStability and IsDeviceStationary; ResetAutoCalibration does not clear it, so old
    /// samples count until they are overwritten.
    /// </summary>
    private Vector3[] recentDataBuffer;
    /// <summary>
    /// Next slot in recentDataBuffer to write, wrapping modulo minStableFrames.
    /// </summary>
    private int bufferIndex = 0;
    /// <summary>
    /// Number of consecutive stable samples in the current run; WaitForDeviceStability ends
    /// successfully when it reaches minStableFrames.
    /// </summary>
    private int stableFrameCount = 0;
    /// <summary>
    /// Counts broken stable runs and 10 s stalls. More than 10 at a stall aborts the wait, more
    /// than 15 on instability triggers one check at a relaxed threshold, and it also throttles
    /// logging.
    /// </summary>
    private int stabilityResetCount = 0;
    // Steam安装状态控制
    private bool isSteamInstalled = false;
    private bool isSteamVRInstalled = false; 

    // 多语言支持标志
    private bool isLocalizationAvailable = false;
    // 设备连接状态变量
    private ConnectState currentConnectState = ConnectState.DisConnect;

    // 设备断开后的强制状态控制
    private bool isDisconnectedLocked = false; 

    // 退出与清理状态
    private bool _isQuitting;
    /// <summary>
    /// Set only by SafeCleanup and cleared one frame later by FinalUIManagerCleanup.
    /// </summary>
    private bool _isCleaningUp;
    private bool _resourcesCleaned;
    /// <summary>
    /// Static, so it is shared by every instance. Once any cleanup sets it, SafeCleanup returns
    /// immediately on every instance.
    /// </summary>
    private static bool s_isQuitting = false;
    /// <summary>
    /// Static lock shared by CleanupUIResources and SafeCleanup, so the two cleanup paths do not
    /// interleave.
    /// </summary>
    private static readonly object _cleanupLock = new object();
    #endregion

    #region 事件委托
    /// <summary>
    /// Raised with the new running state. A restart raises false and then true 0.5 s later. The
    /// initial true value of OpentrackUDPRunning is never announced, so subscribers must read the
    /// property for the starting state.
    /// </summary>
    public event Action<bool> OnOpenTrackBtnClick;              
    /// <summary>
    /// Raised only after NotifyIPPortChanged has validated the values, with the port already parsed
    /// to an int.
    /// </summary>
    public event Action<string, int> OnIPPortChanged;          
    /// <summary>
    /// Raised by both the manual calibration path and the automatic one.
    /// </summary>
    public event Action OnStartCalibrationBtnClick;             
    /// <summary>
    /// Raised only at the end of CompleteAutoCalibration, about 3 s after the calibration event,
    /// and only if the device is still connected.
    /// </summary>
    public event Action OnAutoCalibrationComplete;   
    #endregion

    #region IP和端口访问属性
    public string Ip { get; private set; }              
    public string Port { get; private set; }           
    /// <summary>
    /// The three axis flags stay false until InitAxisStates copies the toggles 0.01 s after Start.
    /// </summary>
    public bool XDataState { get; private set; } = false;   
    public bool YDataState { get; private set; } = false;    
    public bool ZDataState { get; private set; } = false;    
    #endregion

    #region 日志
    /// <summary>
    /// Log and LogWarning add a millisecond timestamp and print nothing once _isQuitting is set, so
    /// messages written during cleanup are dropped.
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

    /// <summary>
    /// Unlike Log, this prints even while quitting, so it is the only logger that still reaches the
    /// console after cleanup has begun.
    /// </summary>
    private void LogError(string message)
    {
        // 即使正在退出也记录错误
        string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogError($"[{timestamp}] {message}");
    }
    #endregion


    #region 初始化
    /// <summary>
    /// First instance wins. A later instance destroys its own GameObject and returns; it owns
    /// nothing, so its OnDestroy cleans nothing up.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
            Instance = this;
        else
        {
            // Marking the duplicate as cleaned makes its OnDestroy skip CleanupUIResources, which
            // would otherwise remove listeners from shared scene objects and clear the events.
            _resourcesCleaned = true;
            Destroy(gameObject);
            return;
        }

        DontDestroyOnLoad(gameObject);

        // 注册到应用退出管理器
        if (ApplicationQuitManager.Instance != null)
        {
            // Registered only if ApplicationQuitManager already exists at Awake; otherwise
            // teardown relies on OnDestroy calling CleanupUIResources.
            ApplicationQuitManager.Instance.RegisterCleanupAction(CleanupUIResources, 50, "UIManager清理");
        }
    }

    private void Start()
    {
        Log("UIManager Start 开始初始化");

        // Unlike Awake, this reads ApplicationQuitManager.Instance without a null check, so that
        // manager must exist by the time Start runs.
        if (ApplicationQuitManager.Instance.IsQuitting)
        {
            return;
        }

        // 检查并自动查找可能缺失的组件
        CheckUIComponents();

        // Name lookup runs before any listener binding or text refresh, so references found here
        // still receive their listeners in BindAllListeners.
        AutoFindMissingComponents();

        // Runs after the lookup so that a dialog found only by name is still hidden and gets its
        // OK handler.
        InitializeSteamErrorDialog();

        // 检查多语言系统是否可用
        isLocalizationAvailable = LocalizationSystem.Instance != null;
        // Evaluated once here and again only in OnLanguageChanged; a localization system that
        // appears later is not noticed until a language change happens.
        Log($"多语言系统初始化状态: {isLocalizationAvailable}");

        // 初始化多语言
        if (isLocalizationAvailable)
        {
            // Removed in ClearAllEventListeners, but only if isLocalizationAvailable is still true
            // at that point.
            LocalizationSystem.Instance.OnLanguageChanged += OnLanguageChanged;
            DebugLocalizationStatus(); // 调试信息
        }

        // 绑定UI事件
        BindAllListeners();

        // 初始化设备状态
        currentDeviceName = "";

        // 延迟刷新文本，确保多语言系统完全初始化
        StartCoroutine(DelayedTextRefresh());

        // 设置默认状态
        HideCalibratedText();
        UpdateCalibrationButtonState();
        // currentConnectState starts as DisConnect, so this shows the waiting text and hides the
        // calibration button until a device arrives.
        UpdateWaitingForConnection(currentConnectState);

        // 初始化面板显示
        if (openTrackUDPPanel != null && displaySettingsPanel != null)
        {
            openTrackUDPPanel.SetActive(true);
            displaySettingsPanel.SetActive(false);
        }

        // 初始化按钮状态
        if (openTrackUDPBtnImage != null) openTrackUDPBtnImage.color = selectedColor;
        if (displaySettingsBtnImage != null) displaySettingsBtnImage.color = defaultColor;
        SetButtonTextColor(openTrackUDPBtn, textColor);
        SetButtonTextColor(displaySettingsBtn, textColor);

        // 初始化校准数据缓冲区
        recentDataBuffer = new Vector3[minStableFrames];
        // Zero vectors mark empty slots, and the stability checks skip them, so a new buffer
        // counts as having no samples.
        for (int i = 0; i < minStableFrames; i++)
        {
            recentDataBuffer[i] = Vector3.zero;
        }

        // 设置自动校准配置
        SetAutoCalibrationConfig(true, autoCalibrationDelay, minStableFrames, stabilityThreshold);
        // 启动自动校准流程
        StartCoroutine(CheckDataLoadingStatus());

        // 初始化轴状态
        Invoke(nameof(InitAxisStates), 0.01f);
        // 初始化显示设置UI
        StartCoroutine(DelayedInitDisplaySettings());

        // 添加UI组件状态检查
        Invoke(nameof(DebugUIComponentsState), 0.2f); // 延迟检查确保UI组件初始化完成

        Log("UIManager Start 初始化完成");

        // OpentrackUDPRunning starts true, so the button first reads "stop" with runningColor;
        // InitialCheckIPPortState may disable it 0.1 s later.
        UpdateToggleOpenTrackButtonUI();

        // 初始化StepObject和homeObject状态（首次启动/非首次启动）
        if (StepObject == null || homeObject == null)
        {
            LogError("❌ StepObject或homeObject未在Inspector中赋值！");
        }
        else
        {
            // 读取首次启动记录（0=未启动过，1=已启动过）
            int hasLaunchedBefore = PlayerPrefs.GetInt("IsFirstLaunch", 0);

            // The key holds 1 once the tutorial page has been shown, and 0 when it has never been
            // written; it is saved at once so the next launch opens the home page.
            if (hasLaunchedBefore == 0)
            {
                // 首次启动：显示StepObject，隐藏homeObject
                StepObject.SetActive(true);
                homeObject.SetActive(false);
                PlayerPrefs.SetInt("IsFirstLaunch", 1); // 标记为已启动
                PlayerPrefs.Save(); // 保存记录
                Log("首次启动：显示教程页");
            }
            else
            {
                // 非首次启动：显示homeObject，隐藏StepObject
                StepObject.SetActive(false);
                homeObject.SetActive(true);
                Log("非首次启动：显示首页");
            }
        }

        // 初始化基础设置按钮状态
        UpdateBasicSettingsButtonState();

        // Waits 1 s before querying SteamVRConfigManager. Like every coroutine here, it is dropped
        // if ForceShowDisconnectedState runs StopAllCoroutines first.
        StartCoroutine(CheckSteamInstallationStatus());
        // 连接设备状态
        SetupDeviceConnectionListeners();
        // 初始化设备未连接对话框
        InitializeNotConnectedDialog();

        // Scheduled after InitAxisStates (0.01 s) has recorded the field values; an empty IP or
        // port at this point stops UDP and disables the toggle button.
        Invoke(nameof(InitialCheckIPPortState), 0.1f);
    }

    /// <summary>
    /// Follows the same path as a click on the calibration button, so it does nothing while no
    /// device is connected.
    /// </summary>
    public void TriggerCalibration()
    {
        Log("热键触发校准");
        OnStartCalibrationHandler(); 
    }
    /// <summary>
    /// RemoveAllListeners before AddListener means calling this again replaces the close handlers
    /// instead of stacking them.
    /// </summary>
    private void InitializeNotConnectedDialog()
    {
        Log("初始化设备未连接提示框");

        // 初始化时关闭对话框
        if (NotConnectedBox != null)
        {
            NotConnectedBox.SetActive(false);
        }
        else
        {
            LogError("NotConnectedBox 未绑定！设备未连接提示无法显示！");
        }

        if (NotConnectedDialogPanel != null)
        {
            NotConnectedDialogPanel.SetActive(false);
        }
        else
        {
            LogError("NotConnectedDialogPanel 未绑定！设备未连接提示无法显示！");
        }

        // 绑定按钮事件
        if (NotConnectedCloseButton != null)
        {
            NotConnectedCloseButton.onClick.RemoveAllListeners();
            NotConnectedCloseButton.onClick.AddListener(HideNotConnectedDialog);
        }
        else
        {
            LogError("NotConnectedCloseButton 未绑定！");
        }

        if (NotConnectedOKButton != null)
        {
            NotConnectedOKButton.onClick.RemoveAllListeners();
            NotConnectedOKButton.onClick.AddListener(HideNotConnectedDialog);
        }
        else
        {
            LogError("NotConnectedOKButton 未绑定！");
        }
    }

    private void HideNotConnectedDialog()
    {
        if (NotConnectedBox != null)
        {
            NotConnectedBox.SetActive(false);
        }

        if (NotConnectedDialogPanel != null)
        {
            NotConnectedDialogPanel.SetActive(false);
        }
    }
    // 设置设备连接状态监听
    private void SetupDeviceConnectionListeners()
    {
        // Runs once from Start; if the device manager does not exist yet, a single retry follows 2
        // s later.
        Log("设置设备连接状态监听器");

        // 等待 EvdeRoDeviceManager 初始化
        if (EvdeRoDeviceManager.Instance != null)
        {
            // 注册设备状态变化事件
            EvdeRoDeviceManager.Instance.OnActiveDeviceChanged -= HandleActiveDeviceChanged;
            // Removing before adding keeps one subscription even when the retry path calls this
            // method a second time.
            EvdeRoDeviceManager.Instance.OnActiveDeviceChanged += HandleActiveDeviceChanged;

            Log("已添加设备状态变化监听器");

           
            // Replays the current active device after 1 s, for a device that was already active
            // when the subscription was made.
            StartCoroutine(CheckInitialDeviceStatus());
        }
        else
        {
            LogWarning("EvdeRoDeviceManager 实例为空，无法设置设备连接监听");

            
            // DelayedSetupDeviceListeners calls back here only if the manager has appeared by
            // then; otherwise it logs an error and no further retry is made.
            StartCoroutine(DelayedSetupDeviceListeners());
        }
    }

    // 延迟设置设备监听器
    private System.Collections.IEnumerator DelayedSetupDeviceListeners()
    {
        // The single 2 s retry delay.
        yield return new WaitForSeconds(2f);

        if (EvdeRoDeviceManager.Instance != null)
        {
            SetupDeviceConnectionListeners();
        }
        else
        {
            LogError("延迟后仍然无法找到 EvdeRoDeviceManager 实例");
        }
    }

    // 检查初始设备状态
    private System.Collections.IEnumerator CheckInitialDeviceStatus()
    {
        yield return new WaitForSeconds(1f); 

        // A null ActiveDevice only logs here; the UI keeps the disconnected state it was given in
        // Start.
        if (EvdeRoDeviceManager.Instance != null && EvdeRoDeviceManager.Instance.ActiveDevice != null)
        {
            Log($"初始检查：发现活跃设备: {EvdeRoDeviceManager.Instance.ActiveDevice.name}");
            HandleActiveDeviceChanged(EvdeRoDeviceManager.Instance.ActiveDevice);
        }
        else
        {
            Log("初始检查：未发现活跃设备");
        }
    }

    // 处理设备活跃状态变化
    private void HandleActiveDeviceChanged(EvdeRoHID.EvdeRoHIDDevice activeDevice)
    {
        Log("=== 设备状态变化处理开始 ===");
        Log($"活跃设备: {activeDevice?.name ?? "null"}");

        // A non-null device means connected and null means disconnected; there is no third
        // outcome.
        if (activeDevice != null)
        {
            // The lock is cleared before the coroutine starts, so the
            // SetDeviceConnectState(Connected) call inside it passes CanUpdateUIState.
            isDisconnectedLocked = false;
            Log($"设备已连接: {activeDevice.name}");
            StartCoroutine(UpdateUIOnDeviceConnected(activeDevice.name));
        }
        else
        {
            Log("设备已断开 - 应用最高优先级状态");
            // Runs synchronously, unlike the connect path, so the disconnected UI appears in the
            // same frame as the event.
            ForceShowDisconnectedState();
        }
        Log("=== 设备状态变化处理结束 ===");
    }

    /// <summary>
    /// 检查是否可以更新UI状态（断开状态优先）
    /// </summary>
    private bool CanUpdateUIState(ConnectState newState)
    {
        // 如果断开状态被锁定，只有连接状态才能解锁
        if (isDisconnectedLocked)
        {
            // While locked, only a Connected request with an active device in the manager unlocks
            // and passes. A repeated DisConnect is also refused, which keeps
            // ForceShowDisconnectedState from running twice.
            if (newState == ConnectState.Connected && EvdeRoDeviceManager.Instance?.ActiveDevice != null)
            {
                isDisconnectedLocked = false;
                return true;
            }
            Log($"UI状态更新被阻止：断开状态已锁定，新状态={newState}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// 强制显示断开状态（最高优先级）
    /// </summary>
    private void ForceShowDisconnectedState()
    {
        // Set before anything else, so every UI update made during the rest of this method, or
        // from a pending callback, sees the lock.
        isDisconnectedLocked = true;

        // StopAllCoroutines ends every coroutine on this component, not only calibration: a
        // pending UDP restart, DelayedSetDataLoaded, DelayedRefreshDeviceName,
        // RestoreStabilitySettings and any startup check still waiting all stop. Invokes other
        // than the two cancelled below still fire.
        try
        {
            // 1. 停止所有可能冲突的协程
            StopAllCoroutines();

            // 2. 重置所有状态变量
            isAutoCalibrationTriggered = false;
            // Clearing isDataLoaded and the triggered flag lets the next connection's
            // SetDataLoaded(true) start a fresh auto calibration run.
            isDataLoaded = false;
            stableFrameCount = 0;
            bufferIndex = 0;
            stabilityResetCount = 0;
            currentConnectState = ConnectState.DisConnect;
            currentDeviceName = "";

            // 3. 直接设置断开状态的UI（绕过常规的状态检查）
            RefreshDisconnectedStateTexts();

            // 4. 设置UI颜色
            if (deviceConnectStateBox != null)
            {
                deviceConnectStateBox.color = disconnectedColor;
            }

            // 5. 强制隐藏所有与连接相关的UI
            if (CalibratedText != null)
            {
                // The text is emptied as well as hidden, so if the object is later re-activated
                // before new text is written it shows nothing stale.
                CalibratedText.gameObject.SetActive(false);
                CalibratedText.text = ""; 
            }

            if (StartCalibrationBtn != null)
            {
                StartCalibrationBtn.gameObject.SetActive(false);
            }

            if (WaitingForConnection != null)
            {
                WaitingForConnection.gameObject.SetActive(true);

                // 设置"等待连接"文本
                if (isLocalizationAvailable && LocalizationSystem.Instance != null)
                {
                    string waitingText = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.waiting_for_connection");
                    // An empty result, or one that still contains the key prefix, is treated as
                    // untranslated and replaced by the built-in Chinese text; the same test is
                    // used in RefreshDisconnectedStateTexts and UpdateNotConnectedDialogTexts.
                    WaitingForConnection.text = (!string.IsNullOrEmpty(waitingText) && !waitingText.Contains("ui.device_info."))
                        ? waitingText : "等待眼镜接入...";
                }
                else
                {
                    WaitingForConnection.text = "等待眼镜接入...";
                }

                // 确保等待连接文本在最上层
                WaitingForConnection.transform.SetAsLastSibling();
            }

            // 6. 更新按钮状态
            UpdateBasicSettingsButtonState();

            // 7. 取消所有可能触发的延迟调用
            CancelInvoke(nameof(ShowCalibrationBtn));
            // ShowCalibrationBtn is the 3 s Invoke scheduled by a manual calibration; cancelling
            // it keeps the button from reappearing after the disconnection.
            CancelInvoke(nameof(CompleteAutoCalibration));

            Log("已强制显示断开状态（最高优先级）并锁定");
        }
        catch (Exception e)
        {
            LogError($"强制显示断开状态失败: {e.Message}");
        }
    }
    // 设备连接时更新UI
    private System.Collections.IEnumerator UpdateUIOnDeviceConnected(string deviceName)
    {
        // Waiting until the end of the frame lets a disconnect raised in the same frame run first
        // and set the disconnected state.
        yield return new WaitForEndOfFrame(); 

        // Coming from the disconnected state, the method gives up when the manager no longer
        // reports an active device, so a device that vanished during the wait is shown as
        // disconnected.
        try
        {
            // 在连接前检查设备是否还活跃
            if (currentConnectState == ConnectState.DisConnect)
            {
                if (EvdeRoDeviceManager.Instance?.ActiveDevice == null)
                {
                    LogWarning("设备连接UI更新被中断：设备状态已变为断开");
                    ForceShowDisconnectedState();
                    yield break; // 中断连接流程
                }
            }

            Log($"更新UI：设备连接 - {deviceName}");

            //关键：先更新状态和设备名称，确保文本内容正确
            currentConnectState = ConnectState.Connected;
            // currentConnectState must be Connected before SetDeviceName is called, or
            // SetDeviceName would render the "no device" text instead of the name.
            currentDeviceName = deviceName;

            // 先设置设备名称，然后更新状态
            SetDeviceName(deviceName);
            // SetDeviceConnectState(Connected) already updates the waiting text, the
            // basic-settings button, the info text and the calibration button, and it starts
            // DelayedRefreshDeviceName and DelayedSetDataLoaded. The calls that follow repeat part
            // of that work, and the DelayedSetDataLoaded call 1 s later finds isDataLoaded already
            // true and changes nothing.
            SetDeviceConnectState(ConnectState.Connected);
            SetDeviceConnectStateBox(ConnectState.Connected);

            // 更新等待连接显示
            UpdateWaitingForConnection(ConnectState.Connected);

            // 更新校准按钮
            UpdateCalibrationButtonState();

            // 更新基础设置按钮
            UpdateBasicSettingsButtonState();

            // 更新设备信息文本
            UpdateDeviceInfoText(ConnectState.Connected);

            // 只有在连接状态下才设置数据加载完成
            SetDataLoaded(true);

            Log($"UI已更新：设备已连接 - {deviceName}");
        }
        catch (Exception e)
        {
            LogError($"更新连接状态UI失败: {e.Message}");
        }
    }

    // 设备断开时更新UI
    private System.Collections.IEnumerator UpdateUIOnDeviceDisconnected()
    {
        // Reached only through ForceRefreshDeviceStatus(false); device events use
        // ForceShowDisconnectedState instead.
        yield return new WaitForEndOfFrame();
        try
        {
            Log("更新UI：设备断开");

            // 关键：先更新状态
            currentConnectState = ConnectState.DisConnect;
            currentDeviceName = "";

            // 清除设备名称
            ClearDeviceName();

            // 更新连接状态显示
            SetDeviceConnectState(ConnectState.DisConnect);
            // By this point ClearDeviceName has already gone through
            // SetDeviceConnectState(DisConnect), which runs ForceShowDisconnectedState and sets
            // the lock, so the UpdateWaitingForConnection(DisConnect) below is refused and only
            // logs.
            SetDeviceConnectStateBox(ConnectState.DisConnect);

            // 更新等待连接显示
            UpdateWaitingForConnection(ConnectState.DisConnect);

            // 更新校准按钮
            UpdateCalibrationButtonState();

            // 更新基础设置按钮
            UpdateBasicSettingsButtonState();

            // 更新设备信息文本
            UpdateDeviceInfoText(ConnectState.DisConnect);

            // 重置自动校准状态
            ResetAutoCalibration();

            Log("UI已更新：设备已断开");
        }
        catch (Exception e)
        {
            LogError($"更新断开状态UI失败: {e.Message}");
        }
    }
    /// <summary>
    /// 初始化Steam错误对话框
    /// </summary>
    private void InitializeSteamErrorDialog()
    {
        // Starts the dialog hidden and binds its OK button. Only the OK button is wired here.
        Log("初始化Steam错误对话框");

        // 初始化时关闭对话框
        if (steamErrorDialogPanelBox != null)
        {
            steamErrorDialogPanelBox.SetActive(false);
        }
        else
        {
            LogError("steamErrorDialogPanelBox 未绑定！Steam错误提示无法显示！");
        }

        if (steamErrorDialogPanel != null)
        {
            steamErrorDialogPanel.SetActive(false);
        }
        else
        {
            LogError("steamErrorDialogPanel 未绑定！Steam错误提示无法显示！");
        }

        // 绑定关闭按钮事件
        if (steamDialogOKButton != null)
        {
            steamDialogOKButton.onClick.RemoveAllListeners();
            // The handler hides the box and the panel independently, so either can be missing
            // without blocking the other.
            steamDialogOKButton.onClick.AddListener(() =>
            {
                if (steamErrorDialogPanelBox != null)
                {
                    steamErrorDialogPanelBox.SetActive(false);
                }
                if (steamErrorDialogPanel != null)
                {
                    steamErrorDialogPanel.SetActive(false);
                }
            });
        }
        else
        {
            LogError("steamDialogOKButton 未绑定！Steam错误对话框无法关闭！");
        }
    }

    /// <summary>
    /// 检查Steam和SteamVR安装状态
    /// </summary>
    private IEnumerator CheckSteamInstallationStatus()
    {
        // 等待SteamVRConfigManager初始化完成
        yield return new WaitForSeconds(1f);

        // Checked only once, 1 s after Start; if the manager is missing at that moment, no install
        // warning appears during this session.
        if (SteamVRConfigManager.Instance == null)
        {
            LogWarning("SteamVRConfigManager 未初始化，无法检查安装状态");
            yield break;
        }

        // 检查安装状态
        isSteamInstalled = SteamVRConfigManager.Instance.IsSteamInstalled();
        isSteamVRInstalled = SteamVRConfigManager.Instance.IsSteamVRInstalled();

        Log($"Steam安装状态: {isSteamInstalled}, SteamVR安装状态: {isSteamVRInstalled}");

        // 如果Steam未安装，显示错误提示框
        if (!isSteamInstalled)
        {
            // A missing Steam installation takes priority; the SteamVR message is shown only when
            // Steam is found but SteamVR is not.
            ShowSteamErrorMessage("ui.message.steam_and_steamVR_not_installed_title", "ui.message.steam_and_steamVR_not_installed");
        }
        // 如果SteamVR未安装，显示错误提示框
        else if (!isSteamVRInstalled)
        {
            ShowSteamErrorMessage("ui.message.steamVR_not_installed_title", "ui.message.steamVR_not_installed");
        }
    }

    /// <summary>
    /// 显示Steam错误提示框
    /// </summary>
    public void ShowSteamErrorMessage(string titleKey, string messageKey)
    {
        // 如果正在退出，不显示对话框
        if (_isQuitting) return;

        // 更新缓存
        currentErrorTitleKey = titleKey;
        // The keys are cached before the dialog is shown, so OnLanguageChanged can re-translate an
        // open dialog and so a later call replaces the earlier message.
        currentErrorMessageKey = messageKey;

        // 更新UI显示
        UpdateSteamErrorMessageDisplay();

        // 显示对话框
        if (Application.isPlaying)
        {
            // The Application.isPlaying guard keeps edit-mode calls from activating the dialog
            // objects.
            if (steamErrorDialogPanelBox != null)
            {
                steamErrorDialogPanelBox.SetActive(true);
                steamErrorDialogPanelBox.transform.SetAsLastSibling(); // 确保在最上层
            }
            else
            {
                LogError("steamErrorDialogPanelBox 未绑定，Steam错误对话框无法显示！");
            }

            if (steamErrorDialogPanel != null)
            {
                steamErrorDialogPanel.SetActive(true);
                steamErrorDialogPanel.transform.SetAsLastSibling();
            }
            else
            {
                LogError("steamErrorDialogPanel 未绑定，Steam错误对话框无法显示！");
            }
        }
    }

    /// <summary>
    /// 更新Steam错误消息显示（在显示对话框和语言变更时调用）
    /// </summary>
    private void UpdateSteamErrorMessageDisplay()
    {
        // 获取多语言文本（使用缓存的键）
        string titleText = LocalizationSystem.Instance?.GetLocalizedValue(currentErrorTitleKey) ?? currentErrorTitleKey;
        // When LocalizationSystem is missing, or returns null, the raw key itself is shown. Each
        // display or refresh logs the message at error level.
        string messageText = LocalizationSystem.Instance?.GetLocalizedValue(currentErrorMessageKey) ?? currentErrorMessageKey;
        LogError($"{titleText}: {messageText}");

        // 更新标题
        if (steamDialogTitleText != null)
        {
            steamDialogTitleText.text = titleText;
        }
        else
        {
            LogError("steamDialogTitleText 未绑定，标题无法显示");
        }

        // 更新错误内容
        if (steamDialogErrorText != null)
        {
            steamDialogErrorText.text = messageText;
        }
        else
        {
            LogError("steamDialogErrorText 未绑定，错误内容无法显示");
        }
    }

    public void RefreshSteamErrorMessageDialog()
    {
        // Both branches below run the same update and differ only in their log line; when no keys
        // are cached and the dialog is closed, nothing happens.
        if (_isQuitting) return;

        // 如果错误对话框已经显示，刷新显示
        if (steamErrorDialogPanel != null && steamErrorDialogPanel.activeSelf)
        {
            Log("刷新显示中的Steam错误对话框文本");
            UpdateSteamErrorMessageDisplay();
        }
        // 如果还没有显示错误对话框，但有缓存的错误信息，更新缓存
        else if (!string.IsNullOrEmpty(currentErrorTitleKey) || !string.IsNullOrEmpty(currentErrorMessageKey))
        {
            Log("有缓存的Steam错误信息，但对话框未显示，更新缓存显示");
            UpdateSteamErrorMessageDisplay();
        }
    }
    #endregion

    #region 自动校准功能

    // 检查数据加载状态的协程
    private IEnumerator CheckDataLoadingStatus()
    {
        // Checks once after 1 s and once more after 2 s. Readiness means "connected and
        // calibration button assigned"; raw data is not required.
        if (_isQuitting) yield break;

        Log("开始检查数据加载状态");

        // 等待1秒让所有UI组件初始化完成
        yield return new WaitForSeconds(1f);

        // 检查关键组件是否已初始化
        if (CheckComponentsReady())
        {
            Log("关键组件已就绪，标记数据加载完成");
            SetDataLoaded(true);
        }
        else
        {
            LogWarning("部分组件未就绪，等待重试");

            // 等待1秒后重试
            yield return new WaitForSeconds(1f);

            if (CheckComponentsReady())
            {
                SetDataLoaded(true);
            }
            else
            {
                LogError("组件初始化失败，自动校准可能无法正常工作");
            }
        }
    }

    // 检查组件是否就绪
    private bool CheckComponentsReady()
    {
        // Usually the connect path has already set isDataLoaded by now, and then the SetDataLoaded
        // call below changes nothing.
        bool deviceConnected = currentConnectState == ConnectState.Connected;
        bool calibrationBtnExists = StartCalibrationBtn != null;
        // Only logged; an all-zero raw vector does not block readiness.
        bool rawDataReceived = lastRawData != Vector3.zero;

        Log($"组件就绪状态 - 设备: {deviceConnected}, 校准按钮: {calibrationBtnExists}, 数据接收: {rawDataReceived}");

        // 即使数据还没收到，也可以进行校准
        return deviceConnected && calibrationBtnExists;
    }

    // 设置数据加载状态（外部调用）
    public void SetDataLoaded(bool loaded)
    {
        // Acts only when the value changes. For example, the connect path sets true at the end of
        // a frame and DelayedSetDataLoaded sets true again 1 s later, which does nothing. After a
        // false value from a disconnection or a reset, the next true can start a new run.
        if (_isQuitting) return;

        if (isDataLoaded != loaded)
        {
            isDataLoaded = loaded;
            Log($"数据加载状态: {isDataLoaded}");

            // 如果数据加载完成且启用自动校准，触发自动校准
            if (isDataLoaded && enableAutoCalibration && !isAutoCalibrationTriggered)
            {
                // A new run starts only on a false-to-true change, with auto calibration enabled
                // and no run already marked as triggered.
                StartCoroutine(TriggerAutoCalibration());
            }
        }
    }

    // 自动校准协程 - 支持动态稳定性修正
    private IEnumerator TriggerAutoCalibration()
    {
        // A second trigger during a run, or after a completed run whose flag is still set, exits
        // here.
        if (_isQuitting || isAutoCalibrationTriggered) yield break;

        // Set before the first wait, so triggers arriving during the delay are rejected by the
        // check above.
        isAutoCalibrationTriggered = true;

        // 重置稳定性计数器
        stableFrameCount = 0;
        bufferIndex = 0;
        stabilityResetCount = 0;

        Log($"开始自动校准流程，延迟 {autoCalibrationDelay} 秒");

        // 等待延迟时间
        yield return new WaitForSeconds(autoCalibrationDelay);

        // 检查数据稳定性
        Log("开始检查设备稳定性");
        // WaitForDeviceStability reports failure only by clearing isAutoCalibrationTriggered,
        // which is tested next. ForceSkipAutoCalibration and ResetAutoCalibration clear the same
        // flag and therefore cancel the run at that check.
        yield return StartCoroutine(WaitForDeviceStability());

        // 如果自动校准已被取消，直接返回
        if (!isAutoCalibrationTriggered)
        {
            Log("自动校准因超时或失败被取消");
            yield break;
        }

        Log($"设备已稳定，执行自动校准 (耗时: {Time.time - (Time.time - autoCalibrationDelay):F1}秒)");

        // 执行校准
        PerformAutoCalibration();
    }

    // 等待设备稳定的协程
    private IEnumerator WaitForDeviceStability()
    {
        // 重置计数器
        stableFrameCount = 0;
        bufferIndex = 0;
        stabilityResetCount = 0;

        // The 30 s timeout is measured from the start of this wait, after autoCalibrationDelay has
        // already passed.
        float startTime = Time.time;
        // With the inspector delay of 4 s, an unsuccessful run gives up about 34 s after
        // SetDataLoaded(true).
        float timeout = 30f; 
        float lastStableTime = Time.time;

        Log($"开始等待设备稳定，超时时间: {timeout}秒");

        while (stableFrameCount < minStableFrames)
        {
            // 检查是否退出
            if (_isQuitting)
            {
                Log("退出过程中，停止等待设备稳定");
                yield break;
            }

            // 检查超时
            if (Time.time - startTime > timeout)
            {
                Log($"设备稳定性检测超时 ({timeout}秒)，停止等待");
                // The cleared flag is the signal TriggerAutoCalibration reads to skip calibration.
                isAutoCalibrationTriggered = false;
                yield break;
            }

            // 如果长时间没有稳定帧，检查数据
            if (Time.time - lastStableTime > 10f)
            {
                // lastStableTime advances on every stable sample, so this branch fires after 10 s
                // with no stable sample at all. stabilityResetCount is shared with the instability
                // path below, so after, say, 11 broken runs, the next 10 s stall ends the wait
                // here.
                Log("设备稳定性检测长时间无进展，重置检测");
                stableFrameCount = 0;
                stabilityResetCount++;
                lastStableTime = Time.time;

                // 如果重置次数过多，停止等待
                if (stabilityResetCount > 10)
                {
                    // Reaching more than 10 through stalls alone would take over 100 s, so in
                    // practice this follows broken runs counted below together with a stall.
                    Log("设备稳定性检测失败，超过最大重置次数 (10次)");
                    isAutoCalibrationTriggered = false;
                    yield break;
                }
            }

            // 数据稳定性检查
            if (IsDataStable())
            {
                // Each call to IsDataStable also writes one buffer slot, so the loop stores one
                // sample per frame.
                stableFrameCount++;
                lastStableTime = Time.time;

                // 每2帧输出一次日志
                if (stableFrameCount % 2 == 0)
                {
                    Log($"设备稳定帧数: {stableFrameCount}/{minStableFrames}");
                }
            }
            else
            {
                // 不稳定时重置计数器
                if (stableFrameCount > 0)
                {
                    // A reset is counted only when a run was in progress; a stream of unstable
                    // samples with the count already at zero does not raise it.
                    stabilityResetCount++;
                    // 减少日志频率
                    if (stabilityResetCount % 5 == 0)
                    {
                        Log($"设备数据不稳定，重置稳定计数器 (当前帧: {stableFrameCount}, 重置次数: {stabilityResetCount})");
                    }
                }
                // The next stable sample has to start counting again from one.
                stableFrameCount = 0;

                // 如果数据长时间不稳定，尝试动态调整稳定性阈值
                if (stabilityResetCount > 15)
                {
                    // Reached only after more than 15 counted resets, which is at least 16 broken
                    // runs since the last relaxation, or a mix of stalls and broken runs.
                    Log("设备可能处于静止状态，尝试调整稳定性阈值");
                    float originalThreshold = stabilityThreshold;

                    // The buffer does not change during this wait. The retry below pushes
                    // lastRawData as it is after the 0.5 s. The threshold is relaxed only after
                    // the wait, so a disconnect that stops this coroutine cannot leave it changed.
                    yield return new WaitForSeconds(0.5f);

                    // For one check the X limit becomes log10(v+1) ≤ 1, or variance up to 9,
                    // instead of ≤ 0.5 (about 2.16) at the default 0.05. The Y and Z limits stay
                    // bounded by the 50000 cap in CalculateStability.
                    stabilityThreshold = 0.1f;
                    if (IsDataStable())
                    {
                        Log("设备在放宽阈值后稳定，继续校准");
                        // The stable push counts as the first frame of a new run.
                        stableFrameCount = 1; // 从1开始计数，因为当前帧已稳定
                    }
                    else
                    {
                        Log("设备仍然不稳定，建议用户移动眼镜");
                    }

                    // 恢复原始阈值
                    stabilityThreshold = originalThreshold;
                    // Zeroing the count means another full set of broken runs is needed before the
                    // next relaxation.
                    stabilityResetCount = 0; // 重置计数器
                }
            }

            // Waiting for the end of the frame ties sampling to frame rate: at 60 fps, 8 stable
            // samples take about 0.13 s.
            yield return new WaitForEndOfFrame();
        }

        Log($"设备已达到稳定，共耗时: {Time.time - startTime:F1}秒，重置次数: {stabilityResetCount}");
    }

    // 稳定性检查（结合方差和均值）
    private bool IsDataStable()
    {
        // An all-zero vector means no data has arrived yet; it is reported as unstable and does
        // not take up a buffer slot.
        if (lastRawData == Vector3.zero)
            return false;

        // 更新缓冲区
        recentDataBuffer[bufferIndex] = lastRawData;
        // With 8 slots, writes go to 0 through 7 and then overwrite 0, so the buffer holds the
        // last 8 non-zero samples.
        bufferIndex = (bufferIndex + 1) % minStableFrames;

        // 计算稳定性指标
        return CalculateStability();
    }

    // 计算数据稳定性
    private bool CalculateStability()
    {
        // With fewer than 2 slots no variance can be formed, and every non-zero sample counts as
        // stable.
        if (minStableFrames < 2)
            return true;

        // 计算平均值
        Vector3 sum = Vector3.zero;
        Vector3 sumSq = Vector3.zero;
        int validFrames = 0;

        for (int i = 0; i < minStableFrames; i++)
        {
            // Zero slots are skipped in both passes, so a partly filled buffer is judged on the
            // samples it holds.
            if (recentDataBuffer[i] != Vector3.zero)
            {
                sum += recentDataBuffer[i];
                validFrames++;
            }
        }

        // One sample gives no spread; for example, the first sample after a fresh start always
        // fails here, as validFrames is 1.
        if (validFrames < 2)
            return false;

        // Mean and variance are taken over the valid slots only, dividing by their count
        // (population variance).
        Vector3 mean = sum / validFrames;

        // 计算方差
        for (int i = 0; i < minStableFrames; i++)
        {
            if (recentDataBuffer[i] != Vector3.zero)
            {
                Vector3 diff = recentDataBuffer[i] - mean;
                sumSq += new Vector3(diff.x * diff.x, diff.y * diff.y, diff.z * diff.z);
            }
        }

        Vector3 variance = sumSq / validFrames;

        // 根据测试数据调整方差阈值
        // X轴较稳定，Y和Z轴较不稳定
        float xVarianceThreshold = stabilityThreshold * 10f;    // X轴更严格
        // At the default 0.05 this gives limits of 0.5 for X and 5 for Y and Z on the
        // log10(variance + 1) scale used below.
        float yVarianceThreshold = stabilityThreshold * 100f;   // Y轴放宽
        float zVarianceThreshold = stabilityThreshold * 100f;   // Z轴放宽

        // 使用对数尺度来比较方差（减小显著性大数的影响）
        float logXVariance = variance.x > 0 ? Mathf.Log10(variance.x + 1) : 0;
        // Adding 1 before the log keeps the result at zero or above; a variance of 9 maps to 1,
        // and a variance of 99999 maps to 5.
        float logYVariance = variance.y > 0 ? Mathf.Log10(variance.y + 1) : 0;
        float logZVariance = variance.z > 0 ? Mathf.Log10(variance.z + 1) : 0;

        // Worked example for X at the default threshold: samples 10 and 12 give variance 1,
        // log10(2) = 0.30 ≤ 0.5, which passes; samples 10 and 14 give variance 4, log10(5) = 0.70,
        // which fails.
        bool stability =
            logXVariance <= xVarianceThreshold &&
            logYVariance <= yVarianceThreshold &&
            logZVariance <= zVarianceThreshold;

        // 方差上限检查（作为辅助判断）
        bool offsetWithinRange =
            variance.x < 1000f &&
            variance.y < 50000f &&
            variance.z < 50000f;

        // For Y and Z the 50000 cap is tighter than the log limit of 5 (variance 99999), so it is
        // the cap that decides; for X the log limit of about 2.16 is tighter than the cap of 1000.
        bool finalStability = stability && offsetWithinRange;

        // 调试日志
        if (!finalStability && Time.frameCount % 30 == 0 && stabilityResetCount % 5 == 0)
        {
            Log($"数据稳定性检查 - X方差: {variance.x:F6} (log: {logXVariance:F2}), " +
                $"Y方差: {variance.y:F6} (log: {logYVariance:F2}), " +
                $"Z方差: {variance.z:F6} (log: {logZVariance:F2})");
        }
        else if (finalStability && Time.frameCount % 10 == 0 && stableFrameCount % 2 == 0)
        {
            Log($"设备数据稳定 - 平均: X={mean.x:F4}, Y={mean.y:F4}, Z={mean.z:F4}");
        }

        return finalStability;
    }

    // 执行自动校准
    private void PerformAutoCalibration()
    {
        // Also entered from TriggerManualCalibration, which skips the delay and the stability
        // wait.
        if (_isQuitting)
        {
            Log("退出过程中，跳过自动校准");
            return;
        }

        // 检查设备是否还连接，如果不连接则跳过
        if (currentConnectState != ConnectState.Connected || isDisconnectedLocked)
        {
            LogWarning("设备未连接或断开锁定中，无法执行自动校准");
            // Clearing the flag lets the next false-to-true change of isDataLoaded start a new
            // run.
            isAutoCalibrationTriggered = false;
            return;
        }

        Log("执行自动校准");

        // 隐藏校准按钮，显示校准中文本
        if (StartCalibrationBtn != null)
        {
            // The button stays hidden until CompleteAutoCalibration shows it 3 s later, or until a
            // skip or disconnection changes the UI.
            StartCalibrationBtn.gameObject.SetActive(false);
        }

        if (CalibratedText != null)
        {
            CalibratedText.gameObject.SetActive(true);

            // 安全设置文本
            if (isLocalizationAvailable && LocalizationSystem.Instance != null)
            {
                CalibratedText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.calibrating");
            }
            else
            {
                CalibratedText.text = "校准中...";
            }
        }

        // 触发校准事件
        SafeInvokeStartCalibrationBtnClick();

        // 校准过程（2秒）
        StartCoroutine(CompleteAutoCalibration());
    }

    // 完成自动校准的协程
    private IEnumerator CompleteAutoCalibration()
    {
        // Timeline: after 2 s the text changes to "calibrated", and 1 s after that the button
        // returns and OnAutoCalibrationComplete fires. Each step rechecks quitting and connection
        // because a disconnection can happen during the waits.
        yield return new WaitForSeconds(2f);

        if (_isQuitting) yield break;

        // 检查设备是否还连接，如果不连接则跳过
        if (isDisconnectedLocked || currentConnectState != ConnectState.Connected)
        {
            // A disconnection normally stops this coroutine through StopAllCoroutines; this check
            // covers a state change that does not go through that path.
            Log("校准过程中设备断开，取消校准完成");
            yield break;
        }

        Log("自动校准完成");

        // 更新校准文本
        if (CalibratedText != null)
        {
            // 安全设置文本
            if (isLocalizationAvailable && LocalizationSystem.Instance != null)
            {
                CalibratedText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.calibrated");
            }
            else
            {
                CalibratedText.text = "已校准";
            }
        }

        // 再等待1秒后切换UI
        yield return new WaitForSeconds(1f);

        // Second quit check, needed because the 1 s wait runs after the text change.
        if (_isQuitting) yield break;

        // 检查设备状态
        if (isDisconnectedLocked || currentConnectState != ConnectState.Connected)
        {
            Log("校准完成后设备断开，不显示校准按钮");
            yield break;
        }

        // When the disconnect lock is clear, this only hides the text and leaves "calibrated" in
        // it for the next time the object is shown.
        HideCalibratedText();

        if (StartCalibrationBtn != null)
        {
            StartCalibrationBtn.gameObject.SetActive(true);
            // Called after activation, so UpdateCalibrationButtonText sees the button as visible
            // and picks the "recalibration" label.
            UpdateCalibrationButtonText();
        }

        // isAutoCalibrationTriggered stays true after this, so no further automatic run starts
        // until a disconnection or a reset clears it.
        SafeInvokeAutoCalibrationComplete();
        Log("自动校准流程结束");
    }

    // 手动触发校准（可作为备用方案）
    public void TriggerManualCalibration()
    {
        // Requires a connected, unlocked device; it does not touch isAutoCalibrationTriggered and
        // goes straight into PerformAutoCalibration.
        if (_isQuitting) return;

        // 检查设备状态
        if (currentConnectState != ConnectState.Connected || isDisconnectedLocked)
        {
            LogWarning("设备未连接或断开锁定中，无法触发手动校准");
            return;
        }

        Log("手动触发校准");
        PerformAutoCalibration();
    }

    // 设置自动校准启用状态
    public void SetAutoCalibrationConfig(bool enabled, float delay = 3f, int stableFrames = 8, float threshold = 0.05f)
    {
        // recentDataBuffer keeps the length it was given in Start, while the stability code
        // indexes it up to minStableFrames.
        if (_isQuitting) return;

        enableAutoCalibration = enabled;
        autoCalibrationDelay = delay;
        // Changes take effect at the next stability sample, including during a wait that is
        // already running.
        minStableFrames = stableFrames;
        stabilityThreshold = threshold;

        Log($"自动校准配置更新 - 启用: {enabled}, 延迟: {delay}s, 稳定帧: {stableFrames}, 阈值: {threshold}");
    }

    // 快速启用/禁用自动校准
    public void SetAutoCalibrationEnabled(bool enabled)
    {
        if (_isQuitting) return;

        enableAutoCalibration = enabled;
        Log($"自动校准 {(enabled ? "启用" : "禁用")}");
    }

    // 重置自动校准状态（供外部调用）
    public void ResetAutoCalibration()
    {
        // The counters and flags are cleared, but recentDataBuffer keeps its samples, so they take
        // part in the next variance until overwritten.
        if (_isQuitting) return;

        isAutoCalibrationTriggered = false;
        isDataLoaded = false;
        stableFrameCount = 0;
        bufferIndex = 0;
        stabilityResetCount = 0;

        Log("自动校准状态已重置");
    }
    #endregion

    #region 初始化方法扩展
    private IEnumerator DelayedTextRefresh()
    {
        // The 0.1 s delay lets LocalizationSystem finish its own startup before texts are first
        // resolved.
        if (_isQuitting) yield break;

        yield return new WaitForSeconds(0.1f);
        Log("开始延迟刷新文本");

        RefreshAllDynamicTexts();
        UpdateDisplaySettingsStaticTexts();
        UpdateCalibrationButtonText();
    }

    private IEnumerator DelayedInitDisplaySettings()
    {
        // One frame of delay before reading SteamVRConfigManager, so its own Start or Awake can
        // run first.
        yield return null;

        if (_isQuitting) yield break;

        Log("开始延迟初始化显示设置UI");

        // 初始化显示设置UI
        InitDisplaySettingsUI();

        // 检查SteamVRConfigManager是否已初始化
        if (SteamVRConfigManager.Instance != null)
        {
            // Removing before adding keeps a single subscription; ClearAllEventListeners removes
            // it again through SteamVRConfigManager.Instance.
            SteamVRConfigManager.Instance.OnConfigDataUpdated -= UpdateDisplaySettingsUI;
            SteamVRConfigManager.Instance.OnConfigDataUpdated += UpdateDisplaySettingsUI;
            Log("SteamVR配置更新监听器已添加");
        }
        else
        {
            LogError("SteamVRConfigManager 实例仍然为空");

            
            // The fallback subscribes on the object found in the scene when the static Instance is
            // still null.
            SteamVRConfigManager foundConfigManager = FindObjectOfType<SteamVRConfigManager>();
            if (foundConfigManager != null)
            {
                Log("通过FindObjectOfType找到了SteamVRConfigManager");
                foundConfigManager.OnConfigDataUpdated -= UpdateDisplaySettingsUI;
                foundConfigManager.OnConfigDataUpdated += UpdateDisplaySettingsUI;
            }
            else
            {
                LogError("场景中未找到SteamVRConfigManager组件");
            }
        }
    }

    /// <summary>
    /// 自动查找缺失的UI组件
    /// </summary>
    private void AutoFindMissingComponents()
    {
        // GameObject.Find returns only active objects, so a reference whose object is inactive at
        // Start, such as a hidden panel or dialog, stays null after this lookup.
        if (_isQuitting) return;

        Log("开始自动查找缺失的UI组件");

        // 查找显示设置界面组件
        if (ComputerRsolutionTextW == null)
        {
            ComputerRsolutionTextW = GameObject.Find("ComputerRsolutionTextW")?.GetComponent<Text>();
            Log($"自动查找 ComputerRsolutionTextW: {ComputerRsolutionTextW != null}");
        }

        if (ComputerRsolutionTextH == null)
        {
            ComputerRsolutionTextH = GameObject.Find("ComputerRsolutionTextH")?.GetComponent<Text>();
            Log($"自动查找 ComputerRsolutionTextH: {ComputerRsolutionTextH != null}");
        }

        if (DeviceRsolutionTextW == null)
        {
            DeviceRsolutionTextW = GameObject.Find("DeviceRsolutionTextW")?.GetComponent<Text>();
            Log($"自动查找 DeviceRsolutionTextW: {DeviceRsolutionTextW != null}");
        }

        if (DeviceRsolutionTextH == null)
        {
            DeviceRsolutionTextH = GameObject.Find("DeviceRsolutionTextH")?.GetComponent<Text>();
            Log($"自动查找 DeviceRsolutionTextH: {DeviceRsolutionTextH != null}");
        }

        if (GlassesTextFOV == null)
        {
            GameObject fovObj = GameObject.Find("GlassesTextFOV");
            if (fovObj != null)
            {
                GlassesTextFOV = fovObj.GetComponent<TMP_InputField>();
            }
            Log($"自动查找 GlassesTextFOV: {GlassesTextFOV != null}");
        }

        if (LeftLensCurvatureText == null)
        {
            GameObject leftObj = GameObject.Find("LeftLensCurvatureText");
            if (leftObj != null)
            {
                LeftLensCurvatureText = leftObj.GetComponent<TMP_InputField>();
            }
            Log($"自动查找 LeftLensCurvatureText: {LeftLensCurvatureText != null}");
        }

        if (RightLensCurvatureText == null)
        {
            GameObject rightObj = GameObject.Find("RightLensCurvatureText");
            if (rightObj != null)
            {
                RightLensCurvatureText = rightObj.GetComponent<TMP_InputField>();
            }
            Log($"自动查找 RightLensCurvatureText: {RightLensCurvatureText != null}");
        }

        // 查找IP相关组件
        if (ipInput == null)
        {
            // Each lookup tries two spellings of the object name, and the first active match wins.
            GameObject ipObj = GameObject.Find("IPInputField") ?? GameObject.Find("ipInput");
            if (ipObj != null)
            {
                ipInput = ipObj.GetComponent<TMP_InputField>();
            }
            Log($"自动查找 ipInput: {ipInput != null}");
        }

        if (portInput == null)
        {
            GameObject portObj = GameObject.Find("PortInputField") ?? GameObject.Find("portInput");
            if (portObj != null)
            {
                portInput = portObj.GetComponent<TMP_InputField>();
            }
            Log($"自动查找 portInput: {portInput != null}");
        }

        // 查找按钮
        if (displaySaveBtn == null)
        {
            displaySaveBtn = GameObject.Find("DisplaySaveBtn")?.GetComponent<Button>();
            if (displaySaveBtn == null)
            {
                displaySaveBtn = GameObject.Find("displaySaveBtn")?.GetComponent<Button>();
            }
            Log($"自动查找 displaySaveBtn: {displaySaveBtn != null}");
        }

        if (displayResetBtn == null)
        {
            displayResetBtn = GameObject.Find("DisplayResetBtn")?.GetComponent<Button>();
            if (displayResetBtn == null)
            {
                displayResetBtn = GameObject.Find("displayResetBtn")?.GetComponent<Button>();
            }
            Log($"自动查找 displayResetBtn: {displayResetBtn != null}");
        }

        if (openTrackUDPBtn == null)
        {
            openTrackUDPBtn = GameObject.Find("OpenTrackUDPBtn")?.GetComponent<Button>();
            if (openTrackUDPBtn == null)
            {
                openTrackUDPBtn = GameObject.Find("openTrackUDPBtn")?.GetComponent<Button>();
            }
            Log($"自动查找 openTrackUDPBtn: {openTrackUDPBtn != null}");
        }

        if (displaySettingsBtn == null)
        {
            displaySettingsBtn = GameObject.Find("DisplaySettingsBtn")?.GetComponent<Button>();
            if (displaySettingsBtn == null)
            {
                displaySettingsBtn = GameObject.Find("displaySettingsBtn")?.GetComponent<Button>();
            }
            Log($"自动查找 displaySettingsBtn: {displaySettingsBtn != null}");
        }

        // 查找面板
        if (openTrackUDPPanel == null)
        {
            openTrackUDPPanel = GameObject.Find("OpenTrackUDPPanel");
            if (openTrackUDPPanel == null)
            {
                openTrackUDPPanel = GameObject.Find("openTrackUDPPanel");
            }
            Log($"自动查找 openTrackUDPPanel: {openTrackUDPPanel != null}");
        }

        if (displaySettingsPanel == null)
        {
            displaySettingsPanel = GameObject.Find("DisplaySettingsPanel");
            if (displaySettingsPanel == null)
            {
                displaySettingsPanel = GameObject.Find("displaySettingsPanel");
            }
            Log($"自动查找 displaySettingsPanel: {displaySettingsPanel != null}");
        }

        if (steamErrorDialogPanelBox == null)
        {
            steamErrorDialogPanelBox = GameObject.Find("steamErrorDialogPanelBox") ?? GameObject.Find("SteamErrorDialogPanelBox");
            Log($"自动查找 steamErrorDialogPanelBox: {steamErrorDialogPanelBox != null}");
        }

        if (steamErrorDialogPanel == null)
        {
            steamErrorDialogPanel = GameObject.Find("steamErrorDialogPanel") ?? GameObject.Find("SteamErrorDialogPanel");
            Log($"自动查找 steamErrorDialogPanel: {steamErrorDialogPanel != null}");
        }

        if (steamDialogTitleText == null)
        {
            steamDialogTitleText = GameObject.Find("steamDialogTitleText")?.GetComponent<Text>()
                ?? GameObject.Find("SteamDialogTitleText")?.GetComponent<Text>();
            Log($"自动查找 steamDialogTitleText: {steamDialogTitleText != null}");
        }

        if (steamDialogErrorText == null)
        {
            steamDialogErrorText = GameObject.Find("steamDialogErrorText")?.GetComponent<Text>()
                ?? GameObject.Find("SteamDialogErrorText")?.GetComponent<Text>();
            Log($"自动查找 steamDialogErrorText: {steamDialogErrorText != null}");
        }

        if (steamDialogOKButton == null)
        {
            steamDialogOKButton = GameObject.Find("steamDialogOKButton")?.GetComponent<Button>()
                ?? GameObject.Find("SteamDialogOKButton")?.GetComponent<Button>();
            Log($"自动查找 steamDialogOKButton: {steamDialogOKButton != null}");
        }

        // 查找基础设置按钮
        if (BasicSettingsBtn == null)
        {
            BasicSettingsBtn = GameObject.Find("BasicSettingsBtn")?.GetComponent<Button>();
            if (BasicSettingsBtn == null)
            {
                BasicSettingsBtn = GameObject.Find("basicSettingsBtn")?.GetComponent<Button>();
            }
            Log($"自动查找 BasicSettingsBtn: {BasicSettingsBtn != null}");
        }

        if (BasicSettingsBtnImage == null && BasicSettingsBtn != null)
        {
            // The image is taken from the button's own GameObject, not from a child.
            BasicSettingsBtnImage = BasicSettingsBtn.GetComponent<Image>();
            Log($"自动查找 BasicSettingsBtnImage: {BasicSettingsBtnImage != null}");
        }

        Log("自动查找完成");

        // 再次检查所有组件状态
        CheckUIComponents();
    }

    /// <summary>
    /// 检查UI组件引用
    /// </summary>
    private void CheckUIComponents()
    {
        // Only logs presence; nothing is changed here.
        Log("开始检查UI组件");

        // 检查显示设置界面组件
        Log($"ComputerRsolutionTextW: {ComputerRsolutionTextW != null}");
        Log($"ComputerRsolutionTextH: {ComputerRsolutionTextH != null}");
        Log($"DeviceRsolutionTextW: {DeviceRsolutionTextW != null}");
        Log($"DeviceRsolutionTextH: {DeviceRsolutionTextH != null}");
        Log($"GlassesTextFOV: {GlassesTextFOV != null}");
        Log($"LeftLensCurvatureText: {LeftLensCurvatureText != null}");
        Log($"RightLensCurvatureText: {RightLensCurvatureText != null}");
        Log($"displaySaveBtn: {displaySaveBtn != null}");
        Log($"displayResetBtn: {displayResetBtn != null}");
        Log($"openTrackUDPBtn: {openTrackUDPBtn != null}");
        Log($"displaySettingsBtn: {displaySettingsBtn != null}");
        Log($"openTrackUDPPanel: {openTrackUDPPanel != null}");
        Log($"displaySettingsPanel: {displaySettingsPanel != null}");

        // 检查Steam错误对话框组件
        Log($"steamErrorDialogPanelBox: {steamErrorDialogPanelBox != null}");
        Log($"steamErrorDialogPanel: {steamErrorDialogPanel != null}");
        Log($"steamDialogTitleText: {steamDialogTitleText != null}");
        Log($"steamDialogErrorText: {steamDialogErrorText != null}");
        Log($"steamDialogOKButton: {steamDialogOKButton != null}");
        Log($"BasicSettingsBtn: {BasicSettingsBtn != null}");
        Log($"BasicSettingsBtnImage: {BasicSettingsBtnImage != null}");

        Log("UI组件检查完成");
    }
    #endregion

    #region 事件绑定与解绑
    private void BindAllListeners()
    {
        // Only the save, reset and basic-settings buttons are cleared before binding; the toggles
        // and the other buttons add to whatever listeners the scene already set on them.
        Log("开始绑定事件监听器");

        // 轴数据Toggle监听
        if (xAxisToggle != null)
        {
            // Toggle.onValueChanged also fires when code sets isOn, so the restore-defaults
            // handler and SetAxisData run these handlers too.
            xAxisToggle.onValueChanged.AddListener(OnXAxisToggleHandler);
            Log("X轴Toggle监听器已添加");
        }

        if (yAxisToggle != null)
        {
            yAxisToggle.onValueChanged.AddListener(OnYAxisToggleHandler);
            Log("Y轴Toggle监听器已添加");
        }

        if (zAxisToggle != null)
        {
            zAxisToggle.onValueChanged.AddListener(OnZAxisToggleHandler);
            Log("Z轴Toggle监听器已添加");
        }

        // 切换UDP按钮
        if (toggleOpenTrackUDP != null)
        {
            toggleOpenTrackUDP.onClick.AddListener(OnToggleOpenTrackUDPHandler);
            Log("切换UDP按钮监听器已添加");
        }

        if(toggleOpenTrackUDPRestoreDefaults != null)
        {
            toggleOpenTrackUDPRestoreDefaults.onClick.AddListener(OnToggleOpenTrackUDPRestoreDefaultsHandler);
            Log("IP和端口恢复默认按钮监听器已添加");
        }
        // 校准按钮
        if (StartCalibrationBtn != null)
        {
            // The calibration button, the hotkey through TriggerCalibration, and the auto run all
            // end in the same calibration event.
            StartCalibrationBtn.onClick.AddListener(OnStartCalibrationHandler);
            Log("校准按钮监听器已添加");
        }

        // 界面切换按钮
        if (openTrackUDPBtn != null)
        {
            openTrackUDPBtn.onClick.AddListener(ShowOpenTrackUDPPanel);
            Log("OpenTrack面板按钮监听器已添加");
        }

        if (displaySettingsBtn != null)
        {
            displaySettingsBtn.onClick.AddListener(ShowDisplaySettingsPanel);
            Log("显示设置面板按钮监听器已添加");
        }

        // 显示设置按钮
        if (displaySaveBtn != null)
        {

            // 先移除所有现有监听器
            displaySaveBtn.onClick.RemoveAllListeners();
            // 添加新的监听器
            displaySaveBtn.onClick.AddListener(() =>
            {
                // Each lambda checks _isQuitting itself because the listener may outlive the
                // cleanup that set the flag.
                if (_isQuitting) return;
                Log("保存按钮被点击");
                SaveDisplaySettings();
            });
            Log("保存按钮监听器已添加");
        }
        else
        {
            LogError("保存按钮未绑定！请在Inspector中分配displaySaveBtn");
        }

        if (displayResetBtn != null)
        {
            // 先移除所有现有监听器
            displayResetBtn.onClick.RemoveAllListeners();
            // 添加新的监听器
            displayResetBtn.onClick.AddListener(() =>
            {
                if (_isQuitting) return;
                Log("重置按钮被点击");
                ResetDisplaySettings();
            });
            Log("重置按钮监听器已添加");
        }
        else
        {
            LogError("重置按钮未绑定！请在Inspector中分配displayResetBtn");
        }
        // 基础设置按钮
        if (BasicSettingsBtn != null)
        {
            // Replaces listeners set in the scene, so only OnBasicSettingsBtnClick responds to
            // this button.
            BasicSettingsBtn.onClick.RemoveAllListeners();
            BasicSettingsBtn.onClick.AddListener(OnBasicSettingsBtnClick);
            Log("基础设置按钮监听器已添加");
        }

        // 输入框校验监听
        BindInputFieldValidators();

        Log("事件监听器绑定完成");
    }

    private void OnBasicSettingsBtnClick()
    {
        // Because the button stays interactable, the connection check lives here instead of in the
        // button's interactable state.
        if (_isQuitting) return;

        Log("基础设置按钮被点击");
        // 设备未连接时，显示提示框并阻止界面跳转
        if (currentConnectState != ConnectState.Connected)
        {
            // The early return keeps BasicSettingsPanel closed, and ShowNotConnectedDialog closes
            // it if it was open.
            ShowNotConnectedDialog();
            return; // 直接返回，不切换界面
        }
        if (BasicSettingsPanel != null)
        {
            BasicSettingsPanel.SetActive(true);
        }
        // 关闭对话框
        if (NotConnectedBox != null)
        {
            NotConnectedBox.SetActive(false);
        }
        if (NotConnectedDialogPanel != null)
        {
            NotConnectedDialogPanel.SetActive(false);
        }

    }
    private void ShowNotConnectedDialog()
    {
        if (_isQuitting) return;

        Log("显示设备未连接对话框");

        // The texts are resolved at show time, so the dialog uses the current language even if it
        // was never translated before.
        UpdateNotConnectedDialogTexts();

        if (BasicSettingsPanel != null)
        {
            BasicSettingsPanel.SetActive(false);
        }

        //设置对话框状态
        if (NotConnectedBox != null)
        {
            NotConnectedBox.SetActive(true);
            NotConnectedBox.transform.SetAsLastSibling(); // 确保在最上层
        }

        if (NotConnectedDialogPanel != null)
        {
            NotConnectedDialogPanel.SetActive(true);
            NotConnectedDialogPanel.transform.SetAsLastSibling(); // 确保在最上层
        }
    }

    /// <summary>
    /// 更新设备未连接对话框的文本
    /// </summary>
    private void UpdateNotConnectedDialogTexts()
    {
        // Without localization, both labels get the built-in Chinese fallback texts.
        if (_isQuitting) return;

        // 如果不支持多语言，使用默认文本
        if (!isLocalizationAvailable || LocalizationSystem.Instance == null)
        {
            if (NotConnectedTitleText != null)
            {
                NotConnectedTitleText.text = "设备未连接";
            }
            if (NotConnectedErrorText != null)
            {
                NotConnectedErrorText.text = "请先连接眼镜设备，然后再进行基础设置。";
            }
            return;
        }

        // 设置标题文本
        if (NotConnectedTitleText != null)
        {
            string titleText = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.device_not_connected_title");
            // The fallback applies when the translation is empty or still contains the key prefix.
            NotConnectedTitleText.text = (!string.IsNullOrEmpty(titleText) && !titleText.Contains("ui.device_info."))
                ? titleText : "设备未连接";
        }

        // 设置错误信息
        if (NotConnectedErrorText != null)
        {
            string messageText = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.device_not_connected_message");
            NotConnectedErrorText.text = (!string.IsNullOrEmpty(messageText) && !messageText.Contains("ui.device_info."))
                ? messageText : "请先连接眼镜设备，然后再进行基础设置。";
        }
    }

    /// <summary>
    /// 绑定输入框校验监听器
    /// </summary>
    private void BindInputFieldValidators()
    {
        // IP输入框校验
        if (ipInput != null)
        {
            // onEndEdit runs format validation once editing ends, while onValueChanged reacts to
            // every keystroke.
            ipInput.onEndEdit.AddListener(ValidateIPInput);
            ipInput.onValueChanged.AddListener(OnIPValueChanged);
            Log("IP输入框校验监听器已添加");
        }

        // 端口输入框校验
        if (portInput != null)
        {
            portInput.onEndEdit.AddListener(ValidatePortInput);
            portInput.onValueChanged.AddListener(OnPortValueChanged);
            Log("端口输入框校验监听器已添加");
        }

        // 镜头曲率输入框校验
        if (LeftLensCurvatureText != null)
        {
            // Both curvature fields share one handler, which tells them apart by comparing the
            // edited text with each field's current text.
            LeftLensCurvatureText.onEndEdit.AddListener(ValidateCurvatureInput);
            Log("左镜头曲率校验监听器已添加");
        }

        if (RightLensCurvatureText != null)
        {
            RightLensCurvatureText.onEndEdit.AddListener(ValidateCurvatureInput);
            Log("右镜头曲率校验监听器已添加");
        }

        // FOV输入框校验
        if (GlassesTextFOV != null)
        {
            GlassesTextFOV.onEndEdit.AddListener(ValidateFOVInput);
            Log("FOV校验监听器已添加");
        }
    }
    private void OnIPValueChanged(string newValue)
    {
        // Runs on every keystroke. While UDP runs, a partial address such as "192.168." fails
        // validation in NotifyIPPortChanged, turns both fields red for 3 s and leaves UDP running
        // unchanged; completing a valid address stops and restarts UDP.
        if (_isQuitting) return;

        Log($"IP值发生变化: {lastIpValue} -> {newValue}");

        lastIpValue = newValue;

        // The empty check comes first. Clearing the field sets OpentrackUDPRunning false, so the
        // running branch below is skipped for that keystroke.
        CheckIPPortEmptyState();

        // 只有在UDP运行时才触发IP变化事件
        if (OpentrackUDPRunning)
        {
            // While UDP is stopped, edits are only recorded; the new values reach the sender when
            // it is started again.
            Log("检测到IP变化且UDP正在运行，通知IP和端口变化");
            NotifyIPPortChanged();
        }
        else
        {
            Log("检测到IP变化但UDP未运行，仅更新记录值");
        }
    }

    private void OnPortValueChanged(string newValue)
    {
        if (_isQuitting) return;

        Log($"端口值发生变化: {lastPortValue} -> {newValue}");

        lastPortValue = newValue;

        CheckIPPortEmptyState();

        // 只有在UDP运行时才触发端口变化事件
        if (OpentrackUDPRunning)
        {
            Log("检测到端口变化且UDP正在运行，通知IP和端口变化");
            NotifyIPPortChanged();
        }
        else
        {
            Log("检测到端口变化但UDP未运行，仅更新记录值");
        }
    }


    // 检查IP和端口输入框的空值状态
    private void CheckIPPortEmptyState()
    {
        // Both values are trimmed, so a field holding only spaces counts as empty.
        if (_isQuitting) return;

        // A missing input field counts as empty and disables the toggle button.
        string currentIP = (ipInput != null) ? ipInput.text.Trim() : "";
        string currentPort = (portInput != null) ? portInput.text.Trim() : "";

        bool ipEmpty = string.IsNullOrEmpty(currentIP);
        bool portEmpty = string.IsNullOrEmpty(currentPort);

        Log($"IP/端口空值检查 - IP: '{currentIP}' (空: {ipEmpty}), Port: '{currentPort}' (空: {portEmpty})");

        // 如果IP或端口为空
        if (ipEmpty || portEmpty)
        {
            // 停止UDP输出
            if (OpentrackUDPRunning)
            {
                Log("IP或端口为空，停止UDP输出");
                // Stopping is one-way: filling the fields again re-enables the button but does not
                // restart UDP, so the user has to press start.
                OpentrackUDPRunning = false;
                SafeInvokeOpenTrackBtnClick(false);
            }

            // 禁用暂停按钮
            if (toggleOpenTrackUDP != null)
            {
                // Disabling the button keeps the user from starting UDP with an empty target.
                toggleOpenTrackUDP.interactable = false;
                Log("禁用UDP暂停按钮");
            }

            // 更新UI状态
            UpdateToggleOpenTrackButtonUI();

            Log("IP或端口为空，已停止UDP输出并禁用暂停按钮");
        }
        else
        {
            // IP和端口都有值，恢复按钮状态
            if (toggleOpenTrackUDP != null)
            {
                // Re-enables the button only; the running state is left as it is.
                toggleOpenTrackUDP.interactable = true;
                Log("恢复UDP暂停按钮为可交互状态");
            }

            // 更新UI状态
            UpdateToggleOpenTrackButtonUI();

            Log("IP和端口都有值，按钮状态已恢复");
        }
    }

    // 初始状态检查
    private void InitialCheckIPPortState()
    {
        // Scheduled by Start at 0.1 s so that the fields' initial text is already in place.
        if (_isQuitting) return;

        Log("初始检查IP和端口状态");
        CheckIPPortEmptyState();
    }
    // 通知IP端口变化
    private void NotifyIPPortChanged()
    {
        // Order of checks: empty fields stop UDP, UDP not running returns, then IP format, port
        // range and reachability; only when all pass does a restart happen and the change event
        // fire.
        if (_isQuitting) return;

        string currentIP = (ipInput != null) ? ipInput.text.Trim() : "";
        string currentPort = (portInput != null) ? portInput.text.Trim() : "";

        // 检查IP和端口是否有效（不为空）
        if (string.IsNullOrEmpty(currentIP) || string.IsNullOrEmpty(currentPort))
        {
            // Empty fields take the same stop-and-disable route as CheckIPPortEmptyState.
            LogError($"IP或端口为空，不重启UDP: IP='{currentIP}', Port='{currentPort}'");

            if (OpentrackUDPRunning)
            {
                OpentrackUDPRunning = false;
                SafeInvokeOpenTrackBtnClick(false);
                UpdateToggleOpenTrackButtonUI();
            }

            if (toggleOpenTrackUDP != null)
            {
                toggleOpenTrackUDP.interactable = false;
            }

            return;
        }

        // Without a running sender there is nothing to restart, and no change event is raised
        // either.
        if (!OpentrackUDPRunning)
        {
            LogWarning("尝试通知IP端口变化但UDP未运行");
            return;
        }

        // The typed values are checked as they are; a port that is no number reads as 0 and fails below.
        string ip = currentIP;
        int.TryParse(currentPort, out int port);
        Log($"通知IP和端口变化 - IP: {ip}, Port: {port}");

        // 验证IP和端口是否有效
        bool isValidIP = IsValidIPAddress(ip);
        bool isValidPort = IsValidPortNumber(port);

        if (!isValidIP)
        {
            LogError($"IP地址格式不正确，不重启UDP: {ip}");
            ShowIPPortError($"IP地址格式不正确: {ip}");
            return;
        }

        if (!isValidPort)
        {
            LogError($"端口格式不正确，不重启UDP: {port}");
            ShowIPPortError($"端口格式不正确，端口范围应为1-65535: {port}");
            return;
        }

        // 检查IP和端口连接是否可达
        if (!CanConnectToIP(ip, port))
        {
            LogError($"无法连接到目标IP: {ip}:{port}，不重启UDP");
            ShowIPPortError($"无法连接到目标地址: {ip}:{port}");
            return;
        }

        // 只有所有验证都通过才重启UDP
        Log("IP和端口格式验证通过，重启UDP");
        // Order seen by subscribers: OnOpenTrackBtnClick(false) now, OnIPPortChanged right after,
        // then OnOpenTrackBtnClick(true) 0.5 s later, when RestartUDPWithDelay runs.
        RestartOpenTrackUDP();

        // 触发事件
        SafeInvokeIPPortChanged(ip, port);
    }
    /// <summary>
    /// 检查IP地址是否有效
    /// </summary>
    private bool IsValidIPAddress(string ip)
    {
        // The regex admits only four dotted decimal octets of 0–255, so only IPv4 text reaches
        // IPAddress.TryParse; names such as "localhost" fail here.
        if (string.IsNullOrEmpty(ip))
        {
            LogWarning("IP地址为空");
            return false;
        }

        // 检查正则表达式
        if (!ipRegex.IsMatch(ip))
        {
            LogWarning($"IP地址格式不正确: {ip}");
            return false;
        }

        // 使用系统方法验证
        if (!System.Net.IPAddress.TryParse(ip, out System.Net.IPAddress address))
        {
            LogWarning($"IP地址解析失败: {ip}");
            return false;
        }

        // 检查地址类型
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork &&
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            LogWarning($"不支持的IP地址类型: {ip}");
            return false;
        }

        // 如果是本地回环地址，认为是有效的
        if (System.Net.IPAddress.IsLoopback(address))
        {
            Log($"检测到回环地址: {ip}");
            return true;
        }

        // 检查是否是广播或多播地址
        if (IsBroadcastOrMulticast(address))
        {
            LogWarning($"检测到广播或多播地址: {ip}");
            return false;
        }

        Log($"IP地址验证通过: {ip}");
        return true;
    }

    /// <summary>
    /// 检查端口是否有效
    /// </summary>
    private bool IsValidPortNumber(int port)
    {
        // 端口范围是 1-65535
        if (port < 1 || port > 65535)
        {
            LogWarning($"端口号超出范围: {port}");
            return false;
        }

        // 一些常见端口的建议（不强制限制）
        if (port <= 1024)
        {
            // Ports from 1 to 1024 still pass; they only produce this log line.
            Log($"使用系统保留端口: {port} (可能需要管理员权限)");
        }

        Log($"端口号验证通过: {port}");
        return true;
    }

    /// <summary>
    /// 检查是否是广播或多播地址
    /// </summary>
    private bool IsBroadcastOrMulticast(System.Net.IPAddress address)
    {
        byte[] addressBytes = address.GetAddressBytes();

        // IPv4广播地址
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            // 255.255.255.255 (广播)
            if (addressBytes[0] == 255 && addressBytes[1] == 255 &&
                addressBytes[2] == 255 && addressBytes[3] == 255)
            {
                return true;
            }

            // 224.0.0.0 - 239.255.255.255 (多播)
            if (addressBytes[0] >= 224 && addressBytes[0] <= 239)
            {
                // The range 224–239 in the first byte covers the IPv4 multicast block.
                return true;
            }
        }

        // IPv6多播地址
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            // 多播地址前缀 FF00::/8
            if (addressBytes[0] == 255) // 255 = 0xFF
            {
                // A first byte of 255 is the IPv6 multicast prefix.
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// 检查IP和端口连接是否可达
    /// </summary>
    private bool CanConnectToIP(string ip, int port)
    {
        try
        {
            // 对于本地回环地址，直接认为可达
            if (ip == "127.0.0.1" || ip == "localhost")
            {
                Log($"检测到回环地址，认为可达: {ip}");
                return true;
            }

            Log($"跳过网络可达性检查，假设IP地址有效: {ip}:{port}");
            return true; 
        }
        catch (Exception e)
        {
            LogError($"连接测试失败: {e.Message}");
            return false;
        }
    }
    /// <summary>
    /// 安全重启OpenTrack UDP
    /// </summary>
    private void RestartOpenTrackUDP()
    {
        // Only a running sender is restarted; the early return leaves a stopped sender stopped.
        if (_isQuitting) return;

        if (!OpentrackUDPRunning)
        {
            LogWarning("尝试重启UDP但UDP未运行");
            return;
        }

        Log("开始安全重启OpenTrack UDP");

        // Stop and start are split around a 0.5 s coroutine, so subscribers see false and true as
        // separate events.
        try
        {
            // 先停止UDP
            OpentrackUDPRunning = false;
            SafeInvokeOpenTrackBtnClick(false);

            // 延迟后重新启动
            StartCoroutine(RestartUDPWithDelay());
        }
        catch (Exception e)
        {
            LogError($"重启UDP过程中发生异常: {e.Message}");
            OpentrackUDPRunning = false;
            UpdateToggleOpenTrackButtonUI();
        }
    }

    private IEnumerator RestartUDPWithDelay()
    {
        // If ForceShowDisconnectedState stops coroutines during this 0.5 s, the restart never
        // completes and OpentrackUDPRunning stays false.
        yield return new WaitForSeconds(0.5f);

        if (_isQuitting) yield break;

        Log("延迟重启UDP");

        try
        {
            // The flag is set before the event, so subscribers that read the property during the
            // callback see true.
            OpentrackUDPRunning = true;
            SafeInvokeOpenTrackBtnClick(true);
            UpdateToggleOpenTrackButtonUI();
            Log("UDP重启完成");
        }
        catch (Exception e)
        {
            LogError($"UDP重启失败: {e.Message}");
            OpentrackUDPRunning = false;
            UpdateToggleOpenTrackButtonUI();
        }
    }

    private void OnToggleOpenTrackUDPRestoreDefaultsHandler()
    {
        // Writing text to a TMP_InputField raises onValueChanged, so each assignment below already
        // runs OnIPValueChanged or OnPortValueChanged; while UDP runs, a restart may therefore
        // start before this method's own NotifyIPPortChanged call.
        if (_isQuitting) return;

        // 恢复IP和端口默认值
        ipInput.text = defaultIP;
        // Setting the port after the IP means a running sender can briefly be validated with the
        // new IP and the old port.
        portInput.text = defaultPort;

        // 清除可能的校验错误状态
        SetInputFieldErrorState(ipInput, false);
        SetInputFieldErrorState(portInput, false);

        // 恢复轴Toggle默认值
        if (xAxisToggle != null)
        {
            // Setting isOn fires the toggle handler, which already sets XDataState; the property
            // assignment that follows repeats it.
            xAxisToggle.isOn = defaultXAxisToggle;
            XDataState = defaultXAxisToggle;
        }
        if (yAxisToggle != null)
        {
            yAxisToggle.isOn = defaultYAxisToggle;
            YDataState = defaultYAxisToggle;
        }
        if (zAxisToggle != null)
        {
            zAxisToggle.isOn = defaultZAxisToggle;
            ZDataState = defaultZAxisToggle;
        }

        // 记录默认值
        Log($"IP恢复默认值: {ipInput.text}");
        Log($"端口恢复默认值: {portInput.text}");
        Log($"轴Toggle恢复默认: X={defaultXAxisToggle}, Y={defaultYAxisToggle}, Z={defaultZAxisToggle}");

        // 更新记录值
        lastIpValue = ipInput.text;
        lastPortValue = portInput.text;

        // 更新UI显示
        RefreshToOpenTrackDataDisplay();

        // 确保按钮状态可交互
        if (toggleOpenTrackUDP != null)
        {
            // Forced back on because the defaults are non-empty, even though the value-changed
            // handlers may have briefly disabled it.
            toggleOpenTrackUDP.interactable = true;
            Log("恢复默认后，确保暂停按钮可交互");
        }
        UpdateToggleOpenTrackButtonUI();

        // 如果UDP正在运行，重启UDP连接以应用新的IP和端口
        if (OpentrackUDPRunning)
        {
            Log("重启UDP连接以应用默认IP和端口");
            // Applies the defaults to a running sender through the usual validation and
            // stop/restart sequence.
            NotifyIPPortChanged();
        }
        else
        {
            Log("UDP未运行，自动启动并应用默认IP和端口");
            // Subscribers see true here, then false and true again from the restart inside
            // NotifyIPPortChanged, since the defaults pass validation.
            OpentrackUDPRunning = true;
            SafeInvokeOpenTrackBtnClick(true);
            UpdateToggleOpenTrackButtonUI();

            NotifyIPPortChanged();
        }
    }



    private void OnToggleOpenTrackUDPHandler()
    {
        if (_isQuitting) return;

        // No IP or port validation happens here; the button is non-interactable while either field
        // is empty, and that is the only guard.
        OpentrackUDPRunning = !OpentrackUDPRunning;
        SafeInvokeOpenTrackBtnClick(OpentrackUDPRunning);
        UpdateToggleOpenTrackButtonUI();
        RefreshToOpenTrackDataDisplay();
        Log($"OpenTrack UDP状态切换: {OpentrackUDPRunning}");
    }

    private void UpdateToggleOpenTrackButtonUI()
    {
        // Colour rules: interactable and running gives runningColor, interactable and stopped
        // gives pausedColor, and non-interactable gives pausedButtonDisabledColor whatever the
        // state.
        if (_isQuitting || toggleOpenTrackUDP == null)
            return;

        // 获取按钮文本组件
        TextMeshProUGUI btnText = toggleOpenTrackUDP.GetComponentInChildren<TextMeshProUGUI>();
        // A TextMeshPro child label is preferred; the legacy Text child is used only when no TMP
        // label exists.
        Text btnUIText = toggleOpenTrackUDP.GetComponentInChildren<Text>();

        // 判断按钮是否可交互（IP和端口是否为空）
        bool isInteractable = toggleOpenTrackUDP.interactable;

        // 设置文本内容
        string textToShow = "";
        if (isLocalizationAvailable && LocalizationSystem.Instance != null)
        {
            // 使用多语言文本
            textToShow = OpentrackUDPRunning
                ? LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.stop_opentrack")
                : LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.start_opentrack");
        }
        else
        {
            // 使用默认文本
            textToShow = OpentrackUDPRunning ? "停止 OpenTrack UDP" : "启动 OpenTrack UDP";
        }

        // 更新文本（无论按钮是否可交互都需要更新文本）
        if (btnText != null)
        {
            btnText.text = textToShow;
            btnText.color = isInteractable ? Color.white : pausedButtonTextDisabledColor;
        }
        else if (btnUIText != null)
        {
            btnUIText.text = textToShow;
            btnUIText.color = isInteractable ? Color.white : pausedButtonTextDisabledColor;
        }

        // 设置按钮背景色
        if (toggleOpenTrackUDPBg != null)
        {
            // While disabled, the background ignores the running state, so a stopped and a running
            // sender look the same.
            if (isInteractable)
            {
                // 可交互状态
                toggleOpenTrackUDPBg.color = OpentrackUDPRunning ? runningColor : pausedColor;
            }
            else
            {
                // 禁用状态
                toggleOpenTrackUDPBg.color = pausedButtonDisabledColor;
            }
        }

        Log($"更新切换按钮UI - 运行状态: {OpentrackUDPRunning}, 可交互: {isInteractable}, 背景色: {toggleOpenTrackUDPBg?.color}");
    }

    // 更新基础设置按钮状态
    private void UpdateBasicSettingsButtonState()
    {
        // Called on every connection change, so the colours follow currentConnectState.
        if (_isQuitting || BasicSettingsBtn == null)
            return;

        bool isConnected = currentConnectState == ConnectState.Connected;

        // Clicks must reach OnBasicSettingsBtnClick even while disconnected, so they can open the
        // not-connected dialog.
        BasicSettingsBtn.interactable = true; // 始终可交互

        // 更新按钮背景色
        if (BasicSettingsBtnImage != null)
        {
            BasicSettingsBtnImage.color = isConnected ?
                basicSettingsEnabledColor : basicSettingsDisabledColor;
        }

        // 更新按钮文字颜色
        SetButtonTextColor(BasicSettingsBtn, isConnected ? textColor : new Color(0.8f, 0.8f, 0.8f, 0.5f));

        Log($"基础设置按钮状态更新: 连接状态={isConnected}, 可交互={BasicSettingsBtn.interactable}");
    }

    // 初始化轴状态
    private void InitAxisStates()
    {
        // Runs 0.01 s after Start, once the toggles hold their scene values; a missing toggle
        // counts as off.
        if (_isQuitting) return;

        XDataState = xAxisToggle != null ? xAxisToggle.isOn : false;
        YDataState = yAxisToggle != null ? yAxisToggle.isOn : false;
        ZDataState = zAxisToggle != null ? zAxisToggle.isOn : false;
        Log($"轴状态初始化完成 - X: {XDataState}, Y: {YDataState}, Z: {ZDataState}");
        RefreshToOpenTrackDataDisplay();

        // 初始化IP和端口记录值
        if (ipInput != null)
        {
            // Seeds the recorded values so that the first change log shows a real "before" value.
            lastIpValue = ipInput.text;
        }
        if (portInput != null)
        {
            lastPortValue = portInput.text;
        }

        Log($"初始化IP和端口记录值 - IP: {lastIpValue}, Port: {lastPortValue}");
    }
    #endregion

    #region 核心工具方法 - 多语言支持
    private void RestartSteamVR()
    {
        // Matches any process whose lowercased name contains one of three substrings. Each match
        // is asked to close its main window, given up to 3 s, and then killed. A failure on one
        // process is logged and the loop moves on, and SteamVR is relaunched 3 s later.
        if (_isQuitting) return;

        try
        {
            Log("开始重启SteamVR");

            // 获取SteamVR可执行文件路径
            string steamVrExecutablePath = SteamVRConfigManager.Instance?.GetSteamVRExecutablePath();

            // Without an existing executable path nothing is closed, so a missing installation
            // leaves running processes alone.
            if (string.IsNullOrEmpty(steamVrExecutablePath) || !System.IO.File.Exists(steamVrExecutablePath))
            {
                LogWarning($"SteamVR可执行文件不存在: {steamVrExecutablePath}");
                return;
            }

            // 强制关闭可能运行的SteamVR进程
            bool foundVRProcess = false;
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    string processName = process.ProcessName.ToLower();
                    if (processName.Contains("vrserver") || processName.Contains("vrcompositor") || processName.Contains("steamvr"))
                    {
                        Log($"找到SteamVR相关进程: {process.ProcessName} (PID: {process.Id})");

                        // 先尝试正常关闭
                        if (!process.HasExited)
                        {
                            process.CloseMainWindow();
                            // WaitForExit blocks the main thread for up to 3 s per matching
                            // process, so the UI freezes while several matches are closed.
                            if (!process.WaitForExit(3000)) // 等待3秒
                            {
                                process.Kill();
                                Log($"强制关闭进程: {process.ProcessName}");
                            }
                            else
                            {
                                Log($"正常关闭进程: {process.ProcessName}");
                            }
                        }
                        foundVRProcess = true;
                    }
                }
                catch (Exception e)
                {
                    LogWarning($"关闭进程 {process.ProcessName} 失败: {e.Message}");
                }
            }

            if (!foundVRProcess)
            {
                Log("未找到运行的SteamVR进程，直接启动");
            }

            // 延迟3秒后启动SteamVR
            StartCoroutine(StartSteamVRWithDelay(steamVrExecutablePath));
        }
        catch (Exception e)
        {
            LogError($"重启SteamVR失败: {e.Message}");
        }
    }

    private IEnumerator StartSteamVRWithDelay(string steamVrPath)
    {
        // The file is checked again after the 3 s wait, and the launch goes through the shell as a
        // separate process.
        yield return new WaitForSeconds(3f);

        if (_isQuitting) yield break;

        try
        {
            if (System.IO.File.Exists(steamVrPath))
            {
                Log($"启动SteamVR: {steamVrPath}");

                // 使用独立进程启动SteamVR
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = steamVrPath,
                    Arguments = "-applaunch 250820",
                    UseShellExecute = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal
                });

                Log("SteamVR 启动命令已执行");
            }
            else
            {
                LogWarning($"SteamVR 路径不存在: {steamVrPath}");
            }
        }
        catch (Exception e)
        {
            LogError($"启动SteamVR失败: {e.Message}");
        }
    }

    private void OnLanguageChanged()
    {
        // Order: re-check availability, refresh all texts now, repeat the disconnected texts if
        // needed, schedule a second pass at 0.1 s, then re-translate any open dialog.
        if (_isQuitting) return;

        Log("检测到语言变更，刷新所有UI文本");

        // 重新检查多语言系统可用性
        isLocalizationAvailable = LocalizationSystem.Instance != null;
        Log($"语言变更后多语言可用状态: {isLocalizationAvailable}");

        if (isLocalizationAvailable)
        {
            DebugLocalizationStatus(); // 调试信息
        }

        // 立即刷新所有文本
        RefreshAllDynamicTexts();
        // RefreshAllDynamicTexts has already run this once; this second run repeats it.
        UpdateDisplaySettingsStaticTexts();

        // 如果当前是断开状态，强制刷新断开状态的文本
        if (currentConnectState == ConnectState.DisConnect || isDisconnectedLocked)
        {
            Log("当前为断开状态，强制刷新断开状态的多语言文本");
            // Needed while locked, because the normal SetDeviceConnectState path refuses updates
            // then.
            RefreshDisconnectedStateTexts();
        }
        // The delayed second pass catches texts that other listeners of the language event may
        // overwrite in the same frame.
        Invoke(nameof(ForceRefreshAllTexts), 0.1f);

        // 刷新显示中的Steam错误对话框文本
        RefreshSteamErrorMessageDialog();
        // 刷新显示中的设备未连接对话框文本
        if (NotConnectedDialogPanel != null && NotConnectedDialogPanel.activeSelf)
        {
            Log("刷新显示中的设备未连接对话框文本");
            UpdateNotConnectedDialogTexts();
        }
    }

    /// <summary>
    /// 刷新断开状态的多语言文本（专门处理断开状态的文本刷新）
    /// </summary>
    private void RefreshDisconnectedStateTexts()
    {
        // Writes the disconnected texts directly, bypassing the lock check in
        // SetDeviceConnectState, so it works while isDisconnectedLocked is set. With
        // currentDeviceName empty, SetDeviceName renders the "no device" text.
        if (_isQuitting) return;

        Log("开始刷新断开状态文本");

        try
        {
            // 刷新设备名称显示
            SetDeviceName(currentDeviceName);

            // 刷新设备连接状态文本
            if (deviceConnectStateText != null)
            {
                if (isLocalizationAvailable && LocalizationSystem.Instance != null)
                {
                    // A missing translation is not replaced here, unlike the waiting text below,
                    // so an unresolved key can appear as the state label.
                    deviceConnectStateText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.disconnected");
                }
                else
                {
                    deviceConnectStateText.text = "<color=red>未连接</color>";
                }
            }

            // 刷新等待连接文本（如果显示中）
            if (WaitingForConnection != null && WaitingForConnection.gameObject.activeSelf)
            {
                if (isLocalizationAvailable && LocalizationSystem.Instance != null)
                {
                    string waitingText = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.waiting_for_connection");
                    WaitingForConnection.text = (!string.IsNullOrEmpty(waitingText) && !waitingText.Contains("ui.device_info."))
                        ? waitingText : "等待眼镜接入...";
                }
                else
                {
                    WaitingForConnection.text = "等待眼镜接入...";
                }
            }

            // 刷新设备信息文本
            UpdateDeviceInfoText(ConnectState.DisConnect);

            Log("断开状态文本刷新完成");
        }
        catch (Exception e)
        {
            LogError($"刷新断开状态文本失败: {e.Message}");
        }
    }

    private void ForceRefreshAllTexts()
    {
        // Scheduled by OnLanguageChanged at 0.1 s, and also run by ManualRefreshLocalization.
        if (_isQuitting) return;

        Log("强制刷新所有文本");

        // 强制刷新所有静态文本; without localization these keep their scene text, and only the
        // calibration button below gets its built-in fallback.
        if (isLocalizationAvailable && LocalizationSystem.Instance != null)
        {
            UpdateStaticTexts();
            UpdateTitleTexts();
            UpdateDataTexts();
            UpdateDisplaySettingsStaticTexts();
        }

        // 特别强制刷新校准按钮文本
        if (StartCalibrationBtn != null && StartCalibrationBtn.gameObject.activeInHierarchy)
        {
            // Runs only while the button is visible, and a visible button means the recalibration
            // state, so the recalibration label is written unconditionally.
            TextMeshProUGUI tmpText = StartCalibrationBtn.GetComponentInChildren<TextMeshProUGUI>();
            Text uiText = StartCalibrationBtn.GetComponentInChildren<Text>();

            string targetText = isLocalizationAvailable ?
                LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.recalibration") : "重新校准";

            if (tmpText != null)
            {
                tmpText.text = targetText;
            }
            else if (uiText != null)
            {
                uiText.text = targetText;
            }

            Log($"强制刷新校准按钮文本: {targetText}");
        }
    }

    private void RefreshAllDynamicTexts()
    {
        // Without localization, the branch below uses SetDeviceConnectState. While disconnected,
        // that call goes through ForceShowDisconnectedState, which stops every coroutine on this
        // component and sets the disconnect lock; at startup this happens 0.1 s after Start.
        if (_isQuitting) return;

        Log("开始刷新所有动态文本");

        UpdateDisplaySettingsStaticTexts();

        // UpdateDisplaySettingsStaticTexts above returns at once in this case, so scene text stays
        // on those labels.
        if (!isLocalizationAvailable || LocalizationSystem.Instance == null)
        {
            LogWarning("多语言系统不可用，使用默认文本");
            SetDeviceName(currentDeviceName);
            // While connected, this call starts another DelayedRefreshDeviceName and
            // DelayedSetDataLoaded on every refresh.
            SetDeviceConnectState(currentConnectState);
            SetDeviceConnectStateBox(currentConnectState);
            UpdateDeviceInfoText(currentConnectState);
            UpdateCalibrationButtonText();
            return;
        }

        // 如果当前是断开状态，使用专门的断开状态文本刷新方法
        if (currentConnectState == ConnectState.DisConnect || isDisconnectedLocked)
        {
            Log("当前为断开状态，刷新断开状态文本");
            RefreshDisconnectedStateTexts();
        }
        else
        {
            // 连接状态的文本刷新
            SetDeviceName(currentDeviceName);
            // Same as the non-localized path: a Connected state here also starts the two delayed
            // coroutines again.
            SetDeviceConnectState(currentConnectState);
            SetDeviceConnectStateBox(currentConnectState);
            UpdateDeviceInfoText(currentConnectState);
        }

        // 刷新数据文本（无论连接状态如何）
        UpdateDataTexts();

        // 刷新静态文本
        UpdateStaticTexts();
        UpdateTitleTexts();

        // 更新校准按钮状态和文本
        UpdateCalibrationButtonState();
        // The label depends on whether the button is visible at the moment this runs.
        UpdateCalibrationButtonText();
    }

    private void UpdateStaticTexts()
    {
        // Called only after a localization check, since UpdateToggleTexts uses
        // LocalizationSystem.Instance without a null check.
        if (_isQuitting) return;

        UpdateButtonTexts();
        UpdateToggleTexts();
        UpdateLabelTexts();
        UpdateDisplaySettingsStaticTexts();
    }

    private void UpdateDisplaySettingsStaticTexts()
    {
        // A no-op without localization, leaving the scene's own text; it runs several times in one
        // refresh and each run writes the same values.
        if (_isQuitting) return;

        if (!isLocalizationAvailable || LocalizationSystem.Instance == null)
        {
            return;
        }
        if (DisplaySettings != null)
        {
            DisplaySettings.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.title");
        }

        if (ComputerRsolutionTitle != null)
        {
            ComputerRsolutionTitle.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.computer_resolution");
        }
        if (ComputerRsolutionTitleW != null)
        {
            ComputerRsolutionTitleW.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.computer_res_w");
        }
        if (ComputerRsolutionTitleH != null)
        {
            ComputerRsolutionTitleH.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.computer_res_h");
        }

        if (DeviceRsolutionTitle != null)
        {
            DeviceRsolutionTitle.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.device_resolution");
        }
        if (DeviceRsolutionTitleW != null)
        {
            DeviceRsolutionTitleW.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.device_res_w");
        }
        if (DeviceRsolutionTitleH != null)
        {
            DeviceRsolutionTitleH.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.device_res_h");
        }

        if (EyeglassRoundedCorners != null)
        {
            EyeglassRoundedCorners.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.lens_curvature");
        }
        if (LeftLensCurvatureTitle != null)
        {
            LeftLensCurvatureTitle.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.lens_left");
        }
        if (RightLensCurvatureTitle != null)
        {
            RightLensCurvatureTitle.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.lens_right");
        }

        if (WideAngleGlasses != null)
        {
            WideAngleGlasses.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.fov_title");
        }
        if (GlassesTitleFOV != null)
        {
            GlassesTitleFOV.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.fov");
        }

        if (BasicSettings != null)
            BasicSettings.text = LocalizationSystem.Instance.GetLocalizedValue("ui.title.basic_settings");


        if (displaySaveBtn != null)
        {
            TextMeshProUGUI saveBtnText = displaySaveBtn.GetComponentInChildren<TextMeshProUGUI>();
            if (saveBtnText != null)
            {
                saveBtnText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.save");
                Log($"设置保存按钮文本: {saveBtnText.text}");
            }
            else
            {
                LogError("保存按钮的TextMeshProUGUI组件未找到");
            }
        }

        if (displayResetBtn != null)
        {
            TextMeshProUGUI resetBtnText = displayResetBtn.GetComponentInChildren<TextMeshProUGUI>();
            if (resetBtnText != null)
            {
                resetBtnText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.display_settings.reset");
                Log($"设置重置按钮文本: {resetBtnText.text}");
            }
            else
            {
                LogError("重置按钮的TextMeshProUGUI组件未找到");
            }
        }

        if (openTrackUDPBtn != null)
        {
            TextMeshProUGUI openTrackText = openTrackUDPBtn.GetComponentInChildren<TextMeshProUGUI>();
            if (openTrackText != null)
            {
                openTrackText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.title.output_btn_settings");
                Log($"设置OpenTrack按钮文本: {openTrackText.text}");
            }
            else
            {
                LogError("OpenTrack按钮的TextMeshProUGUI组件未找到");
            }
        }

        if (displaySettingsBtn != null)
        {
            TextMeshProUGUI displayText = displaySettingsBtn.GetComponentInChildren<TextMeshProUGUI>();
            if (displayText != null)
            {
                displayText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.title.display_btn_settings");
                Log($"设置显示设置按钮文本: {displayText.text}");
            }
            else
            {
                LogError("显示设置按钮的TextMeshProUGUI组件未找到");
            }
        }
    }

    private void UpdateButtonTexts()
    {
        // Each label uses isLocalizationAvailable alone to choose between the translated and the
        // built-in text.
        if (_isQuitting) return;

        if (UserGuideBtnText != null)
        {
           
            string btnText = isLocalizationAvailable ? LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.user_guide") : "使用指南";
            UserGuideBtnText.text = btnText;
            Log($"设置使用指南文本: {btnText}");
        }

        if (QuickStartBtn != null)
        {
            string btnText = isLocalizationAvailable ? LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.quick_start") : "快速上手";
            QuickStartBtn.text = btnText;
            Log($"设置快速上手文本: {btnText}");
        }

        if (BasicSettingsBtnText != null)
        {
            string btnText = isLocalizationAvailable ? LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.basic_settings") : "基础设置";
            BasicSettingsBtnText.text = btnText;
            Log($"设置基础设置文本: {btnText}");
        }

        if (ConfigureYourGlassesBtnText != null)
        {
            string btnText = isLocalizationAvailable ? LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.configure_your_glasses") : "配置您的眼镜";
            ConfigureYourGlassesBtnText.text = btnText;
            // 设置配置您的眼镜按钮文本颜色为 #A0A0A0
            ConfigureYourGlassesBtnText.color = new Color(0.627f, 0.627f, 0.627f, 1f);
            Log($"设置配置您的眼镜文本: {btnText}");
        }

        if (RestoreDefaultBtn != null)
        {
            Text btnText = RestoreDefaultBtn.GetComponentInChildren<Text>();
            TextMeshProUGUI tmpText = RestoreDefaultBtn.GetComponentInChildren<TextMeshProUGUI>();
            string localizedText = isLocalizationAvailable ? LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.restore_default") : "恢复默认";

            // Both label kinds are written when both exist, unlike the calibration button in
            // ForceRefreshAllTexts, which writes only one.
            if (btnText != null) btnText.text = localizedText;
            if (tmpText != null) tmpText.text = localizedText;

            Log($"设置恢复默认文本: {localizedText}");
        }
    }

    private void UpdateToggleTexts()
    {
        // Dereferences LocalizationSystem.Instance directly, so it must run only when localization
        // is available.
        if (_isQuitting) return;

        if (xAxisToggle != null)
        {
            Text xText = xAxisToggle.GetComponentInChildren<Text>();
            if (xText != null)
            {
                xText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.network.x_axis");
            }
        }

        if (yAxisToggle != null)
        {
            Text yText = yAxisToggle.GetComponentInChildren<Text>();
            if (yText != null)
            {
                yText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.network.y_axis");
            }
        }

        if (zAxisToggle != null)
        {
            Text zText = zAxisToggle.GetComponentInChildren<Text>();
            if (zText != null)
            {
                zText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.network.z_axis");
            }
        }
    }

    private void UpdateLabelTexts()
    {
        // Fills the device info label for the current connection state.
        if (_isQuitting) return;

        // 更新设备信息文本
        UpdateDeviceInfoText(currentConnectState);
    }

    private void UpdateCalibrationButtonState()
    {
        // Controls only whether the button is interactable; its visibility is managed by
        // UpdateWaitingForConnection and the calibration flow.
        if (_isQuitting || StartCalibrationBtn == null)
            return;

        bool isConnected = currentConnectState == ConnectState.Connected;
        StartCalibrationBtn.interactable = isConnected;

        Log($"校准按钮状态更新: 连接状态={isConnected}, 可交互={StartCalibrationBtn.interactable}");
    }

    private void UpdateCalibrationButtonText()
    {
        // The label follows visibility: a visible button gets "recalibration" and a hidden one
        // gets "calibration". For example, OnStartCalibrationHandler hides the button and then
        // calls this, and ShowCalibrationBtn shows it 3 s later and calls it again.
        if (_isQuitting || StartCalibrationBtn == null)
            return;
        TextMeshProUGUI tmpText = StartCalibrationBtn.GetComponentInChildren<TextMeshProUGUI>();
        Text uiText = StartCalibrationBtn.GetComponentInChildren<Text>();

        string buttonText;
        if (isLocalizationAvailable && LocalizationSystem.Instance != null)
        {
            // activeSelf is the button's own flag, independent of its parents being active.
            if (StartCalibrationBtn.gameObject.activeSelf)
            {
                buttonText = LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.recalibration");
                Log($"设置校准按钮文本为重新校准: {buttonText}");
            }
            else
            {
                buttonText = LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.calibration");
                Log($"设置校准按钮文本为校准: {buttonText}");
            }
        }
        else
        {
            buttonText = StartCalibrationBtn.gameObject.activeSelf ? "重新校准" : "开始校准";
            Log($"设置校准按钮默认文本: {buttonText}");
        }

        if (tmpText != null)
        {
            tmpText.text = buttonText;
            Log($"应用文本到TMP组件: {buttonText}");
        }

        if (uiText != null)
        {
            uiText.text = buttonText;
            Log($"应用文本到Text组件: {buttonText}");
        }

        if (tmpText == null && uiText == null)
        {
            LogError("校准按钮未找到任何文本组件");
        }
    }

    public void ShowCalibratedText()
    {
        // The manual path uses this to show "calibrated" immediately, without the "calibrating"
        // step that the auto path shows.
        if (_isQuitting) return;

        // 断开锁定中，不显示校准文本
        if (isDisconnectedLocked || currentConnectState != ConnectState.Connected)
        {
            Log("断开锁定中，不显示校准文本");
            return;
        }

        if (CalibratedText != null)
        {
            CalibratedText.gameObject.SetActive(true);

            if (isLocalizationAvailable && LocalizationSystem.Instance != null)
            {
                CalibratedText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.buttons.calibrated");
            }
            else
            {
                CalibratedText.text = "已校准";
            }
        }
    }

    public void HideCalibratedText()
    {
        // 断开状态下强制隐藏，忽略所有状态检查
        if (isDisconnectedLocked)
        {
            // While locked, the text is also emptied, matching ForceShowDisconnectedState.
            if (CalibratedText != null)
            {
                CalibratedText.gameObject.SetActive(false);
                CalibratedText.text = "";
            }
            return;
        }

        // 连接状态下的正常处理
        if (CalibratedText != null)
        {
            CalibratedText.gameObject.SetActive(false);
        }
    }

    private void UpdateDeviceInfoText(ConnectState state)
    {
        // The prompt key is chosen from the state passed in, not from currentConnectState.
        if (_isQuitting || deviceinfoText == null)
            return;
        // 支持多语言时使用多语言文本，否则使用默认文本
        if (isLocalizationAvailable && LocalizationSystem.Instance != null)
        {
            string promptKey = state == ConnectState.Connected ?
                "ui.device_info.connected_prompt" : "ui.device_info.disconnected_prompt";

            // A result that is still the key, or contains the key prefix, is shown as it is and
            // only logged as a warning.
            string localizedText = LocalizationSystem.Instance.GetLocalizedValue(promptKey);

            // 安全设置
            deviceinfoText.text = localizedText;

            // 验证文本是否设置成功
            if (localizedText.Contains("ui.device_info.") || localizedText == promptKey)
            {
                LogWarning($"多语言文本可能未正确加载，键: {promptKey}");
            }
        }
        else
        {
            // 降级使用默认文本
            if (state == ConnectState.Connected)
            {
                deviceinfoText.text = "戴上眼镜。按开始校准，连接之后保持静止，等待3秒完成校准";
            }
            else
            {
                deviceinfoText.text = "请连接眼镜";
            }
        }
    }

    private void UpdateWaitingForConnection(ConnectState state)
    {
        // Shows the waiting text or the calibration button, never both.
        if (_isQuitting) return;

        // 如果断开状态被锁定，只有连接状态才能更新
        if (isDisconnectedLocked && state != ConnectState.Connected)
        {
            // While locked, ForceShowDisconnectedState has already set these objects, so later
            // DisConnect requests are dropped and only Connected passes.
            Log("等待连接状态更新被阻止：断开状态已锁定");
            return;
        }

        if (WaitingForConnection == null)
        {
            LogError("WaitingForConnection 文本组件未在Inspector中赋值！");
            return;
        }

        if (StartCalibrationBtn == null)
        {
            LogError("StartCalibrationBtn 按钮组件未在Inspector中赋值！");
            return;
        }

        // Connected hides the waiting text and shows the button; any other state does the reverse
        // and refreshes the waiting text.
        if (state == ConnectState.Connected)
        {
            if (WaitingForConnection.gameObject != null)
            {
                WaitingForConnection.gameObject.SetActive(false);
            }
            if (StartCalibrationBtn.gameObject != null)
            {
                StartCalibrationBtn.gameObject.SetActive(true);
            }

            Log("已连接：隐藏等待连接文本，显示校准按钮");
        }
        else
        {
            if (WaitingForConnection.gameObject != null)
            {
                WaitingForConnection.gameObject.SetActive(true);

                if (isLocalizationAvailable && LocalizationSystem.Instance != null)
                {
                    string waitingText = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.waiting_for_connection");
                    // The fallback applies when the translation is empty or still holds the key
                    // prefix.
                    if (waitingText.Contains("ui.device_info.") || string.IsNullOrEmpty(waitingText))
                    {
                        WaitingForConnection.text = "等待眼镜接入...";
                    }
                    else
                    {
                        WaitingForConnection.text = waitingText;
                    }
                }
                else
                {
                    WaitingForConnection.text = "等待眼镜接入...";
                }
            }

            if (StartCalibrationBtn.gameObject != null)
            {
                StartCalibrationBtn.gameObject.SetActive(false);
            }

            Log($"未连接：显示等待连接文本，内容为「{WaitingForConnection.text}」，隐藏校准按钮");
        }
    }

    private void UpdateDataTexts()
    {
        // Dereferences LocalizationSystem.Instance without a check, so callers run it only when
        // localization is available.
        if (_isQuitting) return;

        // 更新原始数据显示
        if (rawXdataText != null && rawYdataText != null && rawZdataText != null)
        {
            // Shows the stored lastRawData, which is all zeros until SetRawEmplData first stores a
            // value.
            string xAxisText = LocalizationSystem.Instance.GetLocalizedValue("ui.axis.x_axis");
            string yAxisText = LocalizationSystem.Instance.GetLocalizedValue("ui.axis.y_axis");
            string zAxisText = LocalizationSystem.Instance.GetLocalizedValue("ui.axis.z_axis");

            // 显示当前存储的原始数据（可能是默认值0或实际接收的数据）
            rawXdataText.text = $"{xAxisText}: {lastRawData.x:F6}";
            rawYdataText.text = $"{yAxisText}: {lastRawData.y:F6}";
            rawZdataText.text = $"{zAxisText}: {lastRawData.z:F6}";
        }

        // 更新组合输出显示
        RefreshToOpenTrackDataDisplay();
    }

    private void RefreshToOpenTrackDataDisplay()
    {
        // All three output labels must exist, or none of them is updated.
        if (_isQuitting) return;

        if (toOpenTrackXdataText == null || toOpenTrackYdataText == null || toOpenTrackZdataText == null)
            return;

        // 根据轴状态决定显示值
        float xValue = XDataState ? lastToOpenTrackData.x : 0f;
        // A disabled axis shows 0. For example, with YDataState false and data (1.5, 2, 3), the Y
        // label reads 0.000000. This affects only the labels here; the forwarded values are set
        // elsewhere.
        float yValue = YDataState ? lastToOpenTrackData.y : 0f;
        float zValue = ZDataState ? lastToOpenTrackData.z : 0f;

        // 更新显示文本
        if (isLocalizationAvailable && LocalizationSystem.Instance != null)
        {
            string xAxisText = LocalizationSystem.Instance.GetLocalizedValue("ui.axis.x_axis");
            string yAxisText = LocalizationSystem.Instance.GetLocalizedValue("ui.axis.y_axis");
            string zAxisText = LocalizationSystem.Instance.GetLocalizedValue("ui.axis.z_axis");

            toOpenTrackXdataText.text = $"{xAxisText}: {xValue:F6}";
            toOpenTrackYdataText.text = $"{yAxisText}: {yValue:F6}";
            toOpenTrackZdataText.text = $"{zAxisText}: {zValue:F6}";
        }
        else
        {
            // 默认文本
            toOpenTrackXdataText.text = $"X轴数据: {xValue:F6}";
            toOpenTrackYdataText.text = $"Y轴数据: {yValue:F6}";
            toOpenTrackZdataText.text = $"Z轴数据: {zValue:F6}";
        }
    }
    #endregion

    #region 事件处理
    // 校准按钮点击处理（3秒后才恢复按钮）
    private void OnStartCalibrationHandler()
    {
        // Requires a connected device but does not check the disconnect lock. It does not touch
        // the auto-calibration flags, so a click during an auto wait raises the event while the
        // auto run continues.
        if (_isQuitting) return;

        // 检查设备是否已连接
        if (currentConnectState != ConnectState.Connected)
        {
            LogWarning("设备未连接，无法进行校准");
            return;
        }

        // 隐藏校准按钮，显示校准文本
        StartCalibrationBtn.gameObject.SetActive(false);
        // Shows "calibrated" at once; ShowCalibratedText refuses while disconnected, which the
        // connection check above has already ruled out.
        ShowCalibratedText();

        // The button is already hidden, so the label is set to the first-time "calibration" text
        // until ShowCalibrationBtn switches it.
        UpdateCalibrationButtonText();

        // 触发事件供外部监听
        SafeInvokeStartCalibrationBtnClick();

        // 3秒后恢复
        Invoke(nameof(ShowCalibrationBtn), 3f);
    }

    // 恢复校准按钮（3秒后显示按钮）
    private void ShowCalibrationBtn()
    {
        // After 3 s the button returns unless a disconnection happened in between;
        // ForceShowDisconnectedState also cancels this Invoke.
        if (_isQuitting) return;
        // 断开锁定中，不显示校准按钮
        if (isDisconnectedLocked || currentConnectState != ConnectState.Connected)
        {
            Log("断开锁定中，不显示校准按钮");
            return;
        }
        // 隐藏校准文本
        HideCalibratedText();

        // 显示校准按钮（重新校准状态）
        if (StartCalibrationBtn != null)
        {
            StartCalibrationBtn.gameObject.SetActive(true);
        }

        // The button is active now, so the label becomes the recalibration text.
        UpdateCalibrationButtonText();
        UpdateCalibrationButtonState();
        Log("显示校准按钮完成");
    }

    private void OnXAxisToggleHandler(bool isOn)
    {
        // The three axis handlers update only the flag and the output labels.
        if (_isQuitting) return;

        XDataState = isOn;
        RefreshToOpenTrackDataDisplay();
    }

    private void OnYAxisToggleHandler(bool isOn)
    {
        if (_isQuitting) return;

        YDataState = isOn;
        RefreshToOpenTrackDataDisplay();
    }

    private void OnZAxisToggleHandler(bool isOn)
    {
        if (_isQuitting) return;

        ZDataState = isOn;
        RefreshToOpenTrackDataDisplay();
    }

    private void UpdateTitleTexts()
    {
        // Uses LocalizationSystem.Instance without a null check; called only after a localization
        // check.
        if (_isQuitting) return;

        // 更新标题文本
        if (AppNameText != null)
        {
            Text appNameText = AppNameText.GetComponent<Text>();
            if (appNameText != null)
            {
                appNameText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.title.app_name_text");
            }
        }

        if (OutputSettingsText != null)
        {
            Text outputSettingsText = OutputSettingsText.GetComponent<Text>();
            if (outputSettingsText != null)
            {
                outputSettingsText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.title.output_settings");
            }
        }

        if (PortText != null)
        {
            Text portText = PortText.GetComponent<Text>();
            if (portText != null)
            {
                portText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.title.port");
            }
        }

        if (RawDataText != null)
        {
            Text rawDataText = RawDataText.GetComponent<Text>();
            if (rawDataText != null)
            {
                rawDataText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.title.raw_data");
            }
        }

        if (ToOpenTrackDataText != null)
        {
            Text toOpenTrackText = ToOpenTrackDataText.GetComponent<Text>();
            if (toOpenTrackText != null)
            {
                toOpenTrackText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.title.to_opentrack");
            }
        }
    }
    #endregion

    #region 资源清理
    private void OnDestroy()
    {
        // 确保资源被清理
        if (!_resourcesCleaned)
        {
            // Skipped for a destroyed duplicate from Awake and for an instance already cleaned
            // through ApplicationQuitManager. SafeCleanup does not set _resourcesCleaned, so after
            // it this call still runs.
            CleanupUIResources();
        }

        // 清理单例
        if (Instance == this)
            Instance = null;

        // After cleanup has set _isQuitting, Log prints nothing, so this line appears only for a
        // duplicate destroyed in Awake.
        Log("UIManager OnDestroy完成");
    }
    /// <summary>
    /// Double-checked lock: the unlocked test avoids taking the lock in the common case, and the
    /// second test inside it stops a second caller that was waiting.
    /// </summary>
    private void CleanupUIResources()
    {
        if (_resourcesCleaned)
            return;

        lock (_cleanupLock)
        {
            if (_resourcesCleaned)
                return;

            // All three flags are set before any work, so the Log calls inside this block are
            // suppressed and only LogError still prints.
            _resourcesCleaned = true;
            _isQuitting = true;
            s_isQuitting = true;

            try
            {
                // Suppressed because _isQuitting is already true; see the previous step.
                Log("开始安全清理UIManager资源...");

                // 停止所有协程
                StopAllCoroutines();

                // 取消所有Invoke调用
                CancelInvoke();

                // 清除所有事件监听器
                ClearAllEventListeners();

                // 清除事件订阅者
                ClearEventSubscribers();

                // 关闭所有对话框
                CloseAllDialogs();

                Log("UIManager资源清理完成");
            }
            catch (System.Exception e)
            {
                LogError($"清理资源时发生异常: {e.Message}");
            }
        }
    }
    public void SafeCleanup()
    {
        lock (_cleanupLock)
        {
            // Also returns after CleanupUIResources has run, since that sets the static
            // s_isQuitting.
            if (_isCleaningUp || s_isQuitting)
                return;

            _isCleaningUp = true;
            _isQuitting = true;
            s_isQuitting = true;

            try
            {
                Log("开始安全清理UIManager资源...");

                // 停止所有协程
                StopAllCoroutines();

                // 取消所有Invoke调用
                CancelInvoke();

                // 清除所有事件监听器
                ClearAllEventListeners();

                // 清除事件订阅者
                ClearEventSubscribers();

                // 关闭所有对话框
                CloseAllDialogs();

                // Started after StopAllCoroutines so that it survives; one frame later it clears
                // Instance and resets _isCleaningUp.
                StartCoroutine(FinalUIManagerCleanup());
            }
            catch (System.Exception e)
            {
                LogError($"清理资源时发生异常: {e.Message}");
            }
        }
    }

    private System.Collections.IEnumerator FinalUIManagerCleanup()
    {
        yield return null;

        // Clears the singleton only if it still points at this object.
        if (Instance == this)
            Instance = null;

        _isCleaningUp = false;
        Log("UIManager资源清理完成");
    }

    /// <summary>
    /// Each source is detached only if its reference or instance exists now. A SteamVRConfigManager
    /// subscribed through FindObjectOfType is reached only through SteamVRConfigManager.Instance.
    /// </summary>
    private void ClearAllEventListeners()
    {
        try
        {
            // 清除UI组件的事件监听器
            if (xAxisToggle != null)
                xAxisToggle.onValueChanged.RemoveAllListeners();

            if (yAxisToggle != null)
                yAxisToggle.onValueChanged.RemoveAllListeners();

            if (zAxisToggle != null)
                zAxisToggle.onValueChanged.RemoveAllListeners();

            if (toggleOpenTrackUDP != null)
                toggleOpenTrackUDP.onClick.RemoveAllListeners();

            if (StartCalibrationBtn != null)
                StartCalibrationBtn.onClick.RemoveAllListeners();

            if (toggleOpenTrackUDPRestoreDefaults != null)
                toggleOpenTrackUDPRestoreDefaults.onClick.RemoveAllListeners();

            if (openTrackUDPBtn != null)
                openTrackUDPBtn.onClick.RemoveAllListeners();

            if (displaySettingsBtn != null)
                displaySettingsBtn.onClick.RemoveAllListeners();

            if (displaySaveBtn != null)
                displaySaveBtn.onClick.RemoveAllListeners();

            if (displayResetBtn != null)
                displayResetBtn.onClick.RemoveAllListeners();

            if (BasicSettingsBtn != null)
                BasicSettingsBtn.onClick.RemoveAllListeners();

            // 清除输入框事件
            if (ipInput != null)
            {
                ipInput.onEndEdit.RemoveAllListeners();
                ipInput.onValueChanged.RemoveAllListeners();
            }

            if (portInput != null)
            {
                portInput.onEndEdit.RemoveAllListeners();
                portInput.onValueChanged.RemoveAllListeners();
            }

            if (LeftLensCurvatureText != null)
                LeftLensCurvatureText.onEndEdit.RemoveAllListeners();

            if (RightLensCurvatureText != null)
                RightLensCurvatureText.onEndEdit.RemoveAllListeners();

            if (GlassesTextFOV != null)
                GlassesTextFOV.onEndEdit.RemoveAllListeners();

            // 清除委托事件
            if (isLocalizationAvailable && LocalizationSystem.Instance != null)
            {
                // Skipped when isLocalizationAvailable was false at the last check, so a
                // subscription made while it was true could remain if it later became false.
                LocalizationSystem.Instance.OnLanguageChanged -= OnLanguageChanged;
            }

            // 清除SteamVR配置管理器的事件
            if (SteamVRConfigManager.Instance != null)
            {
                SteamVRConfigManager.Instance.OnConfigDataUpdated -= UpdateDisplaySettingsUI;
            }

            // 清除Steam错误对话框事件
            if (steamDialogOKButton != null)
            {
                steamDialogOKButton.onClick.RemoveAllListeners();
            }

            // 清除设备状态监听器
            if (EvdeRoDeviceManager.Instance != null)
            {
                EvdeRoDeviceManager.Instance.OnActiveDeviceChanged -= HandleActiveDeviceChanged;
                Log("已移除设备状态变化监听器");
            }

            // 清除设备未连接对话框按钮事件
            if (NotConnectedCloseButton != null)
            {
                NotConnectedCloseButton.onClick.RemoveAllListeners();
            }

            if (NotConnectedOKButton != null)
            {
                NotConnectedOKButton.onClick.RemoveAllListeners();
            }
            Log("所有事件监听器已清除");
        }
        catch (System.Exception e)
        {
            LogError($"清除事件监听器时发生异常: {e.Message}");
        }
    }

    /// <summary>
    /// The declaring class can assign null to its own events, which drops every external subscriber
    /// at once.
    /// </summary>
    private void ClearEventSubscribers()
    {
        try
        {
            // 清除自定义事件的所有订阅者
            OnOpenTrackBtnClick = null;
            OnIPPortChanged = null;
            OnStartCalibrationBtnClick = null;
            OnAutoCalibrationComplete = null;

            Log("所有事件订阅者已清除");
        }
        catch (System.Exception e)
        {
            LogError($"清除事件订阅者时发生异常: {e.Message}");
        }
    }

    /// <summary>
    /// Hides both dialogs; each object is handled separately, so a missing one does not stop the
    /// others.
    /// </summary>
    private void CloseAllDialogs()
    {
        try
        {
            // 关闭Steam错误对话框
            if (steamErrorDialogPanelBox != null)
            {
                steamErrorDialogPanelBox.SetActive(false);
            }

            if (steamErrorDialogPanel != null)
            {
                steamErrorDialogPanel.SetActive(false);
            }

            // 关闭设备未连接对话框
            if (NotConnectedBox != null)
            {
                NotConnectedBox.SetActive(false);
            }

            if (NotConnectedDialogPanel != null)
            {
                NotConnectedDialogPanel.SetActive(false);
            }

            Log("所有对话框已关闭");
        }
        catch (System.Exception e)
        {
            LogError($"关闭对话框时发生异常: {e.Message}");
        }
    }
    #endregion

    #region 事件安全调用
    private void SafeInvokeOpenTrackBtnClick(bool state)
    {
        // The null test before try skips logging work when no one is subscribed.
        if (_isQuitting || OnOpenTrackBtnClick == null) return;
        try
        {
            // A multicast delegate stops at the first subscriber that throws, so later subscribers
            // are not called for that event; the exception is only logged.
            OnOpenTrackBtnClick?.Invoke(state);
        }
        catch (Exception e)
        {
            LogError($"调用OnOpenTrackBtnClick事件失败: {e.Message}");
        }
    }

    private void SafeInvokeIPPortChanged(string ip, int port)
    {
        if (_isQuitting || OnIPPortChanged == null) return;
        try
        {
            OnIPPortChanged?.Invoke(ip, port);
        }
        catch (Exception e)
        {
            LogError($"调用OnIPPortChanged事件失败: {e.Message}");
        }
    }

    private void SafeInvokeStartCalibrationBtnClick()
    {
        if (_isQuitting || OnStartCalibrationBtnClick == null) return;
        try
        {
            OnStartCalibrationBtnClick?.Invoke();
        }
        catch (Exception e)
        {
            LogError($"调用OnStartCalibrationBtnClick事件失败: {e.Message}");
        }
    }

    private void SafeInvokeAutoCalibrationComplete()
    {
        if (_isQuitting || OnAutoCalibrationComplete == null) return;
        try
        {
            OnAutoCalibrationComplete?.Invoke();
        }
        catch (Exception e)
        {
            LogError($"调用OnAutoCalibrationComplete事件失败: {e.Message}");
        }
    }
    #endregion

    #region 公共UI操作接口
    /// <summary>
    /// 设置设备名称显示
    /// </summary>
    public void SetDeviceName(string name)
    {
        // Returns before storing the name when the label is missing, so currentDeviceName is not
        // updated in that case.
        if (_isQuitting || deviceNameText == null) return;
        currentDeviceName = name;
        // 只有在设备连接状态下才显示设备名称
        if (currentConnectState == ConnectState.Connected)
        {
            // When connected with an empty name, a placeholder is passed into the translated
            // template.
            if (string.IsNullOrEmpty(name))
            {
                // 如果设备名为空但已连接，显示默认文本
                if (isLocalizationAvailable && LocalizationSystem.Instance != null)
                {
                    string defaultText = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.device_name");
                    // Only "zh-CN" gets the Chinese placeholder; every other language gets the
                    // English one.
                    string deviceName = LocalizationSystem.Instance.CurrentLanguage == "zh-CN" ? "已连接设备" : "Connected Device";
                    deviceNameText.text = string.Format(defaultText, deviceName);
                }
                else
                {
                    deviceNameText.text = "已连接设备";
                }
            }
            else
            {
                if (isLocalizationAvailable && LocalizationSystem.Instance != null)
                {
                    string promptText = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.device_name");
                    deviceNameText.text = string.Format(promptText, name);
                }
                else
                {
                    deviceNameText.text = name ?? "";
                }
            }
        }
        else
        {
            // 未连接状态
            if (isLocalizationAvailable && LocalizationSystem.Instance != null)
            {
                string promptText = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.device_name");
                // Disconnected, the stored name is ignored and the "no device" placeholder is
                // formatted instead.
                string noDeviceText = LocalizationSystem.Instance.CurrentLanguage == "zh-CN" ? "未连接设备" : "No Device Connected";
                deviceNameText.text = string.Format(promptText, noDeviceText);
            }
            else
            {
                deviceNameText.text = "未连接设备";
            }
        }

        Log($"设置设备名称显示 - 连接状态: {currentConnectState}, 设备名: {name}, 显示: {deviceNameText.text}");
    }

    /// <summary>
    /// 清除设备名称显示
    /// </summary>
    public void ClearDeviceName()
    {
        // Used by UpdateUIOnDeviceDisconnected; it blanks the name and pushes the disconnected
        // state.
        if (_isQuitting) return;

        currentDeviceName = "";
        // 设置为未连接状态的显示
        SetDeviceName("");
        // Unless the lock is already set, this runs ForceShowDisconnectedState, which stops
        // coroutines and locks; the UpdateWaitingForConnection call that follows is then refused.
        SetDeviceConnectState(ConnectState.DisConnect);
        SetDeviceConnectStateBox(ConnectState.DisConnect);

        // 更新校准按钮状态
        UpdateCalibrationButtonState();
        // Refused while locked; ForceShowDisconnectedState has already shown the waiting text.
        UpdateWaitingForConnection(ConnectState.DisConnect);
    }

    /// <summary>
    /// 设置设备连接状态框颜色
    /// </summary>
    public void SetDeviceConnectStateBox(ConnectState state)
    {
        // Only changes the box colour; it does not consult the disconnect lock.
        if (_isQuitting) return;
        if (deviceConnectStateBox == null)
        {
            LogError("deviceConnectStateBox 未在Inspector中赋值！");
            return;
        }

        switch (state)
        {
            case ConnectState.DisConnect:
                deviceConnectStateBox.color = disconnectedColor;
                break;
            case ConnectState.Connected:
                deviceConnectStateBox.color = connectedColor;
                break;
            // Unknown states leave the previous colour and only log a warning.
            default:
                LogWarning($"未知的连接状态: {state}");
                break;
        }
        Log($"设备连接状态框颜色已更新：{state} -> {deviceConnectStateBox.color}");
    }

    /// <summary>
    /// Returns at once when deviceConnectStateText is missing, in which case currentConnectState is
    /// not changed at all. DisConnect always goes to ForceShowDisconnectedState, and Connected
    /// updates the dependent UI and starts two delayed coroutines.
    /// </summary>
    public void SetDeviceConnectState(ConnectState state)
    {
        if (_isQuitting || deviceConnectStateText == null) return;

        // 如果断开状态被锁定，且试图设置为非断开状态，检查是否应该解锁
        if (!CanUpdateUIState(state))
        {
            // Refused calls have no effect at all; the state stays as ForceShowDisconnectedState
            // left it.
            return; // 被阻止的状态更新
        }

        // 更新内部状态
        if (state == ConnectState.DisConnect)
        {
            // Disconnection is handled by ForceShowDisconnectedState alone, which sets the lock;
            // the code below runs for other states.
            ForceShowDisconnectedState();
            return;
        }

        // 连接状态的正常处理
        currentConnectState = state;

        // 更新等待连接显示
        UpdateWaitingForConnection(state);

        // 更新基础设置按钮状态
        UpdateBasicSettingsButtonState();

        // 安全设置文本
        if (isLocalizationAvailable && LocalizationSystem.Instance != null)
        {
            // The text is written after the waiting display and button state are updated.
            switch (state)
            {
                case ConnectState.DisConnect:
                    deviceConnectStateText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.disconnected");
                    break;
                case ConnectState.Connected:
                    deviceConnectStateText.text = LocalizationSystem.Instance.GetLocalizedValue("ui.device_info.connected");
                    break;
            }
        }
        else
        {
            switch (state)
            {
                case ConnectState.DisConnect:
                    deviceConnectStateText.text = "<color=red>未连接</color>";
                    break;
                case ConnectState.Connected:
                    deviceConnectStateText.text = "<color=green>已连接</color>";
                    break;
            }
        }

        // 更新设备信息文本
        UpdateDeviceInfoText(state);

        // 更新校准按钮状态
        UpdateCalibrationButtonState();

        // 关键：当状态变为连接时，立即刷新设备名称显示
        if (state == ConnectState.Connected)
        {
            Log($"连接状态变为已连接，延迟刷新设备名称显示: {currentDeviceName}");
            // Renders the name at once; DelayedRefreshDeviceName renders it again 2 s later.
            SetDeviceName(currentDeviceName);

            // 添加延迟刷新，确保设备信息完全获取后再显示
            StartCoroutine(DelayedRefreshDeviceName());
        }

        // 通知数据读取服务连接状态变化
        if (state == ConnectState.Connected)
        {
            // After 1 s, SetDataLoaded(true) may start auto calibration; if the connect path
            // already set it, nothing changes.
            StartCoroutine(DelayedSetDataLoaded());
        }
        else
        {
            SetDataLoaded(false);
            isAutoCalibrationTriggered = false;
        }
    }

    private IEnumerator DelayedRefreshDeviceName()
    {
        // Only re-renders the current name; it does not fetch anything new, so the name shown 2 s
        // later changes only if someone called SetDeviceName in between.
        if (_isQuitting) yield break;

        // 等待足够时间让设备信息完全获取
        yield return new WaitForSeconds(2f);

        Log($"延迟刷新设备名称 - 当前设备名: {currentDeviceName}");

        // 再次刷新设备名称显示
        SetDeviceName(currentDeviceName);

        // 如果仍然为空，使用默认显示
        if (string.IsNullOrEmpty(currentDeviceName))
        {
            LogWarning("延迟刷新后设备名称仍然为空，可能需要重新获取设备信息");
        }
        else
        {
            Log($"延迟刷新成功，显示设备名称: {currentDeviceName}");
        }
    }

    private IEnumerator DelayedSetDataLoaded()
    {
        if (_isQuitting) yield break;

        // Not rechecked after the wait, but SetDataLoaded checks _isQuitting itself.
        yield return new WaitForSeconds(1f);
        SetDataLoaded(true);
    }

    /// <summary>
    /// 设置OpenTrack UDP运行状态
    /// </summary>
    public void SetOpentrackUDPState(bool running)
    {
        // Only sets the flag: no event is raised and the button is not redrawn, so its label and
        // colour keep the old state until another update.
        if (_isQuitting) return;

        OpentrackUDPRunning = running;
    }

    /// <summary>
    /// 设置轴数据状态
    /// </summary>
    public void SetAxisData(Axis axis, bool isOn)
    {
        // All three toggles are required even when only one axis changes.
        if (_isQuitting) return;

        if (xAxisToggle == null || yAxisToggle == null || zAxisToggle == null)
            return;

        switch (axis)
        {
            case Axis.X:
                // Setting isOn fires the toggle handler, which sets the same flag and refreshes
                // the labels.
                xAxisToggle.isOn = isOn;
                XDataState = isOn;
                break;
            case Axis.Y:
                yAxisToggle.isOn = isOn;
                YDataState = isOn;
                break;
            case Axis.Z:
                zAxisToggle.isOn = isOn;
                ZDataState = isOn;
                break;
        }

        RefreshToOpenTrackDataDisplay();
    }

    /// <summary>
    /// 设置原始位置数据显示
    /// </summary>
    public void SetRawEmplData(Vector3 data)
    {
        // lastRawData is stored only when all three raw labels exist, so without them the
        // stability detection never receives samples and auto calibration cannot finish.
        if (_isQuitting) return;

        // 检查组件引用
        if (rawXdataText == null || rawYdataText == null || rawZdataText == null)
        {
            LogWarning($"原始数据文本组件未完全初始化: X={rawXdataText != null}, Y={rawYdataText != null}, Z={rawZdataText != null}");
            return;
        }

        // Stored before formatting, so a failure while building the labels still keeps the sample
        // for stability checks.
        lastRawData = data;

        try
        {
            // 更新多语言文本
            if (isLocalizationAvailable && LocalizationSystem.Instance != null)
            {
                string xAxisText = LocalizationSystem.Instance.GetLocalizedValue("ui.axis.x_axis");
                string yAxisText = LocalizationSystem.Instance.GetLocalizedValue("ui.axis.y_axis");
                string zAxisText = LocalizationSystem.Instance.GetLocalizedValue("ui.axis.z_axis");

                rawXdataText.text = $"{xAxisText}: {data.x:F6}";
                rawYdataText.text = $"{yAxisText}: {data.y:F6}";
                rawZdataText.text = $"{zAxisText}: {data.z:F6}";
            }
            else
            {
                // 降级使用默认文本
                rawXdataText.text = $"X轴数据: {data.x:F6}";
                rawYdataText.text = $"Y轴数据: {data.y:F6}";
                rawZdataText.text = $"Z轴数据: {data.z:F6}";
            }
        }
        catch (System.Exception e)
        {
            LogError($"更新原始数据显示失败: {e.Message}");
        }
    }

    /// <summary>
    /// 设置转换后的数据显示
    /// </summary>
    public void SetToOpenTrackData(Vector3 data)
    {
        // As with raw data, the value is stored only when the three output labels exist.
        if (_isQuitting) return;

        if (toOpenTrackXdataText == null || toOpenTrackYdataText == null || toOpenTrackZdataText == null)
            return;

        lastToOpenTrackData = data;
        RefreshToOpenTrackDataDisplay();
    }

    /// <summary>
    /// 获取当前IP和端口
    /// </summary>
    public (string ip, int port) GetIPAndPort()
    {
        if (_isQuitting) return ("127.0.0.1", 4241);

        if (ipInput == null || portInput == null)
        {
            LogError($"IP或Port输入框为空: ipInput={ipInput != null}, portInput={portInput != null}");
            return ("127.0.0.1", 4241);
        }

        string ip = ipInput.text.Trim();
        // The port starts at the fallback and is replaced only by a successful parse that then
        // passes the range check.
        int port = 4241; // 默认端口

        Log($"获取IP输入框值: '{ip}'");
        Log($"获取Port输入框值: '{portInput.text}'");

        // 处理空IP
        if (string.IsNullOrEmpty(ip))
        {
            LogWarning("IP地址为空，使用默认值: 127.0.0.1");
            ip = "127.0.0.1";
        }

        // 处理空端口
        if (string.IsNullOrEmpty(portInput.text))
        {
            // The emptiness check uses the untrimmed text, but spaces-only input still fails the
            // trimmed parse below and ends at the same default.
            LogWarning("端口为空，使用默认值: 4241");
            port = 4241;
        }
        else
        {
            // A parse failure keeps the fallback; a value outside 1–65535 is replaced after the
            // validation below.
            if (int.TryParse(portInput.text.Trim(), out int portValue))
            {
                port = portValue;
                Log($"Port解析成功: {port}");
            }
            else
            {
                LogWarning($"Port解析失败，使用默认值: {port}");
            }
        }

        // 最终验证
        if (!IsValidIPAddress(ip))
        {
            // IsValidIPAddress rejects anything that is not dotted IPv4, as well as broadcast and
            // multicast addresses.
            LogWarning($"IP地址无效: {ip}，使用默认值: 127.0.0.1");
            ip = "127.0.0.1";
        }
        if (!IsValidPortNumber(port))
        {
            LogWarning($"Port无效: {port}，使用默认值: 4241");
            port = 4241;
        }

        Log($"最终使用的IP和Port: {ip}:{port}");
        return (ip, port);
    }

    /// <summary>
    /// 验证端口是否有效
    /// </summary>
    public bool ValidatePort(int port)
    {
        // Same range as IsValidPortNumber, without its logs.
        return port >= 1 && port <= 65535;
    }

    /// <summary>
    /// 验证IP地址是否有效
    /// </summary>
    public bool ValidateIP(string ip)
    {
        // Looser than IsValidIPAddress: IPAddress.TryParse also accepts IPv6 and short forms, so
        // "1" passes as 0.0.0.1.
        return IPAddress.TryParse(ip, out _);
    }
    #endregion

    #region 界面切换功能
    /// <summary>
    /// 面板切换方法 - 只切换面板，不影响状态
    /// </summary>
    private void ShowOpenTrackUDPPanel()
    {
        // Does nothing unless both panels exist; the chosen tab gets selectedColor and the other
        // gets defaultColor.
        if (_isQuitting) return;

        if (openTrackUDPPanel != null && displaySettingsPanel != null)
        {
            // 只修改显示面板状态
            openTrackUDPPanel.SetActive(true);
            displaySettingsPanel.SetActive(false);

            // 更新按钮样式
            if (openTrackUDPBtnImage != null) openTrackUDPBtnImage.color = selectedColor;
            if (displaySettingsBtnImage != null) displaySettingsBtnImage.color = defaultColor;

            // 保持按钮文字颜色不变
            SetButtonTextColor(openTrackUDPBtn, textColor);
            SetButtonTextColor(displaySettingsBtn, textColor);

            // ⚠️ 重要：不在这里修改 UDP 状态
            Debug.Log("修改的板块：OpenTrack UDP设置面板");
        }
    }

    private void ShowDisplaySettingsPanel()
    {
        // Mirror of ShowOpenTrackUDPPanel, with the roles of the panels and their colours swapped.
        if (_isQuitting) return;

        if (openTrackUDPPanel != null && displaySettingsPanel != null)
        {
            // 只修改显示面板状态
            openTrackUDPPanel.SetActive(false);
            displaySettingsPanel.SetActive(true);

            // 更新按钮样式
            if (openTrackUDPBtnImage != null) openTrackUDPBtnImage.color = defaultColor;
            if (displaySettingsBtnImage != null) displaySettingsBtnImage.color = selectedColor;

            // 保持按钮文字颜色不变
            SetButtonTextColor(openTrackUDPBtn, textColor);
            SetButtonTextColor(displaySettingsBtn, textColor);

            // ⚠️ 重要：不在这里修改 UDP 状态
            Debug.Log("修改的板块：显示设置面板");
        }
    }

    private void SetButtonTextColor(Button btn, Color color)
    {
        // Colours both a legacy Text child and a TMP child when both exist.
        if (_isQuitting || btn == null) return;

        var text = btn.GetComponentInChildren<Text>();
        if (text != null)
        {
            text.color = color;
        }

        var tmpText = btn.GetComponentInChildren<TextMeshProUGUI>();
        if (tmpText != null)
        {
            tmpText.color = color;
        }
        // 设置配置您的眼镜按钮文本颜色为 #A0A0A0
        if (ConfigureYourGlassesBtnText != null)
        {
            // Applied on every call, whichever button was passed, so this label keeps its grey
            // through all tab and connection updates.
            ConfigureYourGlassesBtnText.color = new Color(0.627f, 0.627f, 0.627f, 1f);
            Log($"设置配置您的眼镜文本: {text}");
        }
    }

    /// <summary>
    /// 初始化显示设置UI（从配置文件加载）
    /// </summary>
    private void InitDisplaySettingsUI()
    {
        // Called one frame after Start. Computer resolution comes from the current screen mode,
        // everything else from the stored config, with curvature formatted to two decimals (0.25
        // becomes "0.25").
        if (_isQuitting) return;

        Log("初始化显示设置UI");

        // 确保SteamVRConfigManager已初始化
        if (!SteamVRConfigManager.EnsureInitialized())
        {
            LogError("无法初始化SteamVRConfigManager，无法初始化显示设置UI");
            return;
        }

        if (SteamVRConfigManager.Instance == null)
        {
            LogError("SteamVRConfigManager 实例为空，无法初始化显示设置UI");
            return;
        }

        // 从配置文件加载最新数据
        var configData = SteamVRConfigManager.Instance.GetConfigData();

        Log($"从配置文件读取的配置: 电脑分辨率={configData.computerResolutionW}x{configData.computerResolutionH}, " +
            $"设备分辨率={configData.deviceResolutionW}x{configData.deviceResolutionH}, " +
            $"FOV={configData.fov}, 曲率={configData.distortionK1}/{configData.distortionK2}");

        // 动态获取电脑当前分辨率
        int currentComputerW = Screen.currentResolution.width;
        // Screen.currentResolution is the monitor's current mode, so the fields can differ from
        // what the config last saved.
        int currentComputerH = Screen.currentResolution.height;

        Log($"获取当前电脑分辨率: {currentComputerW}x{currentComputerH}");

        // 分别设置电脑分辨率宽和高UI
        if (ComputerRsolutionTextW != null)
        {
            ComputerRsolutionTextW.text = currentComputerW.ToString();
            Log($"设置电脑分辨率宽度UI: {currentComputerW}");
        }

        if (ComputerRsolutionTextH != null)
        {
            ComputerRsolutionTextH.text = currentComputerH.ToString();
            Log($"设置电脑分辨率高度UI: {currentComputerH}");
        }

        // 设置眼镜分辨率UI（从配置文件加载）
        if (DeviceRsolutionTextW != null )
        {
            DeviceRsolutionTextW.text = configData.deviceResolutionW.ToString();
            Log($"设置设备分辨率宽度UI: {configData.deviceResolutionW}");
        }

        if (DeviceRsolutionTextH != null)
        {
            DeviceRsolutionTextH.text = configData.deviceResolutionH.ToString();
            Log($"设置设备分辨率高度UI: {configData.deviceResolutionH}");
        }

        // 设置镜头曲率UI（从配置文件加载）
        if (LeftLensCurvatureText != null)
        {
            // Formatting with "F2" rounds, so a stored 0.255 shows as two decimals and a later
            // save writes the rounded value.
            LeftLensCurvatureText.text = configData.distortionK1.ToString("F2");
            Log($"设置左镜头曲率UI: {configData.distortionK1:F2}");
        }

        if (RightLensCurvatureText != null)
        {
            RightLensCurvatureText.text = configData.distortionK2.ToString("F2");
            Log($"设置右镜头曲率UI: {configData.distortionK2:F2}");
        }

        // 设置FOV UI（从配置文件加载）
        if (GlassesTextFOV != null)
        {
            // "F1" shows one decimal; ResetDisplaySettings writes "43" without one.
            GlassesTextFOV.text = configData.fov.ToString("F1");
            Log($"设置FOV UI: {configData.fov:F1}");
        }

        Log("显示设置UI初始化完成");
    }

    /// <summary>
    /// 更新显示设置UI界面（供配置更新时调用）
    /// </summary>
    private void UpdateDisplaySettingsUI(SteamVRConfigManager.VRConfigData config)
    {
        // Runs on every config update event and overwrites any unsaved edits in the fields.
        if (_isQuitting) return;

        Log("收到配置更新事件，同步显示设置UI");

        // 动态获取当前电脑分辨率
        int currentComputerW = Screen.currentResolution.width;
        // As in InitDisplaySettingsUI, the computer resolution ignores the config and uses the
        // screen.
        int currentComputerH = Screen.currentResolution.height;

        // 分别更新UI显示
        if (ComputerRsolutionTextW != null)
        {
            ComputerRsolutionTextW.text = currentComputerW.ToString();
        }

        if (ComputerRsolutionTextH != null)
        {
            ComputerRsolutionTextH.text = currentComputerH.ToString();
        }

        // 更新眼镜分辨率
        if (DeviceRsolutionTextW != null)
        {
            DeviceRsolutionTextW.text = config.deviceResolutionW.ToString();
        }

        if (DeviceRsolutionTextH != null)
        {
            DeviceRsolutionTextH.text = config.deviceResolutionH.ToString();
        }

        if (LeftLensCurvatureText != null)
        {
            LeftLensCurvatureText.text = config.distortionK1.ToString("F2");
        }

        if (RightLensCurvatureText != null)
        {
            RightLensCurvatureText.text = config.distortionK2.ToString("F2");
        }

        if (GlassesTextFOV != null)
        {
            GlassesTextFOV.text = config.fov.ToString("F1");
        }

        Log($"更新显示设置UI: 电脑分辨率={currentComputerW}x{currentComputerH}");
    }
    /// <summary>
    /// 保存显示设置
    /// </summary>
    private void SaveDisplaySettings()
    {
        // Parses the fields with a fallback for each value, then hands all of them over in one
        // call. Nothing is saved if no SteamVRConfigManager can be found.
        if (_isQuitting) return;

        Log("开始保存显示设置");

        // 再次确保配置管理器实例存在
        SteamVRConfigManager configManager = SteamVRConfigManager.Instance;
        Log($"SteamVRConfigManager 实例: {configManager}");

        // The static instance is preferred; FindObjectOfType is the fallback and finds only active
        // objects.
        if (configManager == null)
        {
            LogError("SteamVRConfigManager 实例为空，尝试重新查找");
            configManager = FindObjectOfType<SteamVRConfigManager>();

            if (configManager == null)
            {
                LogError("场景中未找到 SteamVRConfigManager，无法保存设置");
                return;
            }
            else
            {
                Log("通过FindObjectOfType找到了SteamVRConfigManager实例");
            }
        }

        try
        {
            // 1. 获取UI当前值（带空值处理）
            int compW = 1920, compH = 1080;  // 默认值
            // The computer values above are always replaced below, either parsed or taken from the
            // screen; these device and float defaults survive only when parsing fails.
            int deviceW = 3840, deviceH = 1080; // 默认值
            float fov = 43f, k1 = 0f, k2 = 0f; // 默认值

            // 电脑分辨率宽度
            if (ComputerRsolutionTextW != null && int.TryParse(ComputerRsolutionTextW.text, out int parsedCompW) && parsedCompW > 0)
            {
                compW = parsedCompW;
                Log($"从UI读取电脑分辨率宽度: {compW}");
            }
            else
            {
                compW = Screen.currentResolution.width;
                Log($"UI值无效，使用当前屏幕分辨率宽度: {compW}");
            }

            // 电脑分辨率高度
            if (ComputerRsolutionTextH != null && int.TryParse(ComputerRsolutionTextH.text, out int parsedCompH) && parsedCompH > 0)
            {
                compH = parsedCompH;
                Log($"从UI读取电脑分辨率高度: {compH}");
            }
            else
            {
                compH = Screen.currentResolution.height;
                Log($"UI值无效，使用当前屏幕分辨率高度: {compH}");
            }

            // 眼镜分辨率宽度 (默认3840)
            if (DeviceRsolutionTextW != null  &&  int.TryParse(DeviceRsolutionTextW.text, out int parsedDeviceW))
            {
                // Any integer that parses is accepted, including 0 or negatives; only the computer
                // resolution requires a value above zero.
                deviceW = parsedDeviceW;
                Log($"读取设备分辨率宽度: {deviceW}");
            }

            // 眼镜分辨率高度 (默认1080)
            if (DeviceRsolutionTextH != null &&  int.TryParse(DeviceRsolutionTextH.text, out int parsedDeviceH))
            {
                deviceH = parsedDeviceH;
                Log($"读取设备分辨率高度: {deviceH}");
            }

            // FOV值 - 限制0-43
            if (GlassesTextFOV != null && float.TryParse(GlassesTextFOV.text, out float parsedFOV))
            {
                // Clamped rather than rejected: "50" saves as 43, and "-5" saves as 0.
                fov = Mathf.Clamp(parsedFOV, 0f, 43f); // 限制0-43范围
                Log($"读取FOV: {fov}");
            }

            // 镜头曲率值 - 限制0-1
            if (LeftLensCurvatureText != null && float.TryParse(LeftLensCurvatureText.text, out float parsedK1))
            {
                // Curvature is clamped to 0–1: "1.5" saves as 1, while "abc" fails to parse and
                // keeps 0.
                k1 = Mathf.Clamp(parsedK1, 0f, 1f); // 限制0-1范围
                Log($"读取左镜头曲率: {k1}");
            }

            if (RightLensCurvatureText != null && float.TryParse(RightLensCurvatureText.text, out float parsedK2))
            {
                k2 = Mathf.Clamp(parsedK2, 0f, 1f); // 限制0-1范围
                Log($"读取右镜头曲率: {k2}");
            }

            // 2. 通过配置管理器保存所有设置并处理SteamVR重启
            SaveDisplaySettingsWithValues(configManager, compW, compH, deviceW, deviceH, fov, k1, k2);

            Log("保存显示设置完成");
        }
        catch (Exception e)
        {
            LogError($"保存显示设置失败: {e.Message}");
        }
    }

    /// <summary>
    /// 保存显示设置（带具体数值）
    /// </summary>
    private void SaveDisplaySettingsWithValues(SteamVRConfigManager configManager,
        int compW, int compH, int deviceW, int deviceH, float fov, float k1, float k2)
    {
        // Each setter runs before SaveConfigAndHandleSteamVR, so that call sees all the new values
        // together.
        if (_isQuitting || configManager == null) return;

        try
        {
            // 设置所有显示参数（自动保存）
            Log($"开始保存显示设置 - 电脑分辨率: {compW}x{compH}, 设备分辨率: {deviceW}x{deviceH}, FOV: {fov}, 曲率: {k1}/{k2}");

            // 依次设置并保存每个参数
            configManager.SetComputerResolution(compW, compH);
            // The order follows the UI: computer resolution, device resolution, FOV, then
            // distortion.
            configManager.SetDeviceResolution(deviceW, deviceH);
            configManager.SetFOV(fov);
            configManager.SetDistortionValues(k1, k2);

            Log("显示设置保存成功");

            // 触发SteamVR配置更新和重启
            configManager.SaveConfigAndHandleSteamVR();
        }
        catch (System.Exception e)
        {
            LogError($"保存显示设置失败: {e.Message}");
        }
    }

    /// <summary>
    /// 重置显示设置为默认值
    /// </summary>
    private void ResetDisplaySettings()
    {
        // Fills the fields with fixed values and the current screen resolution, then asks the
        // manager to restore its own defaults; the two are written independently.
        if (_isQuitting) return;

        Log("开始重置显示设置");

        try
        {
            // 动态获取当前电脑分辨率作为默认电脑分辨率
            int defaultComputerW = Screen.currentResolution.width;
            // The screen's current mode serves as the default computer resolution.
            int defaultComputerH = Screen.currentResolution.height;

            // 更新UI为动态获取的电脑分辨率
            if (ComputerRsolutionTextW != null)
                ComputerRsolutionTextW.text = defaultComputerW.ToString();
            if (ComputerRsolutionTextH != null)
                ComputerRsolutionTextH.text = defaultComputerH.ToString();

            // 其他默认值保持不变
            if (DeviceRsolutionTextW != null)
                DeviceRsolutionTextW.text = "3840";  // 默认3840
            // Matches the fallbacks used in SaveDisplaySettings: 3840x1080, FOV 43, curvature 0.
            if (DeviceRsolutionTextH != null)
                DeviceRsolutionTextH.text = "1080";  // 默认1080


            if (GlassesTextFOV != null)
                GlassesTextFOV.text = "43";   // 默认43
            if (LeftLensCurvatureText != null)
                LeftLensCurvatureText.text = "0";    // 默认0
            if (RightLensCurvatureText != null)
                RightLensCurvatureText.text = "0";   // 默认0

            Log($"重置电脑分辨率为当前值: {defaultComputerW}x{defaultComputerH}");

            // 调用配置管理器的重置方法
            SteamVRConfigManager configManager = SteamVRConfigManager.Instance ?? FindObjectOfType<SteamVRConfigManager>();
            // Found the same way as in SaveDisplaySettings; without a manager only the fields
            // change.
            if (configManager != null)
            {
                configManager.RestoreDefaultConfigAndHandleSteamVR();
            }
            else
            {
                LogError("无法找到SteamVRConfigManager实例，重置操作未完全执行");
            }

            Log("重置显示设置完成");
        }
        catch (Exception e)
        {
            LogError($"重置显示设置时发生异常: {e.Message}");
        }
    }

    #endregion

    #region 多语言调试
    /// <summary>
    /// 调试多语言系统状态
    /// </summary>
    private void DebugLocalizationStatus()
    {
        // Logs how four calibration and OpenTrack keys resolve, as a check that the localization
        // tables loaded.
        if (_isQuitting) return;

        Log("=== 多语言系统调试 ===");
        Log($"多语言系统可用: {isLocalizationAvailable}");

        if (isLocalizationAvailable && LocalizationSystem.Instance != null)
        {
            Log($"当前语言: {LocalizationSystem.Instance.CurrentLanguage}");
            Log($"本地化系统实例: {LocalizationSystem.Instance}");

            // 直接测试一些关键键值
            string[] testKeys = {
                "ui.buttons.recalibration",
                "ui.buttons.calibration",
                "ui.buttons.start_opentrack",
                "ui.buttons.stop_opentrack"
            };

            foreach (string key in testKeys)
            {
                string value = LocalizationSystem.Instance.GetLocalizedValue(key);
                // Any value containing "ui." is reported as missing, even if it is a real
                // translation that happens to contain that text.
                if (value.Contains("ui.") || value == key)
                {
                    LogWarning($"多语言键未找到: {key}");
                }
                else
                {
                    Log($"多语言键正常: {key} = {value}");
                }
            }
        }
        else
        {
            LogError("多语言系统不可用或实例为空");
        }

        Log("=== 多语言调试结束 ===");
    }
    #endregion
    #region 显示组件状态调试
    /// <summary>
    /// 调试UI组件状态
    /// </summary>
    private void DebugUIComponentsState()
    {
        // Runs 0.2 s after Start and only logs; it changes nothing.
        if (_isQuitting) return;

        Log("=== UI组件状态调试 ===");

        // 检查校准按钮状态
        if (StartCalibrationBtn != null)
        {
            var tmpText = StartCalibrationBtn.GetComponentInChildren<TextMeshProUGUI>();
            var uiText = StartCalibrationBtn.GetComponentInChildren<Text>();

            Log($"校准按钮状态: active={StartCalibrationBtn.gameObject.activeSelf}, interactable={StartCalibrationBtn.interactable}");
            Log($"校准按钮TMP组件: {tmpText != null}");
            Log($"校准按钮Text组件: {uiText != null}");

            if (tmpText != null)
            {
                Log($"当前TMP文本: {tmpText.text}");
            }
            if (uiText != null)
            {
                Log($"当前Text文本: {uiText.text}");
            }
        }

        // 检查基础设置按钮
        if (BasicSettingsBtn != null)
        {
            Log($"基础设置按钮状态: interactable={BasicSettingsBtn.interactable}");
            if (BasicSettingsBtnImage != null)
            {
                Log($"基础设置按钮颜色: {BasicSettingsBtnImage.color}");
            }
        }

        Log("=== UI组件状态调试结束 ===");
    }
    #endregion
    #region 手动刷新方法
    /// <summary>
    /// 手动强制刷新多语言
    /// </summary>
    [ContextMenu("手动刷新多语言")]
    public void ManualRefreshLocalization()
    {
        // ContextMenu makes this runnable from the component's menu in the Inspector while the
        // game runs.
        if (_isQuitting) return;

        Log("手动触发多语言刷新");
        DebugLocalizationStatus();
        RefreshAllDynamicTexts();
        ForceRefreshAllTexts();
    }
    #endregion
    #region 输入框校验相关方法

    // 校验IP地址格式
    private void ValidateIPInput(string input)
    {
        // Runs when editing ends. Empty input only re-runs the empty-state check, and a regex
        // failure turns the text red without stopping UDP.
        if (_isQuitting) return;

        // 如果输入为空，设置空值状态
        if (string.IsNullOrEmpty(input))
        {
            CheckIPPortEmptyState();
            return;
        }

        string cleanedInput = RemoveSpaces(input);
        if (cleanedInput != input)
        {
            ipInput.text = cleanedInput;
            input = cleanedInput;
        }
        if (!ipRegex.IsMatch(input))
        {
            LogWarning($"IP地址格式不正确: {input}");
            SetInputFieldErrorState(ipInput, true);
        }
        else
        {
            SetInputFieldErrorState(ipInput, false);
        }

        // 检查空值状态
        CheckIPPortEmptyState();
    }

    private void ValidatePortInput(string input)
    {
        // Mirrors ValidateIPInput with the port regex, so "0" and "65536" turn red.
        if (_isQuitting) return;

        // 如果输入为空，设置空值状态
        if (string.IsNullOrEmpty(input))
        {
            CheckIPPortEmptyState();
            return;
        }

        string cleanedInput = RemoveSpaces(input);
        if (cleanedInput != input)
        {
            // Writing the cleaned text back also runs OnPortValueChanged.
            portInput.text = cleanedInput;
            input = cleanedInput;
        }
        if (!portRegex.IsMatch(input))
        {
            LogWarning($"端口格式不正确: {input}");
            SetInputFieldErrorState(portInput, true);
        }
        else
        {
            SetInputFieldErrorState(portInput, false);
        }

        // 检查空值状态
        CheckIPPortEmptyState();
    }

    // 更新按钮禁用状态
    private void UpdatePauseButtonDisabledState(bool isDisabled)
    {
        // Sets the same interactable flag that CheckIPPortEmptyState writes, then redraws the
        // button.
        if (_isQuitting || toggleOpenTrackUDP == null) return;

        // 设置按钮交互状态
        toggleOpenTrackUDP.interactable = !isDisabled;

        // 更新UI外观
        UpdateToggleOpenTrackButtonUI();

        Log($"暂停按钮禁用状态更新: {isDisabled}");
    }

    // 校验镜头曲率输入（0-1之间，最多两位小数）
    private void ValidateCurvatureInput(string input)
    {
        // Empty input is left alone, with no marking change. A clean input passes the format check
        // and then the range check, as traced below.
        if (_isQuitting) return;

        if (string.IsNullOrEmpty(input))
        {
            return; 
        }
        // Example: "0. 5" becomes "0.5", matches floatRegex, parses to 0.5 and clears the error;
        // "0.555" fails the format check, and "2" passes the format check but fails the range
        // check.
        string cleanedInput = RemoveSpaces(input);
        if (cleanedInput != input)
        {
            // 更新对应的输入框
            if (LeftLensCurvatureText != null && input == LeftLensCurvatureText.text)
            {
                // The field is identified by comparing texts, so the cleaned text goes to
                // whichever field currently holds the edited string.
                LeftLensCurvatureText.text = cleanedInput;
            }
            else if (RightLensCurvatureText != null && input == RightLensCurvatureText.text)
            {
                RightLensCurvatureText.text = cleanedInput;
            }
            input = cleanedInput;
        }
        // Only the field that holds this text is marked; both when they hold the same text.
        bool isLeft = LeftLensCurvatureText != null && input == LeftLensCurvatureText.text;
        bool isRight = RightLensCurvatureText != null && input == RightLensCurvatureText.text;
        // 使用浮点数正则表达式校验
        if (!floatRegex.IsMatch(input))
        {
            LogWarning($"曲率必须是0-1之间的数字，最多两位小数: {input}");
            if (isLeft) SetInputFieldErrorState(LeftLensCurvatureText, true);
            if (isRight) SetInputFieldErrorState(RightLensCurvatureText, true);
            return;
        }

        // 检查范围
        if (float.TryParse(input, out float curvature))
        {
            // This range test runs only when the text parses; "." matches the regex but fails
            // parsing and leaves the marking as it was.
            if (curvature < 0f || curvature > 1f)
            {
                LogWarning($"曲率超出范围 (0-1): {curvature}");
                if (isLeft) SetInputFieldErrorState(LeftLensCurvatureText, true);
                if (isRight) SetInputFieldErrorState(RightLensCurvatureText, true);
                return;
            }

            if (isLeft) SetInputFieldErrorState(LeftLensCurvatureText, false);
            if (isRight) SetInputFieldErrorState(RightLensCurvatureText, false);
        }
    }

    // 校验FOV输入（0-43之间，最多两位小数）
    private void ValidateFOVInput(string input)
    {
        // Only added as a listener when GlassesTextFOV exists, so the direct writes below are
        // reached with a field present.
        if (_isQuitting) return;

        if (string.IsNullOrEmpty(input))
        {
            return;
        }
        string cleanedInput = RemoveSpaces(input);
        if (cleanedInput != input)
        {
            // Writing back raises onValueChanged on the FOV field, which has no value-changed
            // handler bound here.
            GlassesTextFOV.text = cleanedInput;
            input = cleanedInput;
        }
        // 使用浮点数正则表达式校验
        if (!floatRegex.IsMatch(input))
        {
            LogWarning($"FOV必须是0-43之间的数字，最多两位小数: {input}");
            SetInputFieldErrorState(GlassesTextFOV, true);
            return;
        }

        // 检查范围
        if (float.TryParse(input, out float fov))
        {
            // "43.5" passes the two-decimal format but fails this range check, while "43" and
            // "0.25" pass.
            if (fov < 0f || fov > 43f)
            {
                LogWarning($"FOV超出范围 (0-43): {fov}");
                SetInputFieldErrorState(GlassesTextFOV, true);
                return;
            }

            SetInputFieldErrorState(GlassesTextFOV, false);
        }
    }

    // 移除字符串中的所有空格
    private string RemoveSpaces(string input)
    {
        // Replaces only U+0020; tabs and full-width spaces stay in the text.
        if (string.IsNullOrEmpty(input))
            return input;

        // 移除所有半角空格
        return input.Replace(" ", "");
    }

    // 设置输入框错误状态
    private void SetInputFieldErrorState(TMP_InputField inputField, bool isError)
    {
        // Clearing sets black rather than the field's original colour, and ResetInputFieldColor
        // also sets black.
        if (_isQuitting || inputField == null) return;

        // 设置文字颜色为红色表示错误
        inputField.textComponent.color = isError ? Color.red : Color.black;

        if (isError)
        {
            Log($"输入框 '{inputField.name}' 值校验失败: {inputField.text}");
        }
    }
    #region 轴状态设置
    /// <summary>
    /// 触发设备运动检测 - 当检测到设备明显运动时调用
    /// </summary>
    public void TriggerDeviceMovement()
    {
        // Acts only while an auto run is still collecting. It empties the buffer and halves the
        // requirement with a floor of 3: 8 becomes 4, 5 becomes 3, and 3 stays 3.
        if (_isQuitting) return;

        // Outside an active run, or once the target count is reached, a movement report is
        // ignored.
        if (!isAutoCalibrationTriggered || stableFrameCount >= minStableFrames)
        {
            Log("触发设备运动检测，但自动校准未运行或已稳定");
            return;
        }

        // 设备运动时重置稳定性计数器
        Log("检测到设备运动，加速稳定性检测");

        // 清空数据缓冲区
        for (int i = 0; i < minStableFrames; i++)
        {
            // Emptied slots read as no data, so the variance rebuilds from new samples only.
            recentDataBuffer[i] = Vector3.zero;
        }
        bufferIndex = 0;
        stableFrameCount = 0;
        stabilityResetCount = 0;

        // 延迟恢复正常稳定性要求
        int originalMinStableFrames = minStableFrames;
        // The buffer keeps its full length; only the first minStableFrames slots are used until
        // the value is restored.
        minStableFrames = Mathf.Max(3, minStableFrames / 2); // 运动后减少稳定性要求

        Log($"设备运动后调整稳定性要求: {originalMinStableFrames} -> {minStableFrames}帧");

        // 10秒后恢复原始设置
        StartCoroutine(RestoreStabilitySettings(originalMinStableFrames, 10f));
    }

    private IEnumerator RestoreStabilitySettings(int originalFrames, float delay)
    {
        yield return new WaitForSeconds(delay);

        // Example: 8 is reduced to 4, and a second movement 2 s later saves 4 and sets 3. The
        // first restore sets max(3, 8) = 8 and the second max(8, 4) = 8. If StopAllCoroutines runs
        // first, the reduced count stays.
        if (_isQuitting) yield break;

        // A second movement within the delay saved the already reduced count as its original, so
        // the larger of the two is kept.
        minStableFrames = Mathf.Max(minStableFrames, originalFrames);
        Log($"恢复稳定性要求: {minStableFrames}帧");
    }

    /// <summary>
    /// 检查设备是否静止（适用于放在桌子上的情况）
    /// </summary>
    public bool IsDeviceStationary()
    {
        // Reads the buffer without writing to it, so it does not disturb the stability wait.
        if (_isQuitting) return false;

        // Before Start allocates the buffer, or with fewer than 2 frames, the device is reported
        // as not stationary.
        if (recentDataBuffer == null || minStableFrames < 2)
            return false;

        Vector3 mean = Vector3.zero;
        int validFrames = 0;

        // 计算平均值
        for (int i = 0; i < minStableFrames; i++)
        {
            if (recentDataBuffer[i] != Vector3.zero)
            {
                mean += recentDataBuffer[i];
                validFrames++;
            }
        }

        if (validFrames < 2)
            return false;

        mean /= validFrames;

        // 计算最大偏差
        float maxDeviation = 0f;
        // Uses the largest Euclidean distance from the mean, not the variance. For example,
        // (0,0,1) and (0,0,1.2) have mean (0,0,1.1) and maximum deviation 0.1, below the default
        // limit of 0.25, so the device counts as stationary.
        for (int i = 0; i < minStableFrames; i++)
        {
            if (recentDataBuffer[i] != Vector3.zero)
            {
                Vector3 diff = recentDataBuffer[i] - mean;
                float deviation = diff.magnitude;
                if (deviation > maxDeviation)
                    maxDeviation = deviation;
            }
        }

        // 如果最大偏差小于稳定性阈值的5倍，认为设备静止
        bool isStationary = maxDeviation < stabilityThreshold * 5f;

        // The limit is five times stabilityThreshold, 0.25 at the default 0.05.
        Log($"设备静止状态检查: 最大偏差={maxDeviation:F6}, 阈值={(stabilityThreshold * 5f):F6}, 结果={isStationary}");

        return isStationary;
    }

    /// <summary>
    /// 强制跳过自动校准（当设备确实无法稳定时）
    /// </summary>
    public void ForceSkipAutoCalibration()
    {
        // Works by clearing the flag. The stability wait keeps sampling until it ends on its own,
        // and TriggerAutoCalibration then sees the cleared flag and returns without calibrating.
        if (_isQuitting) return;

        if (!isAutoCalibrationTriggered)
        {
            Log("自动校准未运行，无需跳过");
            return;
        }

        Log("强制跳过自动校准");

        // 停止自动校准协程
        isAutoCalibrationTriggered = false;
        // isDataLoaded stays true, so SetDataLoaded(true) does not start another run until a
        // disconnection or a reset.
        stableFrameCount = 0;
        bufferIndex = 0;
        stabilityResetCount = 0;

        // 显示校准按钮
        if (StartCalibrationBtn != null)
        {
            // The button returns with the recalibration label because it is visible when
            // UpdateCalibrationButtonText runs.
            StartCalibrationBtn.gameObject.SetActive(true);
            UpdateCalibrationButtonText();
        }

        // 隐藏校准中文本
        HideCalibratedText();
    }




    /// <summary>
    /// 调试方法：强制刷新设备状态显示
    /// </summary>
    public void ForceRefreshDeviceStatus(bool isConnected, string deviceName = "")
    {
        // The connected path does not clear the disconnect lock. Coming from the disconnected
        // state, UpdateUIOnDeviceConnected gives up at its first check unless the manager reports
        // an active device, and the name given here is then shown as the device name.
        if (_isQuitting) return;

        Log($"强制刷新设备状态: 连接={isConnected}, 设备名={deviceName}");

        // Both paths yield one frame before changing the UI.
        if (isConnected)
        {
            StartCoroutine(UpdateUIOnDeviceConnected(deviceName));
        }
        else
        {
            StartCoroutine(UpdateUIOnDeviceDisconnected());
        }
    }
    #endregion

    #region 异常处理
    /// <summary>
    /// 显示IP/端口错误信息
    /// </summary>
    private void ShowIPPortError(string errorMessage)
    {
        // The message is only logged; the user sees just the red fields.
        if (_isQuitting) return;

        // 记录错误日志
        LogError($"IP/端口配置错误: {errorMessage}");

        // 将输入框文字标红提示错误
        if (ipInput != null)
        {
            // Both fields are marked together, since the same error covers an invalid IP, an
            // invalid port or an unreachable target.
            ipInput.textComponent.color = Color.red;
        }
        if (portInput != null)
        {
            portInput.textComponent.color = Color.red;
        }

        // 3秒后恢复输入框颜色
        StartCoroutine(ResetInputFieldColor());
    }

    private IEnumerator ResetInputFieldColor()
    {
        // Each error starts its own 3 s timer, so a timer from an earlier error can restore black
        // while a newer error is still recent.
        yield return new WaitForSeconds(3f);

        if (_isQuitting) yield break;

        // Resets to black unconditionally, which also clears a red marking that ValidateIPInput or
        // ValidatePortInput had set.
        if (ipInput != null)
        {
            ipInput.textComponent.color = Color.black;
        }
        if (portInput != null)
        {
            portInput.textComponent.color = Color.black;
        }
    }
    #endregion
    #endregion
}
