/*
 * Loads UI strings for the selected language from a JSON file in the streaming assets Languages
 * folder and serves them by dotted key. Awake makes the first component the persistent singleton
 * and loads the language saved in PlayerPrefs through LoadLanguageImmediate. Later switches go
 * through LoadLanguage, which is throttled. Both paths parse into currentLanguageData, refresh the
 * display names in availableLanguages, save the code, and raise OnLanguageChanged one frame later.
 * A missing file, a failed parse or an exception falls back to built-in Chinese data.
 * GetLocalizedValue walks the loaded data by reflection and uses a hard-coded Chinese table
 * whenever a lookup fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using UnityEngine;

/// <summary>
/// The instance that wins in Awake holds all language state, and the rest of the program reaches it
/// through Instance.
/// </summary>
public class LocalizationSystem : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake and cleared in that instance's OnDestroy. It is null before then,
    /// which is why LocalizedText checks it before use.
    /// </summary>
    public static LocalizationSystem Instance { get; private set; }

    /// <summary>
    /// Public, so Unity serializes it, and values set in the Inspector replace this initializer.
    /// Lookups match language_code exactly. After every load, UpdateLanguageDisplayNames overwrites
    /// the language text of the zh-CN and en-US entries, so the list shows names from the current
    /// file.
    /// </summary>
    public System.Collections.Generic.List<LanguageInfo> availableLanguages = new System.Collections.Generic.List<LanguageInfo>
    {
        new LanguageInfo { language = "简体中文", language_code = "zh-CN", file_name = "zh-CN.json" },
        new LanguageInfo { language = "English", language_code = "en-US", file_name = "en-US.json" }
    };
    /// <summary>
    /// When null, GetLocalizedValue answers every key from GetDefaultChineseText instead of walking
    /// fields.
    /// </summary>
    private LocalizationData currentLanguageData;
    private string currentLanguageCode = "zh-CN";
    /// <summary>
    /// Set for the duration of a LoadLanguage call, so a nested call made while it runs returns
    /// early. The finally block clears it unless the app is quitting.
    /// </summary>
    private bool _isLoadingLanguage = false;
    /// <summary>
    /// Time.time of the last LoadLanguage call that passed the early checks. Because it starts at
    /// 0, any LoadLanguage call in the first 0.1 s of play is skipped: at Time.time 0.05, 0.05 − 0
    /// &lt; 0.1.
    /// </summary>
    private float _lastLoadTime = 0f;
    private const float MIN_LOAD_INTERVAL = 0.1f;
    /// <summary>
    /// Set by the success path of LoadLanguageImmediate and by UseDefaultLanguageData.
    /// LoadLanguageImmediate's same-language shortcut depends on it.
    /// </summary>
    private bool _isInitialized = false;

    [Serializable]
    public class LanguageInfo
    {
        public string language;
        public string language_code;
        public string file_name;
    }

    public bool IsInitialized => _isInitialized;

    /// <summary>
    /// Public delegate field, raised one frame after each successful load or fallback. Cleanup sets
    /// it to null, which drops all subscribers.
    /// </summary>
    public Action OnLanguageChanged;

    private void Log(string message)
    {
    }

    /// <summary>
    /// Keeps the first instance, marks it persistent, registers Cleanup with the quit manager and
    /// loads the saved language before any Start runs. A later duplicate destroys its own
    /// GameObject and loads nothing.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            ApplicationQuitManager.Instance.RegisterCleanupAction(Cleanup);
            InitializeLanguageImmediate();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void InitializeLanguageImmediate()
    {
        // Before the load, the defaults are installed under zh-CN so lookups have data even if
        // LoadLanguageImmediate bails out early because of quitting.
        string savedLanguageCode = PlayerPrefs.GetString("selected_language", "zh-CN");
        currentLanguageData = CreateDefaultLanguageData();
        currentLanguageCode = "zh-CN";
        UpdateLanguageDisplayNames();
        Log($"从PlayerPrefs读取保存的语言: {savedLanguageCode}");
        // _isInitialized is still false here, so the same-language shortcut cannot skip this first
        // load, even when the saved code is zh-CN.
        LoadLanguageImmediate(savedLanguageCode);
    }

    /// <summary>
    /// Startup loader. Unlike LoadLanguage it has no throttle or busy flag, and an unknown code
    /// falls back to zh-CN instead of being ignored.
    /// </summary>
    private void LoadLanguageImmediate(string languageCode)
    {
        if (ApplicationQuitManager.Instance.IsQuitting ||
            !Application.isPlaying)
        {
            Log("应用正在退出，跳过语言加载");
            return;
        }

        try
        {
            if (currentLanguageCode == languageCode &&
                currentLanguageData != null &&
                _isInitialized)
            {
                return;
            }

            // If zh-CN is missing from the list as well, langInfo stays null and reading file_name
            // throws. The catch then applies the defaults under zh-CN, since languageCode was
            // already reassigned.
            var langInfo = availableLanguages.Find(lang => lang.language_code == languageCode);
            if (langInfo == null)
            {
                Log($"找不到语言: {languageCode}");
                languageCode = "zh-CN";
                langInfo = availableLanguages.Find(lang => lang.language_code == "zh-CN");
            }

            // Example: file_name en-US.json resolves to StreamingAssets/Languages/en-US.json. A
            // file_name of en-US gets .json appended.
            string filePath = Path.Combine(Path.Combine(Application.streamingAssetsPath, "Languages"), langInfo.file_name);
            if (!filePath.EndsWith(".json"))
            {
                filePath += ".json";
            }

            if (File.Exists(filePath))
            {
                string jsonContent = File.ReadAllText(filePath, System.Text.Encoding.UTF8);

                // The file is read as UTF-8 first and reread as GB2312 only when IsGarbledText
                // flags the UTF-8 result.
                if (IsGarbledText(jsonContent))
                {
                    jsonContent = File.ReadAllText(filePath, System.Text.Encoding.GetEncoding("GB2312"));
                }

                // GetLocalizedValue later treats any null or empty field in the result as missing
                // and answers that key from the built-in table.
                currentLanguageData = JsonUtility.FromJson<LocalizationData>(jsonContent);

                if (currentLanguageData != null)
                {
                    UpdateLanguageDisplayNames();

                    currentLanguageCode = languageCode;
                    PlayerPrefs.SetString("selected_language", languageCode);
                    PlayerPrefs.Save();

                    Log($"初始化加载语言: {languageCode}");
                    _isInitialized = true;

                    // Stopping the pending event coroutine first means several loads in the same
                    // frame raise OnLanguageChanged only once.
                    if (_invokeCoroutine != null)
                    {
                        StopCoroutine(_invokeCoroutine);
                    }
                    _invokeCoroutine = StartCoroutine(DelayedInvokeLanguageChanged());
                }
                else
                {
                    Log($"JSON解析失败，使用默认数据: {languageCode}");
                    UseDefaultLanguageData(languageCode);
                }
            }
            else
            {
                Log($"语言文件不存在: {filePath}，使用默认数据");
                UseDefaultLanguageData(languageCode);
            }
        }
        catch (Exception e)
        {
            // During shutdown the exception is swallowed and no fallback data is applied.
            if (!ApplicationQuitManager.Instance.IsQuitting)
            {
                Log($"加载语言文件失败: {e.Message}");
                UseDefaultLanguageData(languageCode);
            }
        }
    }

    /// <summary>
    /// Installs the built-in data but records and saves the requested code. For example,
    /// CurrentLanguage reports en-US while the text comes from the defaults. Like a successful
    /// load, it marks the system initialized and schedules the change event.
    /// </summary>
    private void UseDefaultLanguageData(string languageCode)
    {
        if (ApplicationQuitManager.Instance.IsQuitting)
        {
            return;
        }

        currentLanguageData = CreateDefaultLanguageData();
        currentLanguageCode = languageCode;
        UpdateLanguageDisplayNames();

        PlayerPrefs.SetString("selected_language", languageCode);
        PlayerPrefs.Save();

        Log($"使用默认数据并保存语言: {languageCode}");
        _isInitialized = true;

        if (_invokeCoroutine != null)
        {
            StopCoroutine(_invokeCoroutine);
        }
        _invokeCoroutine = StartCoroutine(DelayedInvokeLanguageChanged());
    }

    /// <summary>
    /// Waits one frame before raising OnLanguageChanged. For the first load, which runs from Awake,
    /// this gives components that subscribe in Start, as LocalizedText does, time to subscribe.
    /// Quitting is checked on both sides of the wait.
    /// </summary>
    private IEnumerator DelayedInvokeLanguageChanged()
    {
        if (ApplicationQuitManager.Instance.IsQuitting)
        {
            yield break;
        }

        yield return null;

        if (ApplicationQuitManager.Instance.IsQuitting)
        {
            yield break;
        }

        Log($"触发语言变更事件，当前语言: {currentLanguageCode}");
        OnLanguageChanged?.Invoke();
    }

    /// <summary>
    /// Public switch used after startup. A call is dropped while quitting, within MIN_LOAD_INTERVAL
    /// of the last accepted call, while another load is running, or when the code is already
    /// current. An unknown code is ignored and the current language stays.
    /// </summary>
    public void LoadLanguage(string languageCode)
    {
        if (ApplicationQuitManager.Instance.IsQuitting ||
            !Application.isPlaying)
        {
            Log("应用正在退出，跳过语言加载");
            return;
        }

        float currentTime = Time.time;
        // Example: with the last accepted load at Time.time 5.00, a call at 5.06 gives 0.06 < 0.1
        // and is skipped, while a call at 5.12 proceeds.
        if (currentTime - _lastLoadTime < MIN_LOAD_INTERVAL)
        {
            Log($"语言加载过于频繁，跳过本次加载 (间隔: {currentTime - _lastLoadTime:F2}s)");
            return;
        }

        if (_isLoadingLanguage || currentLanguageCode == languageCode || ApplicationQuitManager.Instance.IsQuitting)
        {
            return;
        }

        try
        {
            _isLoadingLanguage = true;
            // The timestamp is taken only here, so calls rejected by the checks above do not
            // restart the interval.
            _lastLoadTime = currentTime;

            var langInfo = availableLanguages.Find(lang => lang.language_code == languageCode);
            if (langInfo == null)
            {
                Log($"找不到语言: {languageCode}");
                // This return is inside try, so finally still clears _isLoadingLanguage.
                // _lastLoadTime was already updated, so another call within 0.1 s is still
                // throttled.
                return;
            }

            string filePath = Path.Combine(Path.Combine(Application.streamingAssetsPath, "Languages"), langInfo.file_name);
            if (!filePath.EndsWith(".json"))
            {
                filePath += ".json";
            }

            // The quit check sits beside the file test, so a shutdown that starts during the call
            // skips both the read and the fallback.
            if (!ApplicationQuitManager.Instance.IsQuitting && File.Exists(filePath))
            {
                string jsonContent = File.ReadAllText(filePath, System.Text.Encoding.UTF8);

                if (IsGarbledText(jsonContent))
                {
                    jsonContent = File.ReadAllText(filePath, System.Text.Encoding.GetEncoding("GB2312"));
                }

                // The field is overwritten before the null check, so a failed parse leaves null
                // until UseDefaultLanguageData replaces it.
                currentLanguageData = JsonUtility.FromJson<LocalizationData>(jsonContent);

                if (currentLanguageData != null)
                {
                    UpdateLanguageDisplayNames();

                    // Unlike LoadLanguageImmediate, this path does not set _isInitialized.
                    currentLanguageCode = languageCode;
                    PlayerPrefs.SetString("selected_language", languageCode);
                    PlayerPrefs.Save();

                    Log($"切换并保存语言: {languageCode}");

                    if (_invokeCoroutine != null)
                    {
                        StopCoroutine(_invokeCoroutine);
                    }
                    _invokeCoroutine = StartCoroutine(DelayedInvokeLanguageChanged());
                }
                else
                {
                    UseDefaultLanguageData(languageCode);
                }
            }
            else if (!ApplicationQuitManager.Instance.IsQuitting)
            {
                UseDefaultLanguageData(languageCode);
            }
        }
        catch (Exception e)
        {
            if (!ApplicationQuitManager.Instance.IsQuitting)
            {
                Log($"加载语言文件失败: {e.Message}");
                UseDefaultLanguageData(languageCode);
            }
        }
        finally
        {
            // While quitting the flag stays set, so any further LoadLanguage call also returns
            // early.
            if (!ApplicationQuitManager.Instance.IsQuitting)
            {
                _isLoadingLanguage = false;
            }
        }
    }

    /// <summary>
    /// Decides whether the UTF-8 read should be replaced by a GB2312 read.
    /// </summary>
    private bool IsGarbledText(string text)
    {
        // Null or empty input counts as not garbled, so an empty file goes straight to
        // JsonUtility.
        if (string.IsNullOrEmpty(text))
            return false;

        // True when the U+FFFD replacement character appears. Since a JSON object contains braces,
        // the question-mark test fires only on text with no brace at all.
        if (text.Contains("�") || (text.Contains("?") && !text.Contains("{") && !text.Contains("}")))
        {
            return true;
        }

        bool containsChinese = text.Any(c => c >= '\u4e00' && c <= '\u9fff');
        bool containsPlaceholders = text.Contains("{") && text.Contains("}") && text.Contains(":");

        if (containsChinese && !containsPlaceholders)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Copies the language names from the loaded file onto the zh-CN and en-US list entries, using
    /// each built-in name when the value is null. Other codes are untouched, and nothing changes
    /// when the data has no ui.language section.
    /// </summary>
    private void UpdateLanguageDisplayNames()
    {
        if (currentLanguageData?.ui?.language == null)
            return;

        foreach (var lang in availableLanguages)
        {
            switch (lang.language_code)
            {
                case "zh-CN":
                    lang.language = currentLanguageData.ui.language.zhCN ?? "简体中文";
                    break;
                case "en-US":
                    lang.language = currentLanguageData.ui.language.enUS ?? "English";
                    break;
            }
        }
    }

    /// <summary>
    /// Built-in data used when no file can be loaded. Its values mirror GetDefaultChineseText, so a
    /// key gives the same text whether it is read from this object or from the fallback table.
    /// </summary>
    private LocalizationData CreateDefaultLanguageData()
    {
        return new LocalizationData
        {
            language = "简体中文",
            language_code = "zh-CN",
            ui = new UIData
            {
                device_info = new DeviceInfoData
                {
                    device_name = "{0}",
                    disconnected_prompt = "请连接眼镜",
                    connected_prompt = "戴上眼镜。按开始校准，连接之后保持静止，等待3秒完成校准",
                    connected = "<color=green>已连接</color>",
                    disconnected = "<color=red>未连接</color>",
                    waiting_for_connection = "等待眼镜接入...",
                    device_not_connected_title = "设备未连接",
                    device_not_connected_message = "请先连接眼镜设备，然后再进行基础设置。"
                },
                buttons = new ButtonsData
                {
                    start_opentrack = "启动OpenTrack UDP",
                    stop_opentrack = "停止OpenTrack UDP",
                    calibration = "开始校准",
                    recalibration = "重新校准",
                    calibrated = "已校准",
                    calibrating = "校准中...",
                    user_guide = "使用指南",
                    quick_start = "快速上手",
                    basic_settings = "基础设置",
                    configure_your_glasses = "配置您的眼镜",
                    restore_default = "恢复默认",
                    next = "下一步",
                    end_tutorial = "结束教程",
                    get_started = "开始使用",
                    returnBtn = "返回",
                    continue_using = "继续使用"
                },
                network = new NetworkData
                {
                    ip_address = "IP地址",
                    port = "端口",
                    x_axis = "发送X轴数据",
                    y_axis = "发送Y轴数据",
                    z_axis = "发送Z轴数据"
                },
                axis = new AxisData
                {
                    x_axis = "X轴数据",
                    y_axis = "Y轴数据",
                    z_axis = "Z轴数据"
                },
                title = new DataDisplayData
                {
                    app_name_text = "VIZO应用程序",
                    output_btn_settings = "输出设置",
                    display_btn_settings = "显示设置",
                    output_settings = "OpenTrack UDP输出设置",
                    port = "端口",
                    raw_data = "原始数据",
                    to_opentrack = "发送到OpenTrack数据",
                    basic_settings = "基础设置"
                },
                language = new LanguageData
                {
                    zhCN = "简体中文",
                    enUS = "English"
                },
                display_settings = new DisplaySettingsData
                {
                    title = "显示设置",
                    computer_resolution = "电脑分辨率",
                    computer_res_w = "宽度",
                    computer_res_h = "高度",
                    device_resolution = "眼镜分辨率",
                    device_res_w = "宽度",
                    device_res_h = "高度",
                    lens_curvature = "眼镜视图圆角",
                    lens_left = "左边",
                    lens_right = "右边",
                    fov_title = "眼镜视图广角",
                    fov = "FOV",
                    save = "保存",
                    reset = "恢复默认设置"
                },
                message = new MessageData
                {
                    steam_and_steamVR_not_installed_title = "Steam 和 SteamVR 均未安装",
                    steam_and_steamVR_not_installed = "需要安装 Steam 和 SteamVR\n\n安装步骤:\n1. 首先安装 Steam 客户端:\n   访问 https://store.steampowered.com/about/\n   下载并安装 Steam\n\n2. 安装 SteamVR:\n   - 启动 Steam 客户端\n   - 在库中找到 \"SteamVR\" 工具\n   - 点击安装\n   - 安装完成后重启此应用",
                    steamVR_not_installed_title = "SteamVR 未安装",
                    steamVR_not_installed = "需要安装 SteamVR\n\n安装步骤:\n1. 启动 Steam 客户端\n2. 在库中找到 \"SteamVR\" 工具\n3. 点击安装\n4. 安装完成后重启此应用\n\n注意: SteamVR 是免费工具，需在 Steam 中搜索安装",
                    steamVR_folder_exists_title = "需要安装 Steam",
                    steamVR_folder_exists = "Steam 未安装但检测到 SteamVR\n\n请先安装 Steam 客户端:\n访问 https://store.steampowered.com/about/\n下载并安装 Steam"
                },
                steps = new StepsData
                {
                    steps1_title = "连接设备",
                    steps1_des = "请使用 全功能Type-C 线连接至电脑的独立显卡。若显卡无 Type-C 接口，请使用 DP 转 USB-C 转接线，DP 端接显卡，双USB 端接电脑USB口。",
                    steps2_title = "长按眼镜右侧镜腿的电源键开机",
                    steps2_des = "请确保眼镜已处于通电状态",
                    steps3_title = "长按眼镜右侧镜腿的\"-\"键切换为3D",
                    steps3_des = "如果有需要您可以再次长按\"-\"键切换为2D",
                    steps4_title = "单击电源键可以切换音量/亮度控制",
                    steps4_des = "使用\"+/-\"按键可以控制音量/亮度大小变化"
                },
                Configuration = new ConfigurationData
                {
                    operating_environment = "运行环境检测",
                    configuration_requirements = "配置要求",
                    GPU = "显卡",
                    CPU = "CPU",
                    Memory = "内存",
                    operating_system = "操作系统",
                    environment_success = "您的电脑配置能够流畅使用",
                    CheckGpu = "检测到您的显卡配置太低\n",
                    CheckCpu = "检测到您的CPU配置太低\n",
                    CheckMemory = "检测到您的内存配置太低\n",
                    CheckSystem = "检测到您的系统版本太低\n",
                    CheckTips = "可能影响体验\n",
                    CheckSteam = "检测到您未安装Steam,\n",
                    CheckSteamVR = "检测到您未安装SteamVR\n",
                    information_not_found = "未找到 {0} 安装信息",
                    installed = "已安装",
                    if_not_installed = "若未安装",
                    not_installed_steam = "请打开官网Steam进行安装",
                    not_installed_steamVR = "请先安装Steam,在Steam应用商店中搜索Steam VR进行安装",
                    if_installed = "若已安装",
                    scan_again = "请点击重新监测再次扫描",
                    recheck = "重新检测",
                    checking = "检测中...",
                    recommended_configuration = "推荐配置",
                    minimum_configuration = "最低配置"
                }
            }
        };
    }

    /// <summary>
    /// Resolves a dotted key by walking fields with reflection, starting at currentLanguageData.
    /// Example: ui.buttons.next reads .ui, then .buttons, then .next. Segments must match field
    /// names exactly, including case, as in ui.Configuration.GPU. A null data object, fewer than
    /// two segments, a missing field, a null step, an empty result or any exception all fall back
    /// to GetDefaultChineseText.
    /// </summary>
    public string GetLocalizedValue(string key)
    {
        if (currentLanguageData == null)
        {
            return GetDefaultChineseText(key);
        }

        try
        {
            // The two language-name keys are answered directly, using the built-in names when the
            // file leaves them null.
            if (key == "ui.language.zhCN" || key == "ui.language.enUS")
            {
                if (currentLanguageData?.ui?.language == null)
                    return GetDefaultChineseText(key);

                if (key == "ui.language.zhCN")
                    return currentLanguageData.ui.language.zhCN ?? "简体中文";
                else if (key == "ui.language.enUS")
                    return currentLanguageData.ui.language.enUS ?? "English";
            }

            string[] keyParts = key.Split('.');

            if (keyParts.Length < 2)
                return GetDefaultChineseText(key);

            object current = currentLanguageData;

            foreach (var part in keyParts)
            {
                // GetField without binding flags finds only public fields, so properties and
                // non-public fields in the data classes cannot be reached by key.
                var field = current.GetType().GetField(part);
                if (field == null)
                {
                    return GetDefaultChineseText(key);
                }

                current = field.GetValue(current);
                if (current == null)
                {
                    return GetDefaultChineseText(key);
                }
            }

            // The final value goes through ToString. A key that stops at a section, such as
            // ui.buttons, therefore returns that object's ToString text rather than falling back.
            string result = current?.ToString() ?? "EMPTY: " + key;

            if (string.IsNullOrEmpty(result) || result.StartsWith("EMPTY:"))
            {
                return GetDefaultChineseText(key);
            }

            return result;
        }
        catch (System.Exception)
        {
            return GetDefaultChineseText(key);
        }
    }

    /// <summary>
    /// Last-resort table keyed by the full dotted path. It mirrors CreateDefaultLanguageData.
    /// </summary>
    private string GetDefaultChineseText(string key)
    {
        switch (key)
        {
            // UIData - buttons
            case "ui.buttons.start_opentrack": return "启动OpenTrack UDP";
            case "ui.buttons.stop_opentrack": return "停止OpenTrack UDP";
            case "ui.buttons.calibration": return "开始校准";
            case "ui.buttons.recalibration": return "重新校准";
            case "ui.buttons.calibrated": return "已校准";
            case "ui.buttons.calibrating": return "校准中...";
            case "ui.buttons.user_guide": return "使用指南";
            case "ui.buttons.quick_start": return "快速上手";
            case "ui.buttons.basic_settings": return "基础设置";
            case "ui.buttons.configure_your_glasses": return "配置您的眼镜";
            case "ui.buttons.restore_default": return "恢复默认";
            case "ui.buttons.next": return "下一步";
            case "ui.buttons.end_tutorial": return "结束教程";
            case "ui.buttons.get_started": return "开始使用";
            case "ui.buttons.returnBtn": return "返回";
            case "ui.buttons.continue_using": return "继续使用";

            // DeviceInfoData
            case "ui.device_info.device_name": return "{0}";
            case "ui.device_info.disconnected_prompt": return "请连接眼镜";
            case "ui.device_info.connected_prompt": return "戴上眼镜。按开始校准，连接之后保持静止，等待3秒完成校准";
            case "ui.device_info.connected": return "<color=green>已连接</color>";
            case "ui.device_info.disconnected": return "<color=red>未连接</color>";
            case "ui.device_info.waiting_for_connection": return "等待眼镜接入...";
            case "ui.device_info.device_not_connected_title": return "设备未连接";
            case "ui.device_info.device_not_connected_message": return "请先连接眼镜设备，然后再进行基础设置。";

            // UIData - network
            case "ui.network.ip_address": return "IP地址";
            case "ui.network.port": return "端口";
            case "ui.network.x_axis": return "发送X轴数据";
            case "ui.network.y_axis": return "发送Y轴数据";
            case "ui.network.z_axis": return "发送Z轴数据";

            // UIData - axis
            case "ui.axis.x_axis": return "X轴数据";
            case "ui.axis.y_axis": return "Y轴数据";
            case "ui.axis.z_axis": return "Z轴数据";

            // UIData - title
            case "ui.title.app_name_text": return "VIZO应用程序";
            case "ui.title.output_btn_settings": return "输出设置";
            case "ui.title.display_btn_settings": return "显示设置";
            case "ui.title.output_settings": return "OpenTrack UDP输出设置";
            case "ui.title.port": return "端口";
            case "ui.title.raw_data": return "原始数据";
            case "ui.title.to_opentrack": return "发送到OpenTrack数据";
            case "ui.title.basic_settings": return "基础设置";

            // UIData - language
            case "ui.language.zhCN": return "简体中文";
            case "ui.language.enUS": return "English";

            // UIData - display_settings
            case "ui.display_settings.title": return "显示设置";
            case "ui.display_settings.computer_resolution": return "电脑分辨率";
            case "ui.display_settings.computer_res_w": return "宽度";
            case "ui.display_settings.computer_res_h": return "高度";
            case "ui.display_settings.device_resolution": return "眼镜分辨率";
            case "ui.display_settings.device_res_w": return "宽度";
            case "ui.display_settings.device_res_h": return "高度";
            case "ui.display_settings.lens_curvature": return "眼镜视图圆角";
            case "ui.display_settings.lens_left": return "左边";
            case "ui.display_settings.lens_right": return "右边";
            case "ui.display_settings.fov_title": return "眼镜视图广角";
            case "ui.display_settings.fov": return "FOV";
            case "ui.display_settings.save": return "保存";
            case "ui.display_settings.reset": return "恢复默认设置";

            // UIData - message
            case "ui.message.steam_and_steamVR_not_installed_title": return "Steam 和 SteamVR 均未安装";
            case "ui.message.steam_and_steamVR_not_installed": return "需要安装 Steam 和 SteamVR\n\n安装步骤:\n1. 首先安装 Steam 客户端:\n   访问 https://store.steampowered.com/about/\n   下载并安装 Steam\n\n2. 安装 SteamVR:\n   - 启动 Steam 客户端\n   - 在库中找到 \"SteamVR\" 工具\n   - 点击安装\n   - 安装完成后重启此应用";
            case "ui.message.steamVR_not_installed_title": return "SteamVR 未安装";
            case "ui.message.steamVR_not_installed": return "需要安装 SteamVR\n\n安装步骤:\n1. 启动 Steam 客户端\n2. 在库中找到 \"SteamVR\" 工具\n3. 点击安装\n4. 安装完成后重启此应用\n\n注意: SteamVR 是免费工具，需在 Steam 中搜索安装";
            case "ui.message.steamVR_folder_exists_title": return "需要安装 Steam";
            case "ui.message.steamVR_folder_exists": return "Steam 未安装但检测到 SteamVR\n\n请先安装 Steam 客户端:\n访问 https://store.steampowered.com/about/\n下载并安装 Steam";

            // UIData - steps
            case "ui.steps.steps1_title": return "连接设备";
            case "ui.steps.steps1_des": return "请使用 全功能Type-C 线连接至电脑的独立显卡。若显卡无 Type-C 接口，请使用 DP 转 USB-C 转接线，DP 端接显卡，双USB 端接电脑USB口。";
            case "ui.steps.steps2_title": return "长按眼镜右侧镜腿的电源键开机";
            case "ui.steps.steps2_des": return "请确保眼镜已处于通电状态";
            case "ui.steps.steps3_title": return "长按眼镜右侧镜腿的\"-\"键切换为3D";
            case "ui.steps.steps3_des": return "如果有需要您可以再次长按\"-\"键切换为2D";
            case "ui.steps.steps4_title": return "单击电源键可以切换音量/亮度控制";
            case "ui.steps.steps4_des": return "使用\"+/-\"按键可以控制音量/亮度大小变化";

            // UIData - Configuration
            case "ui.Configuration.operating_environment": return "运行环境检测";
            case "ui.Configuration.configuration_requirements": return "配置要求";
            case "ui.Configuration.GPU": return "显卡";
            case "ui.Configuration.CPU": return "CPU";
            case "ui.Configuration.Memory": return "内存";
            case "ui.Configuration.operating_system": return "操作系统";
            case "ui.Configuration.environment_success": return "您的电脑配置能够流畅使用";
            case "ui.Configuration.CheckGpu": return "检测到您的显卡配置太低\n";
            case "ui.Configuration.CheckCpu": return "检测到您的CPU配置太低\n";
            case "ui.Configuration.CheckMemory": return "检测到您的内存配置太低\n";
            case "ui.Configuration.CheckSystem": return "检测到您的系统版本太低\n";
            case "ui.Configuration.CheckTips": return "可能影响体验\n";
            case "ui.Configuration.CheckSteam": return "检测到您未安装Steam,\n";
            case "ui.Configuration.CheckSteamVR": return "检测到您未安装SteamVR\n";
            case "ui.Configuration.information_not_found": return "未找到 {0} 安装信息";
            case "ui.Configuration.installed": return "已安装";
            case "ui.Configuration.if_not_installed": return "若未安装";
            case "ui.Configuration.not_installed_steam": return "请打开官网Steam进行安装";
            case "ui.Configuration.not_installed_steamVR": return "请先安装Steam,在Steam应用商店中搜索Steam VR进行安装";
            case "ui.Configuration.if_installed": return "若已安装";
            case "ui.Configuration.scan_again": return "请点击重新监测再次扫描";
            case "ui.Configuration.recheck": return "重新检测";
            case "ui.Configuration.checking": return "检测中...";
            case "ui.Configuration.recommended_configuration": return "推荐配置";
            case "ui.Configuration.minimum_configuration": return "最低配置";

            // An unknown key comes back unchanged, so a missing entry shows as the raw key
            // wherever the text is displayed.
            default: return key;
        }
    }

    public string CurrentLanguage => currentLanguageCode;

    public List<LanguageInfo> AvailableLanguages => availableLanguages;

    private Coroutine _loadCoroutine;
    private Coroutine _invokeCoroutine;

    /// <summary>
    /// Runs from the quit manager and again from OnDestroy. Each run stops this object's
    /// coroutines, which drops any pending OnLanguageChanged, then resaves the current code and
    /// clears all subscribers. Exceptions are swallowed so shutdown carries on.
    /// </summary>
    private void Cleanup()
    {
        Log("LocalizationSystem 执行清理操作");
        
        StopAllCoroutines();

        try
        {
            if (!string.IsNullOrEmpty(currentLanguageCode))
            {
                PlayerPrefs.SetString("selected_language", currentLanguageCode);
                PlayerPrefs.Save();
                Log($"清理时保存语言: {currentLanguageCode}");
            }
            
            OnLanguageChanged = null;
        }
        catch
        {
        }
    }

    private void OnDestroy()
    {
        // A copy that destroyed itself in Awake loaded no language, so it saves none.
        if (Instance != this) return;

        Cleanup();

        // The quit manager is checked for null before unregistering, since it may be unavailable
        // at this point.
        if (ApplicationQuitManager.Instance != null)
        {
            ApplicationQuitManager.Instance.UnregisterCleanupAction(Cleanup);
        }

        if (Instance == this)
        {
            Instance = null;
        }
    }
}
