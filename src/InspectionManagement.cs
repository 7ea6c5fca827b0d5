/*
 * Checks the PC against minimum GPU, CPU, memory and Windows build requirements, detects Steam and
 * SteamVR, and shows each result with an icon and localized text in a panel. Every time the
 * component is enabled it restyles the labels, binds the language and button events, fills the
 * static texts, and starts FullEnvironmentCheckCoroutine. That coroutine fills in the hardware
 * details and runs the four hardware checks. It then detects Steam and SteamVR in turn, each while
 * its detect button shows a checking label for about a second, and writes one combined warning or
 * success message. A language change reruns the same refresh synchronously through
 * OnLanguageChanged, and each detect button restarts one tracked recheck coroutine. The
 * _isApplicationQuitting flag makes most entry points return early, and _resourcesCleaned keeps
 * CleanupResources to a single run whether it comes from the quit event, the quit manager or
 * OnDestroy.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// 运行环境检测管理脚本
/// </summary>
public class InspectionManagement : MonoBehaviour
{
    /// <summary>
    /// MinGpuModel and MinCpuModel are passed unchanged to HardwareComparer; an empty value makes
    /// CheckGpu or CheckCpu pass without any comparison.
    /// </summary>
    [Header("最低配置要求")]
    public string MinGpuModel = "GTX 970";
    public string MinCpuModel = "i5-4590";
    /// <summary>
    /// Compared with installed memory after it is converted to GB and rounded to one decimal, the
    /// same value UpdateHardwareInfo displays.
    /// </summary>
    public int MinMemoryGB = 8;
    /// <summary>
    /// Parsed with System.Version and compared with the three-part version found in parentheses in
    /// SystemInfo.operatingSystem; a string Version cannot parse throws inside CheckSystem, whose
    /// catch then counts the check as passed.
    /// </summary>
    public string MinSystemVersion = "10.0.17763";

    /// <summary>
    /// Summary line: hidden in OnEnable, then shown in green for a full pass or in orange with one
    /// line per failed check.
    /// </summary>
    public Text Error_Message;
    public Text Inspection_Title;

    [Header("功能按钮")]
    public Button configurationRequirementsBtn;
    public Button recheckSteam;
    public Button recheckSteamVR;
    public Button continueUsingBtn;

    [Header("GPU检测")]
    public Image Image_Gpu;
    public Text title_Gpu;
    public Text Con_Gpu;

    [Header("CPU检测")]
    public Image Image_Cpu;
    public Text title_Cpu;
    public Text Con_Cpu;

    [Header("内存检测")]
    public Image Image_Memory;
    public Text title_Memory;
    public Text Con_Memory;

    [Header("系统检测")]
    public Image Image_System;
    public Text title_System;
    public Text Con_System;

    [Header("Steam检测")]
    public Image Image_Steam;
    public Text title_Steam;
    /// <summary>
    /// Clicking starts RecheckSteamCoroutine; while a check runs the button is non-interactable and
    /// Btn_Steam_Text shows the checking label instead of the recheck label.
    /// </summary>
    public Button Bn_Steam_Detection;
    public Text Btn_Steam_Text;
    public Text Con_Steam;
    /// <summary>
    /// Shown only when Steam is not found: this pair holds the "if not installed" title and the
    /// install instruction, with a clickable link overlay placed over Con_Steam_Installed, while
    /// the *_Not_Installed pair holds the "if installed, scan again" hint.
    /// </summary>
    public Text title_Steam_Installed;
    public Text Con_Steam_Installed;
    public Text title_Steam_Not_Installed;
    public Text Con_Steam_Not_Installed;

    [Header("SteamVR检测")]
    public Image Image_SteamVR;
    public Text title_SteamVR;
    public Button Bn_SteamVR_Detection;
    public Text Btn_SteamVR_Text;
    public Text Con_SteamVR;
    /// <summary>
    /// Same layout as the Steam rows: the *_Installed pair shows the install instruction and the
    /// *_Not_Installed pair shows the rescan hint, both only when SteamVR is not found.
    /// </summary>
    public Text title_SteamVR_Installed;
    public Text Con_SteamVR_Installed;
    public Text title_SteamVR_Not_Installed;
    public Text Con_SteamVR_Not_Installed;

    [Header("状态图标")]
    public Sprite Icon_Success;
    public Sprite Icon_Fail;
    public Sprite Icon_Info;

    // 颜色配置
    private Color WarnColor = new Color32(255, 159, 10, 255);
    private Color SuccessColor = new Color32(50, 215, 75, 255);
    private Color LinkBlueColor = new Color32(24, 144, 255, 255);
    private Color GrayTextColor = new Color32(171, 170, 170, 255);
    private Color BlueTextColor = new Color32(24, 144, 255, 255);
    private Color LinkHoverColor = new Color32(0, 120, 212, 255);

    // 多语言键值
    private readonly string KEY_OPERATING_ENVIRONMENT = "ui.Configuration.operating_environment";
    private readonly string KEY_CONFIG_REQUIREMENTS = "ui.Configuration.configuration_requirements";
    private readonly string KEY_CONTINUE_USING = "ui.buttons.continue_using";
    private readonly string KEY_GPU = "ui.Configuration.GPU";
    private readonly string KEY_CPU = "ui.Configuration.CPU";
    private readonly string KEY_MEMORY = "ui.Configuration.Memory";
    private readonly string KEY_OS = "ui.Configuration.operating_system";
    private readonly string KEY_ENV_SUCCESS = "ui.Configuration.environment_success";
    private readonly string KEY_CHECK_GPU = "ui.Configuration.CheckGpu";
    private readonly string KEY_CHECK_CPU = "ui.Configuration.CheckCpu";
    private readonly string KEY_CHECK_MEMORY = "ui.Configuration.CheckMemory";
    private readonly string KEY_CHECK_SYSTEM = "ui.Configuration.CheckSystem";
    private readonly string KEY_CHECK_TIPS = "ui.Configuration.CheckTips";
    private readonly string KEY_CHECK_STEAM = "ui.Configuration.CheckSteam";
    private readonly string KEY_CHECK_STEAMVR = "ui.Configuration.CheckSteamVR";
    private readonly string KEY_INFO_NOT_FOUND = "ui.Configuration.information_not_found";
    private readonly string KEY_INSTALLED = "ui.Configuration.installed";
    private readonly string KEY_IF_NOT_INSTALLED = "ui.Configuration.if_not_installed";
    private readonly string KEY_NOT_INSTALLED_STEAM = "ui.Configuration.not_installed_steam";
    private readonly string KEY_NOT_INSTALLED_STEAMVR = "ui.Configuration.not_installed_steamVR";
    private readonly string KEY_IF_INSTALLED = "ui.Configuration.if_installed";
    private readonly string KEY_SCAN_AGAIN = "ui.Configuration.scan_again";
    private readonly string KEY_RECHECK = "ui.Configuration.recheck";

    // 兜底文本
    private readonly string FALLBACK_INFO_NOT_FOUND = "ui.Configuration.information_not_found";
    private readonly string FALLBACK_INSTALLED = "ui.Configuration.installed";
    /// <summary>
    /// Unlike its neighbours this is a localization key; SetButtonState shows its text on a detect
    /// button while a check is running.
    /// </summary>
    private readonly string KEY_CHECKING = "ui.Configuration.checking";
    /// <summary>
    /// Used only when SystemInfo.graphicsDeviceName is null; an empty name becomes the "[空值]"
    /// placeholder in SetTextIfNotNull instead.
    /// </summary>
    private readonly string FALLBACK_UNKNOWN_GPU = "未知GPU";
    /// <summary>
    /// Appended as a fixed second line under the operating system text; it is not derived from the
    /// system.
    /// </summary>
    private readonly string FALLBACK_64BIT = "64bit";
    /// <summary>
    /// Substituted whenever detection reports an empty version, so installed rows read like
    /// "已安装：V未知版本".
    /// </summary>
    private readonly string FALLBACK_VERSION = "未知版本";

    private const string STEAM_OFFICIAL_URL = "https://store.steampowered.com/about/";
    /// <summary>
    /// Seconds a detect button keeps its checking label, so the state stays visible even when
    /// detection returns within one frame.
    /// </summary>
    private const float MIN_CHECKING_DISPLAY_TIME = 1.0f;

    /// <summary>
    /// Tracks whether OnLanguageChanged is subscribed, so that the Awake coroutine, OnEnable and
    /// OnDisable can all call Bind and Unbind without stacking duplicate handlers.
    /// </summary>
    private bool _isEventBound = false;
    /// <summary>
    /// Handles to the running recheck coroutines, so a second click stops the previous run first;
    /// each recheck coroutine sets its handle back to null when it finishes.
    /// </summary>
    private Coroutine _currentSteamCheckCoroutine;
    private Coroutine _currentSteamVRCheckCoroutine;
    /// <summary>
    /// Set only from Application.quitting and never reset; once true, enabling, binding and all UI
    /// updates stop doing work.
    /// </summary>
    private bool _isApplicationQuitting = false; // 应用退出标记
    /// <summary>
    /// Guards CleanupResources so its body runs once, whichever of the quit event, the quit manager
    /// or OnDestroy calls it first.
    /// </summary>
    private bool _resourcesCleaned = false;
    /// <summary>
    /// Always true as written; it gates most Debug.Log diagnostics, while the error logs in the
    /// catch blocks are written unconditionally.
    /// </summary>
    private bool _diagnosticsEnabled = true;

    /// <summary>
    /// Awake runs before OnEnable, so OnEnable may fill texts while LocalizationSystem is still
    /// missing; the coroutine started here reapplies the localized labels once the system exists,
    /// or does so immediately if it already exists.
    /// </summary>
    void Awake()
    {
        if (_diagnosticsEnabled)
        {
            Debug.Log("[InspectionManagement] Awake() 开始，对象: " + gameObject.name);
        }

        // When the quit manager does not exist yet at Awake, no registration happens, and cleanup
        // then relies on the quitting event and on OnDestroy.
        if (ApplicationQuitManager.Instance != null)
        {
            ApplicationQuitManager.Instance.RegisterCleanupAction(CleanupResources, 40, "环境检测管理器清理");
        }

        Application.quitting += OnApplicationQuitting;
        StartCoroutine(WaitForLocalizationSystemThenBind());
    }
/// <summary>
/// Sets the flag before cleaning up, so any callback or coroutine that runs during teardown already
/// sees the quitting state.
/// </summary>
private void OnApplicationQuitting()
{
    _isApplicationQuitting = true;
    CleanupResources();
    if (_diagnosticsEnabled)
    {
        Debug.Log("[InspectionManagement] 应用退出标记设置");
    }
}

/// <summary>
/// The flag is checked both before and inside lock(this), so a repeated call returns at once.
/// Exceptions are logged rather than rethrown so that shutdown continues.
/// </summary>
private void CleanupResources()
{
    if (_resourcesCleaned)
    {
        return;
    }

    lock (this)
    {
        if (_resourcesCleaned) return;

        _resourcesCleaned = true;

        if (_diagnosticsEnabled)
        {
            Debug.Log("[InspectionManagement] 开始清理资源");
        }

        try
        {
            // After StopAllCoroutines the tracked recheck coroutines have already stopped, so the
            // blocks below mainly reset their handles to null.
            StopAllCoroutines();

            // 解绑退出回调
            try
            {
                // Removing the handler here means that after a cleanup triggered by OnDestroy, a
                // later application quit does not call into this destroyed component.
                Application.quitting -= OnApplicationQuitting;
            }
            catch { }

            UnbindLanguageEvent();
            UnbindButtonEvents();

            if (_currentSteamCheckCoroutine != null)
            {
                StopCoroutine(_currentSteamCheckCoroutine);
                _currentSteamCheckCoroutine = null;
            }
            if (_currentSteamVRCheckCoroutine != null)
            {
                StopCoroutine(_currentSteamVRCheckCoroutine);
                _currentSteamVRCheckCoroutine = null;
            }

            if (_diagnosticsEnabled)
            {
                Debug.Log("[InspectionManagement] 资源清理完成");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[InspectionManagement] 清理资源时发生异常: {e.Message}");
        }
    }
}

    /// <summary>
    /// Each enable hides the old summary, restyles and relabels the panel, and starts a fresh full
    /// check, so reopening the panel always rescans the machine.
    /// </summary>
    void OnEnable()
    {
        if (_diagnosticsEnabled)
        {
            Debug.Log($"[InspectionManagement] OnEnable() 开始，退出标记: {_isApplicationQuitting}");
        }

        // During shutdown nothing is bound or started, because CleanupResources would not run
        // again to release it.
        if (_isApplicationQuitting)
        {
            if (_diagnosticsEnabled)
            {
                Debug.LogWarning("[InspectionManagement] 应用退出中，跳过OnEnable");
            }
            return;
        }

        if (Error_Message != null)
        {
            Error_Message.gameObject.SetActive(false);
        }

        FixUIRendering();
        BindLanguageEvent();
        InitAllLocalizedTexts();
        BindButtonEvents();
        StartCoroutine(FullEnvironmentCheckCoroutine());

        if (_diagnosticsEnabled)
        {
            Debug.Log("[InspectionManagement] OnEnable() 完成");
        }
    }

    /// <summary>
    /// Reverses OnEnable's bindings and stops any running recheck; during quitting it does nothing,
    /// since CleanupResources has already handled this.
    /// </summary>
    void OnDisable()
    {
        if (_isApplicationQuitting) return;

        UnbindLanguageEvent();
        UnbindButtonEvents();

        if (_currentSteamCheckCoroutine != null)
        {
            StopCoroutine(_currentSteamCheckCoroutine);
            _currentSteamCheckCoroutine = null;
        }
        if (_currentSteamVRCheckCoroutine != null)
        {
            StopCoroutine(_currentSteamVRCheckCoroutine);
            _currentSteamVRCheckCoroutine = null;
        }
    }

    /// <summary>
    /// Covers a destruction that happens without an application quit, for example when the object
    /// is removed from a scene.
    /// </summary>
    void OnDestroy()
    {
        if (!_resourcesCleaned)
        {
            CleanupResources();
        }

        if (_diagnosticsEnabled)
        {
            Debug.Log("[InspectionManagement] OnDestroy完成");
        }
    }

    #region UI渲染修复
    /// <summary>
    /// Enables rich text on every label, paints detail text gray, the Steam link text blue and
    /// button labels white (the configuration button blue), then forces a layout rebuild and canvas
    /// update so the changes appear in the same frame. It runs on every enable and on every
    /// language change.
    /// </summary>
    private void FixUIRendering()
    {
        FixTextComponent(Inspection_Title);
        FixTextComponent(Error_Message);
        FixTextComponent(title_Gpu);
        FixTextComponent(title_Cpu);
        FixTextComponent(title_Memory);
        FixTextComponent(title_System);
        FixTextComponent(title_Steam);
        FixTextComponent(title_SteamVR);

        SetTextColor(Con_Gpu, GrayTextColor);
        SetTextColor(Con_Cpu, GrayTextColor);
        SetTextColor(Con_Memory, GrayTextColor);
        SetTextColor(Con_System, GrayTextColor);
        SetTextColor(Con_Steam, GrayTextColor);
        SetTextColor(Con_SteamVR, GrayTextColor);

        SetTextColor(Con_Steam_Installed, BlueTextColor);
        SetTextColor(title_Steam_Installed, GrayTextColor);
        SetTextColor(title_Steam_Not_Installed, GrayTextColor);
        SetTextColor(Con_Steam_Not_Installed, GrayTextColor);

        SetTextColor(title_SteamVR_Installed, GrayTextColor);
        SetTextColor(Con_SteamVR_Installed, GrayTextColor);
        SetTextColor(title_SteamVR_Not_Installed, GrayTextColor);
        SetTextColor(Con_SteamVR_Not_Installed, GrayTextColor);

        FixButtonTextWithColor(configurationRequirementsBtn, BlueTextColor);
        FixButtonText(continueUsingBtn);
        FixButtonText(recheckSteam);
        FixButtonText(recheckSteamVR);
        FixButtonText(Bn_Steam_Detection);
        FixButtonText(Bn_SteamVR_Detection);

        // Rebuilds the layout from this object's RectTransform down, so size changes caused by new
        // text are applied immediately rather than on the next layout pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Takes a Component so a field can hold either a legacy Text or a TextMeshProUGUI; it tries
    /// Text first, and any other component type is ignored without a message.
    /// </summary>
    private void SetTextColor(Component textComponent, Color color)
    {
        if (textComponent == null) return;

        Text uiText = textComponent as Text;
        if (uiText != null)
        {
            uiText.color = color;
            uiText.supportRichText = true;
            uiText.SetAllDirty();
            return;
        }

        TextMeshProUGUI tmpText = textComponent as TextMeshProUGUI;
        if (tmpText != null)
        {
            tmpText.color = color;
            tmpText.richText = true;
            tmpText.ForceMeshUpdate();
        }
    }

    /// <summary>
    /// Same type dispatch as SetTextColor, but it only enables rich text and marks the label for
    /// redraw, leaving its colour unchanged.
    /// </summary>
    private void FixTextComponent(Component textComponent)
    {
        if (textComponent == null) return;

        Text uiText = textComponent as Text;
        if (uiText != null)
        {
            uiText.supportRichText = true;
            uiText.SetAllDirty();
            return;
        }

        TextMeshProUGUI tmpText = textComponent as TextMeshProUGUI;
        if (tmpText != null)
        {
            tmpText.richText = true;
            tmpText.ForceMeshUpdate();
        }
    }

    /// <summary>
    /// Prefers the first TextMeshProUGUI found among the button's children and falls back to the
    /// first legacy Text only when there is none; only that single label is recoloured white.
    /// </summary>
    private void FixButtonText(Button button)
    {
        if (button == null) return;

        TextMeshProUGUI tmpText = button.GetComponentInChildren<TextMeshProUGUI>();
        if (tmpText != null)
        {
            tmpText.color = Color.white;
            tmpText.richText = true;
            tmpText.ForceMeshUpdate();
            return;
        }

        Text uiText = button.GetComponentInChildren<Text>();
        if (uiText != null)
        {
            uiText.color = Color.white;
            uiText.supportRichText = true;
            uiText.SetAllDirty();
        }
    }

    /// <summary>
    /// Same lookup order as FixButtonText, with a caller-chosen colour; it is used for the blue
    /// configuration requirements button.
    /// </summary>
    private void FixButtonTextWithColor(Button button, Color color)
    {
        if (button == null) return;

        TextMeshProUGUI tmpText = button.GetComponentInChildren<TextMeshProUGUI>();
        if (tmpText != null)
        {
            tmpText.color = color;
            tmpText.richText = true;
            tmpText.ForceMeshUpdate();
            return;
        }

        Text uiText = button.GetComponentInChildren<Text>();
        if (uiText != null)
        {
            uiText.color = color;
            uiText.supportRichText = true;
            uiText.SetAllDirty();
        }
    }
    #endregion

    #region 事件绑定/解绑
    /// <summary>
    /// Polls once per frame until LocalizationSystem.Instance exists or quitting begins, then binds
    /// the language event and rewrites the static labels, replacing any fallback texts written
    /// before the system existed.
    /// </summary>
    private IEnumerator WaitForLocalizationSystemThenBind()
    {
        if (_isApplicationQuitting) yield break;

        if (_diagnosticsEnabled)
        {
            Debug.Log("[InspectionManagement] 开始等待LocalizationSystem");
        }

        while (LocalizationSystem.Instance == null && !_isApplicationQuitting)
        {
            yield return null;
        }

        if (_isApplicationQuitting) yield break;

        BindLanguageEvent();
        InitAllLocalizedTexts();

        if (_diagnosticsEnabled)
        {
            Debug.Log("[InspectionManagement] LocalizationSystem初始化完成");
        }
    }

    /// <summary>
    /// Subscribes only while _isEventBound is false; removing the handler before adding it keeps it
    /// from being attached twice even if the flag and the event ever disagree.
    /// </summary>
    private void BindLanguageEvent()
    {
        if (_isApplicationQuitting) return;

        if (LocalizationSystem.Instance != null && !_isEventBound)
        {
            LocalizationSystem.Instance.OnLanguageChanged -= OnLanguageChanged;
            LocalizationSystem.Instance.OnLanguageChanged += OnLanguageChanged;
            _isEventBound = true;
            if (_diagnosticsEnabled)
            {
                Debug.Log("[InspectionManagement] 已绑定语言切换事件");
            }
        }
        else if (LocalizationSystem.Instance == null && _diagnosticsEnabled)
        {
            Debug.LogWarning("[InspectionManagement] LocalizationSystem未初始化");
        }
    }

    /// <summary>
    /// Unsubscribes only when this component bound the handler, keeping _isEventBound in step with
    /// the event.
    /// </summary>
    private void UnbindLanguageEvent()
    {
        if (_isApplicationQuitting) return;

        if (LocalizationSystem.Instance != null && _isEventBound)
        {
            LocalizationSystem.Instance.OnLanguageChanged -= OnLanguageChanged;
            _isEventBound = false;
            if (_diagnosticsEnabled)
            {
                Debug.Log("[InspectionManagement] 已解绑语言切换事件");
            }
        }
    }

    /// <summary>
    /// RemoveAllListeners before each AddListener replaces every listener on these buttons,
    /// including any set in the Inspector, so repeated enables leave one handler per button.
    /// </summary>
    private void BindButtonEvents()
    {
        if (_isApplicationQuitting) return;

        if (configurationRequirementsBtn != null)
        {
            configurationRequirementsBtn.onClick.RemoveAllListeners();
            configurationRequirementsBtn.onClick.AddListener(() =>
            {
                if (_isApplicationQuitting) return;
            Debug.Log("配置要求按钮被点击");
            });
        }

        if (Bn_Steam_Detection != null)
        {
            Bn_Steam_Detection.onClick.RemoveAllListeners();
            Bn_Steam_Detection.onClick.AddListener(() =>
            {
                if (_isApplicationQuitting) return;

                // A click is ignored while a check is in progress and the button is
                // non-interactable; otherwise the previous run is stopped and the new handle is
                // stored so the next click can stop it.
                if (Bn_Steam_Detection.interactable)
                {
                    if (_currentSteamCheckCoroutine != null)
                    {
                        StopCoroutine(_currentSteamCheckCoroutine);
                    }
                    _currentSteamCheckCoroutine = StartCoroutine(RecheckSteamCoroutine());
                }
            });
        }

        if (Bn_SteamVR_Detection != null)
        {
            Bn_SteamVR_Detection.onClick.RemoveAllListeners();
            Bn_SteamVR_Detection.onClick.AddListener(() =>
            {
                if (_isApplicationQuitting) return;

                if (Bn_SteamVR_Detection.interactable)
                {
                    if (_currentSteamVRCheckCoroutine != null)
                    {
                        StopCoroutine(_currentSteamVRCheckCoroutine);
                    }
                    _currentSteamVRCheckCoroutine = StartCoroutine(RecheckSteamVRCoroutine());
                }
            });
        }
    }

    /// <summary>
    /// Also clears listeners from a Button on Con_Steam_Installed if one is present; the separate
    /// SteamLinkButton overlay is created and destroyed by UpdateSteamUI instead.
    /// </summary>
    private void UnbindButtonEvents()
    {
        configurationRequirementsBtn?.onClick.RemoveAllListeners();
        Bn_Steam_Detection?.onClick.RemoveAllListeners();
        Bn_SteamVR_Detection?.onClick.RemoveAllListeners();

        if (Con_Steam_Installed != null)
        {
            Button textButton = Con_Steam_Installed.GetComponent<Button>();
            if (textButton != null)
            {
                textButton.onClick.RemoveAllListeners();
            }
        }
    }
    #endregion

    #region 多语言核心逻辑
    /// <summary>
    /// The Steam and SteamVR titles are literal rather than localized. InitIcon changes only Images
    /// without a sprite, so icons already showing a check result survive a language change.
    /// </summary>
    private void InitAllLocalizedTexts()
    {
        if (_isApplicationQuitting) return;

        SetTextIfNotNull(Inspection_Title, GetLocalizedString(KEY_OPERATING_ENVIRONMENT));
        SetButtonTextIfNotNull(configurationRequirementsBtn, KEY_CONFIG_REQUIREMENTS);
        SetButtonTextIfNotNull(continueUsingBtn, KEY_CONTINUE_USING);
        SetButtonTextIfNotNull(recheckSteam, KEY_RECHECK);
        SetButtonTextIfNotNull(recheckSteamVR, KEY_RECHECK);

        SetTextIfNotNull(title_Gpu, GetLocalizedString(KEY_GPU));
        SetTextIfNotNull(title_Cpu, GetLocalizedString(KEY_CPU));
        SetTextIfNotNull(title_Memory, GetLocalizedString(KEY_MEMORY));
        SetTextIfNotNull(title_System, GetLocalizedString(KEY_OS));
        SetTextIfNotNull(title_Steam, "Steam");
        SetTextIfNotNull(title_SteamVR, "SteamVR");

        if (Btn_Steam_Text != null)
        {
            SetTextIfNotNull(Btn_Steam_Text, GetLocalizedString(KEY_RECHECK));
        }
        if (Btn_SteamVR_Text != null)
        {
            SetTextIfNotNull(Btn_SteamVR_Text, GetLocalizedString(KEY_RECHECK));
        }

        InitIcon(Image_Gpu, Icon_Success);
        InitIcon(Image_Cpu, Icon_Success);
        InitIcon(Image_Memory, Icon_Success);
        InitIcon(Image_System, Icon_Success);
        InitIcon(Image_Steam, Icon_Info);
        InitIcon(Image_SteamVR, Icon_Info);
    }

    /// <summary>
    /// Rebuilds every localized text by running the hardware checks and both detections again
    /// synchronously, since status lines and the summary are composed from localized parts. The
    /// summary comes from RefreshErrorMsg, which, unlike the enable-time check, also appends the
    /// tips line. Both detect buttons are then set back to interactable with the recheck label, and
    /// any exception is logged so the event invocation is not broken.
    /// </summary>
    private void OnLanguageChanged()
    {
        if (_isApplicationQuitting) return;

        try
        {
            if (_diagnosticsEnabled)
            {
                Debug.Log("[InspectionManagement] 触发语言切换，刷新所有UI文本");
            }

            FixUIRendering();
            InitAllLocalizedTexts();
            UpdateHardwareInfo();
            UpdateSystemInfo();
            var steamCheckResult = SteamDetectionTool.CheckSteamInstalled();
            UpdateSteamUI(steamCheckResult.isInstalled, string.IsNullOrEmpty(steamCheckResult.version) ? FALLBACK_VERSION : steamCheckResult.version);
            var steamVRCheckResult = SteamDetectionTool.CheckSteamVRInstalled(steamCheckResult.steamRootPath);
            UpdateSteamVRUI(steamVRCheckResult.isInstalled, string.IsNullOrEmpty(steamVRCheckResult.version) ? FALLBACK_VERSION : steamVRCheckResult.version);
            RefreshErrorMsg();
            SetButtonState(Bn_Steam_Detection, Btn_Steam_Text, false, GetLocalizedString(KEY_RECHECK));
            SetButtonState(Bn_SteamVR_Detection, Btn_SteamVR_Text, false, GetLocalizedString(KEY_RECHECK));
        }
        catch (Exception e)
        {
            Debug.LogError($"[InspectionManagement] 语言切换刷新失败：{e.Message}");
        }
    }

    /// <summary>
    /// Applies the default sprite only when the Image is assigned and still empty, and then keeps
    /// its aspect ratio.
    /// </summary>
    private void InitIcon(Image image, Sprite defaultSprite)
    {
        if (image != null && image.sprite == null && defaultSprite != null)
        {
            image.sprite = defaultSprite;
            image.preserveAspect = true;
        }
    }

    /// <summary>
    /// Null or empty content is shown as the "[空值]" placeholder so that missing text is visible on
    /// screen. Legacy Text also gets rich text enabled and a redraw, TMP only gets its text set,
    /// and any other component type produces a warning.
    /// </summary>
    private void SetTextIfNotNull(Component textComponent, string content)
    {
        if (textComponent == null)
        {
            if (_diagnosticsEnabled)
            {
                Debug.LogWarning($"[InspectionManagement] 文本组件未赋值，内容：{content}");
            }
            return;
        }

        string finalText = string.IsNullOrEmpty(content) ? "[空值]" : content;

        Text uiText = textComponent as Text;
        if (uiText != null)
        {
            uiText.text = finalText;
            uiText.supportRichText = true;
            uiText.SetAllDirty();
            return;
        }

        TextMeshProUGUI tmpText = textComponent as TextMeshProUGUI;
        if (tmpText != null)
        {
            tmpText.text = finalText;
            return;
        }

        if (_diagnosticsEnabled)
        {
            Debug.LogWarning($"[InspectionManagement] 组件 {textComponent.name} 不是Text/TMP_Text类型！");
        }
    }

    /// <summary>
    /// Takes a key rather than text; an empty lookup result is shown as "[key]". The text goes to
    /// the first TextMeshProUGUI child or, when there is none, to the first legacy Text child.
    /// </summary>
    private void SetButtonTextIfNotNull(Button button, string localizationKey)
    {
        if (button == null)
        {
            if (_diagnosticsEnabled)
            {
                Debug.LogWarning($"[InspectionManagement] Button组件为空，键：{localizationKey}");
            }
            return;
        }

        string localizedText = GetLocalizedString(localizationKey);
        if (string.IsNullOrEmpty(localizedText))
        {
            localizedText = $"[{localizationKey}]";
            if (_diagnosticsEnabled)
            {
                Debug.LogError($"[InspectionManagement] 多语言值为空 - 键：{localizationKey}");
            }
        }

        TextMeshProUGUI tmpText = button.GetComponentInChildren<TextMeshProUGUI>();
        if (tmpText != null)
        {
            tmpText.text = localizedText;
            return;
        }

        Text uiText = button.GetComponentInChildren<Text>();
        if (uiText != null)
        {
            uiText.text = localizedText;
            return;
        }

        if (_diagnosticsEnabled)
        {
            Debug.LogWarning($"[InspectionManagement] 按钮 {button.name} 下未找到 Text/TextMeshProUGUI 组件！");
        }
    }

    private void SetGameObjectActive(Component component, bool active)
    {
        if (component != null)
        {
            component.gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// Returns the LocalizationSystem value, or GetFallbackText when the system is missing or the
    /// value is empty. Before the system exists, for example, KEY_RECHECK yields "重新检测"; an unknown
    /// key yields the key itself, so a non-empty key never produces empty text.
    /// </summary>
    private string GetLocalizedString(string key)
    {
        if (LocalizationSystem.Instance == null)
        {
            if (_diagnosticsEnabled)
            {
                Debug.LogWarning($"[InspectionManagement] LocalizationSystem未初始化，使用兜底文本 | Key: {key}");
            }
            return GetFallbackText(key);
        }

        string result = LocalizationSystem.Instance.GetLocalizedValue(key);
        if (string.IsNullOrEmpty(result))
        {
            if (_diagnosticsEnabled)
            {
                Debug.LogError($"[InspectionManagement] 多语言键值为空 | Key: {key}，使用兜底文本");
            }
            result = GetFallbackText(key);
        }

        return result;
    }

    /// <summary>
    /// The check messages end in "\n" so that concatenated failures fall onto separate lines; the
    /// summary code trims the final newline. The Steam install fallback contains colour and
    /// underline tags, which is why its target label has rich text enabled.
    /// </summary>
    private string GetFallbackText(string key)
    {
        if (key == "ui.Configuration.operating_environment") return "运行环境检测";
        if (key == "ui.Configuration.configuration_requirements") return "配置要求";
        if (key == "ui.Configuration.GPU") return "显卡";
        if (key == "ui.Configuration.CPU") return "CPU";
        if (key == "ui.Configuration.Memory") return "内存";
        if (key == "ui.Configuration.operating_system") return "操作系统";
        if (key == "ui.Configuration.environment_success") return "您的电脑配置能够流畅使用";
        if (key == "ui.Configuration.CheckGpu") return "检测到您的显卡配置太低\n";
        if (key == "ui.Configuration.CheckCpu") return "检测到您的CPU配置太低\n";
        if (key == "ui.Configuration.CheckMemory") return "检测到您的内存配置太低\n";
        if (key == "ui.Configuration.CheckSystem") return "检测到您的系统版本太低\n";
        if (key == "ui.Configuration.CheckTips") return "可能影响体验\n";
        if (key == "ui.Configuration.CheckSteam") return "检测到您未安装Steam,\n";
        if (key == "ui.Configuration.CheckSteamVR") return "检测到您未安装SteamVR\n";
        if (key == "ui.Configuration.information_not_found") return "未找到安装信息";
        if (key == "ui.Configuration.installed") return "已安装";
        if (key == "ui.Configuration.if_not_installed") return "若未安装";
        if (key == "ui.Configuration.not_installed_steam") return "请打开官网 <color=#0078D4><u>store.steampowered.com</u></color> 进行安装";
        if (key == "ui.Configuration.not_installed_steamVR") return "请先安装Steam,在Steam应用商店中搜索Steam VR进行安装";
        if (key == "ui.Configuration.if_installed") return "若已安装";
        if (key == "ui.Configuration.scan_again") return "请点击重新监测再次扫描";
        if (key == "ui.Configuration.recheck") return "重新检测";
        if (key == "ui.Configuration.checking") return "检测中...";
        return key;
    }
    #endregion

    #region 全量检测
    /// <summary>
    /// Waits one frame, fills the hardware and system texts, and runs the four hardware checks,
    /// each failure appending one line. It then detects Steam, and SteamVR using the Steam root
    /// path found. For example, with the fallback texts and only the GPU and Steam failing, the
    /// summary becomes "检测到您的显卡配置太低\n检测到您未安装Steam," shown on two lines in orange.
    /// </summary>
    private IEnumerator FullEnvironmentCheckCoroutine()
    {
        if (_diagnosticsEnabled)
        {
            Debug.Log($"[全量检测] 协程开始，帧: {Time.frameCount}");
        }

        if (_isApplicationQuitting)
        {
            if (_diagnosticsEnabled)
            {
                Debug.LogWarning("[全量检测] 应用退出中，跳过检测");
            }
            yield break;
        }

        // Defers the work by one frame so the panel completes its first layout and render before
        // detection runs.
        yield return null;

        if (_diagnosticsEnabled)
        {
            Debug.Log("[全量检测] 协程执行中...");
        }

        bool isAllPass = true;
        string errorMsg = "";

        UpdateHardwareInfo();
        UpdateSystemInfo();

        if (!CheckGpu())
        {
            errorMsg += GetLocalizedString(KEY_CHECK_GPU);
            isAllPass = false;
            if (_diagnosticsEnabled)
            {
                Debug.Log("[全量检测] GPU检测不通过");
            }
        }
        else if (_diagnosticsEnabled)
        {
            Debug.Log("[全量检测] GPU检测通过");
        }

        if (!CheckCpu())
        {
            errorMsg += GetLocalizedString(KEY_CHECK_CPU);
            isAllPass = false;
            if (_diagnosticsEnabled)
            {
                Debug.Log("[全量检测] CPU检测不通过");
            }
        }
        else if (_diagnosticsEnabled)
        {
            Debug.Log("[全量检测] CPU检测通过");
        }

        if (!CheckMemory())
        {
            errorMsg += GetLocalizedString(KEY_CHECK_MEMORY);
            isAllPass = false;
            if (_diagnosticsEnabled)
            {
                Debug.Log("[全量检测] 内存检测不通过");
            }
        }
        else if (_diagnosticsEnabled)
        {
            Debug.Log("[全量检测] 内存检测通过");
        }

        if (!CheckSystem())
        {
            errorMsg += GetLocalizedString(KEY_CHECK_SYSTEM);
            isAllPass = false;
            if (_diagnosticsEnabled)
            {
                Debug.Log("[全量检测] 系统检测不通过");
            }
        }
        else if (_diagnosticsEnabled)
        {
            Debug.Log("[全量检测] 系统检测通过");
        }

        if (_diagnosticsEnabled)
        {
            Debug.Log("[全量检测] 开始Steam检测");
        }
        SetButtonStateWithMinDisplay(Bn_Steam_Detection, Btn_Steam_Text, true);
        // Lets the checking label render before the synchronous detection call, which blocks until
        // it returns.
        yield return new WaitForEndOfFrame();
        var steamResult = SteamDetectionTool.CheckSteamInstalled();
        if (_diagnosticsEnabled)
        {
            Debug.Log($"[全量检测] Steam检测结果: 已安装={steamResult.isInstalled}, 版本={steamResult.version}");
        }
        UpdateSteamUI(steamResult.isInstalled, string.IsNullOrEmpty(steamResult.version) ? FALLBACK_VERSION : steamResult.version);
        if (!steamResult.isInstalled)
        {
            errorMsg += GetLocalizedString(KEY_CHECK_STEAM);
            isAllPass = false;
            if (_diagnosticsEnabled)
            {
                Debug.Log("[全量检测] Steam未安装");
            }
        }
        // Waits for the button to be restored, about one second, before SteamVR detection starts,
        // so the two detections show their checking states one after the other.
        yield return StartCoroutine(CheckAndRestoreButtonStateCoroutine(Bn_Steam_Detection, Btn_Steam_Text));

        if (_diagnosticsEnabled)
        {
            Debug.Log("[全量检测] 开始SteamVR检测");
        }
        SetButtonStateWithMinDisplay(Bn_SteamVR_Detection, Btn_SteamVR_Text, true);
        yield return new WaitForEndOfFrame();
        var steamVRResult = SteamDetectionTool.CheckSteamVRInstalled(steamResult.steamRootPath);
        if (_diagnosticsEnabled)
        {
            Debug.Log($"[全量检测] SteamVR检测结果: 已安装={steamVRResult.isInstalled}, 版本={steamVRResult.version}");
        }
        UpdateSteamVRUI(steamVRResult.isInstalled, string.IsNullOrEmpty(steamVRResult.version) ? FALLBACK_VERSION : steamVRResult.version);
        if (!steamVRResult.isInstalled)
        {
            errorMsg += GetLocalizedString(KEY_CHECK_STEAMVR);
            isAllPass = false;
            if (_diagnosticsEnabled)
            {
                Debug.Log("[全量检测] SteamVR未安装");
            }
        }
        yield return StartCoroutine(CheckAndRestoreButtonStateCoroutine(Bn_SteamVR_Detection, Btn_SteamVR_Text));

        if (_diagnosticsEnabled)
        {
            Debug.Log($"[全量检测] 最终结果: 全部通过={isAllPass}, 错误信息长度={errorMsg.Length}");
        }

        // Without Error_Message the pass or fail outcome is visible only through the icons and the
        // Steam and SteamVR rows.
        if (Error_Message != null)
        {
            if (isAllPass)
            {
                Error_Message.gameObject.SetActive(true);
                SetTextIfNotNull(Error_Message, GetLocalizedString(KEY_ENV_SUCCESS));
                Error_Message.color = SuccessColor;
            }
            else if (!string.IsNullOrEmpty(errorMsg))
            {
                Error_Message.gameObject.SetActive(true);
                SetTextIfNotNull(Error_Message, errorMsg.TrimEnd('\n'));
                Error_Message.color = WarnColor;
            }
            else
            {
                Error_Message.gameObject.SetActive(false);
            }
        }

        if (_diagnosticsEnabled)
        {
            Debug.Log("[全量检测] 协程完成");
        }
    }

    /// <summary>
    /// Recomputes only the summary: it re-runs the hardware checks, which also reset their icons,
    /// and both detections, but it leaves the Steam rows and buttons untouched. Pass is decided
    /// solely by whether any text was appended. For example, with only the CPU failing and SteamVR
    /// missing, the summary reads the CPU line, then the tips line, then the SteamVR line.
    /// </summary>
    private void RefreshErrorMsg()
    {
        if (_isApplicationQuitting) return;

        bool isAllPass = true;
        string errorMsg = "";

        if (!CheckGpu())
        {
            errorMsg += GetLocalizedString(KEY_CHECK_GPU);
        }
        if (!CheckCpu())
        {
            errorMsg += GetLocalizedString(KEY_CHECK_CPU);
        }
        if (!CheckMemory())
        {
            errorMsg += GetLocalizedString(KEY_CHECK_MEMORY);
        }
        if (!CheckSystem())
        {
            errorMsg += GetLocalizedString(KEY_CHECK_SYSTEM);
        }
        // Calls each hardware check a second time only to decide whether to add the tips line,
        // which comes after all hardware lines and before the Steam lines.
        if (!CheckGpu() || !CheckCpu() || !CheckMemory() || !CheckSystem())
        {
            errorMsg += GetLocalizedString(KEY_CHECK_TIPS);
        }

        var steamResult = SteamDetectionTool.CheckSteamInstalled();
        if (!steamResult.isInstalled)
        {
            errorMsg += GetLocalizedString(KEY_CHECK_STEAM);
        }

        var steamVRResult = SteamDetectionTool.CheckSteamVRInstalled(steamResult.steamRootPath);
        if (!steamVRResult.isInstalled)
        {
            errorMsg += GetLocalizedString(KEY_CHECK_STEAMVR);
        }

        isAllPass = string.IsNullOrEmpty(errorMsg);

        if (Error_Message != null)
        {
            if (isAllPass)
            {
                Error_Message.gameObject.SetActive(true);
                SetTextIfNotNull(Error_Message, GetLocalizedString(KEY_ENV_SUCCESS));
                Error_Message.color = SuccessColor;
            }
            else
            {
                Error_Message.gameObject.SetActive(true);
                SetTextIfNotNull(Error_Message, errorMsg.TrimEnd('\n'));
                Error_Message.color = WarnColor;
            }
        }
    }

    /// <summary>
    /// Delegates the comparison to HardwareComparer.SimpleCheckGpu, with a null device name passed
    /// as an empty string; as a side effect it sets the GPU icon.
    /// </summary>
    private bool CheckGpu()
    {
        if (string.IsNullOrEmpty(MinGpuModel)) return true;

        string currentGpu = SystemInfo.graphicsDeviceName ?? "";
        bool isCompliant = HardwareComparer.SimpleCheckGpu(currentGpu, MinGpuModel);

        if (Image_Gpu != null)
        {
            if (isCompliant && Icon_Success != null)
            {
                Image_Gpu.sprite = Icon_Success;
            }
            else if (!isCompliant && Icon_Fail != null)
            {
                Image_Gpu.sprite = Icon_Fail;
            }
        }

        return isCompliant;
    }

    /// <summary>
    /// Same pattern as CheckGpu, using SystemInfo.processorType and
    /// HardwareComparer.SimpleCheckCpu.
    /// </summary>
    private bool CheckCpu()
    {
        if (string.IsNullOrEmpty(MinCpuModel)) return true;

        string currentCpu = SystemInfo.processorType ?? "";
        bool isCompliant = HardwareComparer.SimpleCheckCpu(currentCpu, MinCpuModel);

        if (Image_Cpu != null)
        {
            if (isCompliant && Icon_Success != null)
            {
                Image_Cpu.sprite = Icon_Success;
            }
            else if (!isCompliant && Icon_Fail != null)
            {
                Image_Cpu.sprite = Icon_Fail;
            }
        }

        return isCompliant;
    }

    private bool CheckMemory()
    {
        // systemMemorySize is in MB; dividing by 1024, then rounding at tenths, gives for example
        // 16304 MB, then 15.92, then 15.9 GB, which passes at 8, while 7782 MB becomes 7.6 GB and
        // fails.
        float currentMemGB = Mathf.Round(SystemInfo.systemMemorySize / 1024f * 10f) / 10f;
        bool isCompliant = currentMemGB >= MinMemoryGB;

        if (Image_Memory != null)
        {
            if (isCompliant && Icon_Success != null)
            {
                Image_Memory.sprite = Icon_Success;
            }
            else if (!isCompliant && Icon_Fail != null)
            {
                Image_Memory.sprite = Icon_Fail;
            }
        }

        return isCompliant;
    }

    /// <summary>
    /// Uses the first "(a.b.c)" group in the OS string; for a string containing "(10.0.19045)" that
    /// is 10.0.19045, which is greater than or equal to 10.0.17763, so the check passes. When
    /// nothing matches, it passes without touching the icon.
    /// </summary>
    private bool CheckSystem()
    {
        try
        {
            string osStr = SystemInfo.operatingSystem;
            Match verMatch = Regex.Match(osStr, @"\((\d+\.\d+\.\d+)\)");
            string curSysVer = verMatch.Groups[1].Value;
            // Groups[1].Value is empty when the regex does not match, so an OS string in another
            // format counts as compliant.
            if (string.IsNullOrEmpty(curSysVer)) return true;

            Version curVer = new Version(curSysVer);
            Version minVer = new Version(MinSystemVersion);
            bool isCompliant = curVer >= minVer;

            if (Image_System != null)
            {
                if (isCompliant && Icon_Success != null)
                {
                    Image_System.sprite = Icon_Success;
                }
                else if (!isCompliant && Icon_Fail != null)
                {
                    Image_System.sprite = Icon_Fail;
                }
            }

            return isCompliant;
        }
        catch
        {
            if (Image_System != null && Icon_Success != null)
            {
                Image_System.sprite = Icon_Success;
            }
            return true;
        }
    }

    /// <summary>
    /// Display only: the CPU line adds the logical core count with a "核" suffix, and memory uses
    /// the same rounding as CheckMemory so the shown number is the one that was compared.
    /// </summary>
    private void UpdateHardwareInfo()
    {
        if (_isApplicationQuitting) return;

        string curGpu = SystemInfo.graphicsDeviceName ?? FALLBACK_UNKNOWN_GPU;
        SetTextIfNotNull(Con_Gpu, curGpu);

        string curCpu = $"{SystemInfo.processorType} ({SystemInfo.processorCount}核)";
        SetTextIfNotNull(Con_Cpu, curCpu);

        float curMem = Mathf.Round(SystemInfo.systemMemorySize / 1024f * 10f) / 10f;
        SetTextIfNotNull(Con_Memory, $"{curMem} GB");
    }

    private void UpdateSystemInfo()
    {
        if (_isApplicationQuitting) return;

        // The OS string is shown unchanged, followed by the fixed bitness line.
        string curSys = SystemInfo.operatingSystem;
        SetTextIfNotNull(Con_System, curSys + "\n" + FALLBACK_64BIT);
    }

    /// <summary>
    /// While checking, the button is disabled and shows KEY_CHECKING; otherwise it is enabled and
    /// shows normalText, or the recheck label when normalText is null or empty.
    /// </summary>
    private void SetButtonState(Button btn, Text btnText, bool isChecking, string normalText = null)
    {
        if (btn != null)
        {
            btn.interactable = !isChecking;
        }

        if (btnText != null)
        {
            string showText = isChecking ? GetLocalizedString(KEY_CHECKING) :
                                           (string.IsNullOrEmpty(normalText) ? GetLocalizedString(KEY_RECHECK) : normalText);
            SetTextIfNotNull(btnText, showText);
        }
    }

    /// <summary>
    /// Applies the state immediately; the minimum display time is enforced afterwards by
    /// CheckAndRestoreButtonStateCoroutine, not here.
    /// </summary>
    private void SetButtonStateWithMinDisplay(Button btn, Text btnText, bool isChecking)
    {
        if (_isApplicationQuitting) return;

        if (isChecking)
        {
            SetButtonState(btn, btnText, true);
            return;
        }

        SetButtonState(btn, btnText, false);
    }

    /// <summary>
    /// Measures from its own start, not from when checking began. After one frame of, say, 0.016 s
    /// it waits the remaining 0.984 s, then restores the button unless quitting has started.
    /// </summary>
    private IEnumerator CheckAndRestoreButtonStateCoroutine(Button btn, Text btnText)
    {
        float startTime = Time.time;
        yield return null;

        float elapsed = Time.time - startTime;
        if (elapsed < MIN_CHECKING_DISPLAY_TIME && !_isApplicationQuitting)
        {
            yield return new WaitForSeconds(MIN_CHECKING_DISPLAY_TIME - elapsed);
        }

        if (!_isApplicationQuitting)
        {
            SetButtonState(btn, btnText, false);
        }
    }

    /// <summary>
    /// Refreshes the Steam path cache first so a newly installed client can be found, then updates
    /// the Steam rows and the whole summary. Exceptions fall back to the not-installed state.
    /// </summary>
    private IEnumerator RecheckSteamCoroutine()
    {
        if (_isApplicationQuitting) yield break;

        SetButtonStateWithMinDisplay(Bn_Steam_Detection, Btn_Steam_Text, true);

        try
        {
            SteamDetectionTool.RefreshSteamPathCache();
            var steamResult = SteamDetectionTool.CheckSteamInstalled();
            UpdateSteamUI(steamResult.isInstalled, string.IsNullOrEmpty(steamResult.version) ? FALLBACK_VERSION : steamResult.version);
            RefreshErrorMsg();

            if (_diagnosticsEnabled)
            {
                Debug.Log($"[Steam重新检测] 结果：{(steamResult.isInstalled ? "已安装" : "未安装")}，版本：{steamResult.version}");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Steam检测失败：{e.Message}");
            UpdateSteamUI(false, FALLBACK_VERSION);
        }

        // Kept outside the try block because C# does not allow yield return inside a try that has
        // a catch clause.
        yield return StartCoroutine(CheckAndRestoreButtonStateCoroutine(Bn_Steam_Detection, Btn_Steam_Text));
        // Cleared only after the button is restored, so the click handler sees no running check
        // from then on.
        _currentSteamCheckCoroutine = null;
    }

    /// <summary>
    /// Sets the icon and the status line, for example "已安装：V1.0". When Steam is not found, it shows
    /// both instruction pairs and rebuilds the link overlay; when Steam is found, it removes the
    /// overlay and hides all four instruction texts. Errors, including a malformed format string in
    /// the not-found text, are logged.
    /// </summary>
    private void UpdateSteamUI(bool isInstalled, string version)
    {
        if (_isApplicationQuitting) return;

        try
        {
            if (Image_Steam != null)
            {
                if (isInstalled && Icon_Success != null)
                {
                    Image_Steam.sprite = Icon_Success;
                }
                else if (!isInstalled && Icon_Fail != null)
                {
                    Image_Steam.sprite = Icon_Fail;
                }
            }

            string installedText = GetLocalizedString(KEY_INSTALLED);
            string infoNotFoundText = GetLocalizedString(KEY_INFO_NOT_FOUND);
            installedText = string.IsNullOrEmpty(installedText) ? FALLBACK_INSTALLED : installedText;
            infoNotFoundText = string.IsNullOrEmpty(infoNotFoundText) ? FALLBACK_INFO_NOT_FOUND : infoNotFoundText;

            // The not-found text is used as a format string with "Steam" as {0}; a translation
            // without a placeholder is shown unchanged.
            string steamStatus = isInstalled ? $"{installedText}：V{version}" : string.Format(infoNotFoundText, "Steam");
            SetTextIfNotNull(Con_Steam, steamStatus);

            if (!isInstalled)
            {
                SetTextIfNotNull(title_Steam_Installed, GetLocalizedString(KEY_IF_NOT_INSTALLED));

                if (Con_Steam_Installed != null)
                {
                    string installText = GetLocalizedString(KEY_NOT_INSTALLED_STEAM);
                    if (string.IsNullOrEmpty(installText))
                    {
                        installText = GetFallbackText(KEY_NOT_INSTALLED_STEAM);
                    }
                    Debug.Log($"[UpdateSteamUI] Steam安装文本: {installText}");

                    Con_Steam_Installed.supportRichText = true;
                    Con_Steam_Installed.text = installText;
                    Con_Steam_Installed.color = BlueTextColor;
                    Con_Steam_Installed.SetAllDirty();

                    Button textButton = Con_Steam_Installed.GetComponent<Button>();
                    if (textButton != null)
                    {
                        // Any Button directly on the text is removed so the overlay created below
                        // is the only click target; Destroy takes effect at the end of the frame.
                        Destroy(textButton);
                    }

                    Transform linkParent = Con_Steam_Installed.transform.parent;
                    if (linkParent != null)
                    {
                        // Removes the overlay made by an earlier call so repeated updates do not
                        // stack copies; because Destroy is deferred, the old and new overlays
                        // coexist until the frame ends.
                        Transform oldLink = linkParent.Find("SteamLinkButton");
                        if (oldLink != null)
                        {
                            Destroy(oldLink.gameObject);
                        }
                    }

                    // Placed as the next sibling after the text, with rect values copied from it,
                    // so the overlay covers the same area and is drawn above it.
                    GameObject linkObj = new GameObject("SteamLinkButton");
                    linkObj.transform.SetParent(Con_Steam_Installed.transform.parent);
                    linkObj.transform.localPosition = Vector3.zero;
                    linkObj.transform.localScale = Vector3.one;
                    linkObj.transform.SetSiblingIndex(Con_Steam_Installed.transform.GetSiblingIndex() + 1);

                    // Adding a RectTransform to a new GameObject replaces its plain Transform,
                    // which is required for the anchor and size values copied below.
                    RectTransform linkRect = linkObj.AddComponent<RectTransform>();
                    RectTransform textRect = Con_Steam_Installed.GetComponent<RectTransform>();
                    linkRect.anchorMin = textRect.anchorMin;
                    linkRect.anchorMax = textRect.anchorMax;
                    linkRect.pivot = textRect.pivot;
                    linkRect.sizeDelta = textRect.sizeDelta;
                    linkRect.anchoredPosition = textRect.anchoredPosition;

                    // A fully transparent Image still receives raycasts, which gives the invisible
                    // overlay a clickable area.
                    Image linkImage = linkObj.AddComponent<Image>();
                    linkImage.color = new Color(0, 0, 0, 0);
                    linkImage.raycastTarget = true;

                    Button linkButton = linkObj.AddComponent<Button>();
                    // Faint blue tints on hover, press and selection give click feedback while the
                    // overlay stays invisible at rest.
                    ColorBlock colors = linkButton.colors;
                    colors.normalColor = new Color(0, 0, 0, 0);
                    colors.highlightedColor = new Color(0.24f, 0.56f, 1f, 0.1f);
                    colors.pressedColor = new Color(0.24f, 0.56f, 1f, 0.2f);
                    colors.selectedColor = new Color(0.24f, 0.56f, 1f, 0.1f);
                    colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
                    linkButton.colors = colors;
                    linkButton.transition = Selectable.Transition.ColorTint;

                    linkButton.onClick.RemoveAllListeners();
                    linkButton.onClick.AddListener(() =>
                    {
                        if (!_isApplicationQuitting)
                        {
                        Debug.Log("打开Steam官网: " + STEAM_OFFICIAL_URL);
                        Application.OpenURL(STEAM_OFFICIAL_URL);
                        }
                    });

                    // The hover colour change is attached to the overlay because it sits above the
                    // text and receives the pointer events.
                    AddHoverEffect(linkButton, Con_Steam_Installed);
                }

                SetGameObjectActive(title_Steam_Installed, true);
                SetGameObjectActive(Con_Steam_Installed, true);

                string ifInstalledText = GetLocalizedString(KEY_IF_INSTALLED);
                if (string.IsNullOrEmpty(ifInstalledText))
                {
                    ifInstalledText = GetFallbackText(KEY_IF_INSTALLED);
                }
                SetTextIfNotNull(title_Steam_Not_Installed, ifInstalledText);

                string scanAgainText = GetLocalizedString(KEY_SCAN_AGAIN);
                if (string.IsNullOrEmpty(scanAgainText))
                {
                    scanAgainText = GetFallbackText(KEY_SCAN_AGAIN);
                }
                SetTextIfNotNull(Con_Steam_Not_Installed, scanAgainText);

                if (Con_Steam_Not_Installed != null)
                {
                    Con_Steam_Not_Installed.color = GrayTextColor;
                    Con_Steam_Not_Installed.supportRichText = true;
                    Con_Steam_Not_Installed.SetAllDirty();
                }

                SetGameObjectActive(title_Steam_Not_Installed, true);
                SetGameObjectActive(Con_Steam_Not_Installed, true);
            }
            else
            {
                if (Con_Steam_Installed != null)
                {
                    Con_Steam_Installed.color = BlueTextColor;
                    Con_Steam_Installed.supportRichText = true;
                    Con_Steam_Installed.SetAllDirty();
                }

                // The null-conditional chain skips the lookup when the text or its parent is
                // missing; only a direct child named SteamLinkButton is found.
                GameObject linkObj = Con_Steam_Installed?.transform.parent?.Find("SteamLinkButton")?.gameObject;
                if (linkObj != null)
                {
                    Destroy(linkObj);
                }

                SetGameObjectActive(title_Steam_Not_Installed, false);
                SetGameObjectActive(Con_Steam_Not_Installed, false);
                SetGameObjectActive(title_Steam_Installed, false);
                SetGameObjectActive(Con_Steam_Installed, false);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[InspectionManagement] UpdateSteamUI 执行失败：{e.Message}\n{e.StackTrace}");
        }
    }

    /// <summary>
    /// Reuses or adds an EventTrigger on the button and clears its entries, so repeated calls do
    /// not stack handlers. It then adds enter and exit entries that switch the text between
    /// LinkHoverColor and BlueTextColor.
    /// </summary>
    private void AddHoverEffect(Button button, Text textComponent)
    {
        if (button == null || textComponent == null) return;

        EventTrigger trigger = button.gameObject.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = button.gameObject.AddComponent<EventTrigger>();
        }

        trigger.triggers.Clear();

        EventTrigger.Entry enterEntry = new EventTrigger.Entry();
        enterEntry.eventID = EventTriggerType.PointerEnter;
        enterEntry.callback.AddListener((data) =>
        {
            if (!_isApplicationQuitting && textComponent != null)
            {
                textComponent.color = LinkHoverColor;
                textComponent.fontStyle = FontStyle.Normal;
                textComponent.SetAllDirty();
            }
        });
        trigger.triggers.Add(enterEntry);

        EventTrigger.Entry exitEntry = new EventTrigger.Entry();
        exitEntry.eventID = EventTriggerType.PointerExit;
        exitEntry.callback.AddListener((data) =>
        {
            if (!_isApplicationQuitting && textComponent != null)
            {
                textComponent.color = BlueTextColor;
                textComponent.fontStyle = FontStyle.Normal;
                textComponent.SetAllDirty();
            }
        });
        trigger.triggers.Add(exitEntry);
    }

    /// <summary>
    /// Detects Steam again only to obtain its root path, which the SteamVR lookup takes; only the
    /// SteamVR rows are updated, while RefreshErrorMsg rebuilds the summary for all checks.
    /// </summary>
    private IEnumerator RecheckSteamVRCoroutine()
    {
        if (_isApplicationQuitting) yield break;

        SetButtonStateWithMinDisplay(Bn_SteamVR_Detection, Btn_SteamVR_Text, true);

        try
        {
            SteamDetectionTool.RefreshSteamPathCache();
            var steamVRResult = SteamDetectionTool.CheckSteamVRInstalled(SteamDetectionTool.CheckSteamInstalled().steamRootPath);
            UpdateSteamVRUI(steamVRResult.isInstalled, string.IsNullOrEmpty(steamVRResult.version) ? FALLBACK_VERSION : steamVRResult.version);
            RefreshErrorMsg();

            if (_diagnosticsEnabled)
            {
                Debug.Log($"[SteamVR重新检测] 结果：{(steamVRResult.isInstalled ? "已安装" : "未找到Steam VR安装信息")}，版本：{steamVRResult.version}");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"SteamVR检测失败：{e.Message}");
            UpdateSteamVRUI(false, FALLBACK_VERSION);
        }

        yield return StartCoroutine(CheckAndRestoreButtonStateCoroutine(Bn_SteamVR_Detection, Btn_SteamVR_Text));
        _currentSteamVRCheckCoroutine = null;
    }

    /// <summary>
    /// Same structure as UpdateSteamUI but without a link overlay: when SteamVR is not found, both
    /// instruction pairs show plain text, and otherwise all four are hidden.
    /// </summary>
    private void UpdateSteamVRUI(bool isInstalled, string version)
    {
        if (_isApplicationQuitting) return;

        try
        {
            if (Image_SteamVR != null)
            {
                if (isInstalled && Icon_Success != null)
                {
                    Image_SteamVR.sprite = Icon_Success;
                }
                else if (!isInstalled && Icon_Fail != null)
                {
                    Image_SteamVR.sprite = Icon_Fail;
                }
            }

            string installedText = GetLocalizedString(KEY_INSTALLED);
            string infoNotFoundText = GetLocalizedString(KEY_INFO_NOT_FOUND);
            installedText = string.IsNullOrEmpty(installedText) ? FALLBACK_INSTALLED : installedText;
            infoNotFoundText = string.IsNullOrEmpty(infoNotFoundText) ? FALLBACK_INFO_NOT_FOUND : infoNotFoundText;

            // The not-found text is formatted with "Steam VR" as {0}, matching the Steam row's use
            // of "Steam".
            string steamVRStatus = isInstalled ?
                $"{installedText}：V{version}" :
                string.Format(infoNotFoundText, "Steam VR");
            SetTextIfNotNull(Con_SteamVR, steamVRStatus);

            if (!isInstalled)
            {
                string ifNotInstalledText = GetLocalizedString(KEY_IF_NOT_INSTALLED);
                if (string.IsNullOrEmpty(ifNotInstalledText))
                {
                    ifNotInstalledText = GetFallbackText(KEY_IF_NOT_INSTALLED);
                }
                SetTextIfNotNull(title_SteamVR_Installed, ifNotInstalledText);

                string notInstalledVRText = GetLocalizedString(KEY_NOT_INSTALLED_STEAMVR);
                if (string.IsNullOrEmpty(notInstalledVRText))
                {
                    notInstalledVRText = GetFallbackText(KEY_NOT_INSTALLED_STEAMVR);
                }
                SetTextIfNotNull(Con_SteamVR_Installed, notInstalledVRText);

                SetGameObjectActive(title_SteamVR_Installed, true);
                SetGameObjectActive(Con_SteamVR_Installed, true);

                string ifInstalledText = GetLocalizedString(KEY_IF_INSTALLED);
                if (string.IsNullOrEmpty(ifInstalledText))
                {
                    ifInstalledText = GetFallbackText(KEY_IF_INSTALLED);
                }
                SetTextIfNotNull(title_SteamVR_Not_Installed, ifInstalledText);

                string scanAgainText = GetLocalizedString(KEY_SCAN_AGAIN);
                if (string.IsNullOrEmpty(scanAgainText))
                {
                    scanAgainText = GetFallbackText(KEY_SCAN_AGAIN);
                }
                SetTextIfNotNull(Con_SteamVR_Not_Installed, scanAgainText);

                if (Con_SteamVR_Not_Installed != null)
                {
                    Con_SteamVR_Not_Installed.color = GrayTextColor;
                    Con_SteamVR_Not_Installed.supportRichText = true;
                    Con_SteamVR_Not_Installed.SetAllDirty();
                }

                SetGameObjectActive(title_SteamVR_Not_Installed, true);
                SetGameObjectActive(Con_SteamVR_Not_Installed, true);
            }
            else
            {
                SetGameObjectActive(title_SteamVR_Not_Installed, false);
                SetGameObjectActive(Con_SteamVR_Not_Installed, false);
                SetGameObjectActive(title_SteamVR_Installed, false);
                SetGameObjectActive(Con_SteamVR_Installed, false);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[InspectionManagement] UpdateSteamVRUI 执行失败：{e.Message}\n{e.StackTrace}");
        }
    }
    #endregion
}
