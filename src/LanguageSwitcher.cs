/*
 * Serializable classes mirror a nested localization document: a language name and code at the top,
 * then a ui tree of string groups. LanguageSwitcher fills a TextMeshPro dropdown from
 * LocalizationSystem and keeps it in step with the active language. Start registers Cleanup with
 * ApplicationQuitManager, then a coroutine waits up to five seconds for LocalizationSystem. It
 * fills the options, selects the current language and subscribes to both the dropdown and the
 * system. A user pick goes out through LoadLanguage, and a system change comes back to reselect
 * the entry without notifications. Cleanup runs on quit and on destroy, stopping the coroutine and
 * removing the listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using TMPro;

// 内层类：language对象
[Serializable]
public class LanguageData
{
    public string zhCN;
    public string enUS;
}

// 内层类：device_info对象
[Serializable]
public class DeviceInfoData
{
    public string device_name;
    public string disconnected_prompt;
    public string connected_prompt;
    public string connected;
    public string disconnected;
    public string waiting_for_connection;
    public string device_not_connected_title;
    public string device_not_connected_message;
}


// 内层类1：buttons对象的完整映射
[Serializable]
public class ButtonsData
{
    public string start_opentrack;
    public string stop_opentrack;
    public string calibration;
    public string recalibration;
    public string calibrated;
    public string calibrating;
    public string user_guide;
    public string quick_start;
    public string basic_settings;
    public string configure_your_glasses;
    public string restore_default;
    public string next;
    public string end_tutorial;
    public string get_started;
    public string returnBtn;
    public string continue_using;
}

// 内层类2：Network对象的完整映射
[Serializable]
public class NetworkData
{
    public string ip_address;
    public string port;
    public string x_axis;
    public string y_axis;
    public string z_axis;
}

// 内层类3：axis对象的完整映射
[Serializable]
public class AxisData
{
    public string x_axis;
    public string y_axis;
    public string z_axis;
}

// 内层类4：title对象（数据页面的标题区域）
[Serializable]
public class DataDisplayData
{
    public string app_name_text;
    public string output_btn_settings;
    public string display_btn_settings;
    public string output_settings;
    public string port;
    public string raw_data;
    public string to_opentrack;
    public string basic_settings;
}

// 内层类5：display_settings对象
[Serializable]
public class DisplaySettingsData
{
    public string title;
    public string computer_resolution;
    public string computer_res_w;
    public string computer_res_h;
    public string device_resolution;
    public string device_res_w;
    public string device_res_h;
    public string lens_curvature;
    public string lens_left;
    public string lens_right;
    public string fov_title;
    public string fov;
    public string save;
    public string reset;
}

// 内层类6：message对象
[Serializable]
public class MessageData
{
    public string steam_and_steamVR_not_installed_title;
    public string steam_and_steamVR_not_installed;
    public string steamVR_not_installed_title;
    public string steamVR_not_installed;
    public string steamVR_folder_exists_title;
    public string steamVR_folder_exists;
}

// 内层类7：steps对象
[Serializable]
public class StepsData
{
    public string steps1_title;
    public string steps1_des;
    public string steps2_title;
    public string steps2_des;
    public string steps3_title;
    public string steps3_des;
    public string steps4_title;
    public string steps4_des;
}

// 内层类8：Configuration对象
[Serializable]
public class ConfigurationData
{
    public string operating_environment;
    public string configuration_requirements;
    public string GPU;
    public string CPU;
    public string Memory;
    public string operating_system;
    public string environment_success;
    public string CheckGpu;
    public string CheckCpu;
    public string CheckMemory;
    public string CheckSystem;
    public string CheckTips;
    public string CheckSteam;
    public string CheckSteamVR;
    public string information_not_found;
    public string installed;
    public string if_not_installed;
    public string not_installed_steam;
    public string not_installed_steamVR;
    public string if_installed;
    public string scan_again;
    public string recheck;
    public string checking;
    public string recommended_configuration;
    public string minimum_configuration;
}

// 顶层类：ui对象
[Serializable]
public class UIData
{
    /// <summary>
    /// Unity's serializer matches fields by name, so each field must carry its source key. That is
    /// why the DataDisplayData group sits under "title" and ConfigurationData under the capitalized
    /// "Configuration"; renaming either field breaks the mapping.
    /// </summary>
    public DeviceInfoData device_info;
    public ButtonsData buttons;        // 内层类1
    public NetworkData network;        // 内层类2
    public AxisData axis;              // 内层类3
    public DataDisplayData title;      // 内层类4
    public LanguageData language;
    public DisplaySettingsData display_settings; // 内层类5
    public MessageData message;        // 内层类6
    public StepsData steps;            // 内层类7
    public ConfigurationData Configuration; // 内层类8
}

// 顶层类：整个JSON结构
[Serializable]
public class LocalizationData
{
    public string language;     // 顶层字段
    public string language_code; // 顶层字段
    public UIData ui;           // 嵌套顶层类
}

public class LanguageSwitcher : MonoBehaviour
{
    /// <summary>
    /// This field is required. If it is unassigned, InitializeDropdown stops before the coroutine,
    /// so isInitialized stays false and neither language handler ever acts.
    /// </summary>
    [SerializeField] private TMP_Dropdown languageDropdown;
    /// <summary>
    /// This font is optional; when it is null, the dropdown keeps the fonts it already has.
    /// </summary>
    [SerializeField] private TMP_FontAsset chineseFont;
    
    // 初始化完成标志
    private bool isInitialized = false;
    
    // 用于跟踪当前下拉菜单选中的语言
    private int currentSelectedIndex = 0;
    
    // 防止重复处理
    private bool _isChangingLanguage = false;
    
    // 对协程的引用
    private Coroutine _initCoroutine;
    
    // 调试日志
    private void Log(string message)
    {
    }
    
    /// <summary>
    /// Cleanup is registered before any other setup, so it is known to the quit manager even when
    /// the dropdown is missing. Instance is dereferenced here without a null check, so the quit
    /// manager must already exist.
    /// </summary>
    private void Start()
    {
        ApplicationQuitManager.Instance.RegisterCleanupAction(Cleanup);
        
        InitializeDropdown();
    }
    
    // 初始化下拉菜单
    private void InitializeDropdown()
    {
        if (languageDropdown == null)
        {
            Debug.LogError("语言下拉框未分配！");
            return;
        }
        
        // 1. 设置下拉菜单字体
        SetupDropdownFonts();
        
        // 2. 启动初始化协程
        if (_initCoroutine != null)
        {
            // A second start would otherwise leave two coroutines clearing and refilling the same
            // dropdown.
            StopCoroutine(_initCoroutine);
        }
        _initCoroutine = StartCoroutine(InitializeDropdownCoroutine());
    }
    
    // 设置下拉菜单字体
    private void SetupDropdownFonts()
    {
        if (chineseFont != null)
        {
            ApplyFontToDropdown(chineseFont);
        }
    }
    
    // 应用字体到下拉菜单
    private void ApplyFontToDropdown(TMP_FontAsset font)
    {
        // Each target is null-checked separately, because a dropdown may lack a caption or item
        // text.
        if (font == null) return;
        
        // 设置主文本字体
        if (languageDropdown.captionText != null)
        {
            languageDropdown.captionText.font = font;
        }
        
        // 设置选项文本字体
        if (languageDropdown.itemText != null)
        {
            languageDropdown.itemText.font = font;
        }
        
        // 设置下拉列表模板中的文本字体
        Transform template = languageDropdown.transform.Find("Template");
        if (template != null)
        {
            // The dropdown template is normally inactive, so passing true is needed to reach its
            // texts. Setting the font there also affects the items built from it when the list
            // opens.
            TextMeshProUGUI[] templateTexts = template.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI text in templateTexts)
            {
                text.font = font;
            }
        }
    }
    
    // 初始化逻辑的独立协程
    private System.Collections.IEnumerator InitializeDropdownCoroutine()
    {
        // A quit may already be under way when Start runs, and then nothing is set up.
        if (ApplicationQuitManager.Instance.IsQuitting)
        {
            yield break;
        }
        
        // 等待LocalizationSystem初始化完成，带超时机制
        float waitStartTime = Time.time;
        // The loop polls once per frame. Time.time is scaled game time, so the five-second limit
        // counts scaled seconds. On timeout or quit, the coroutine ends with no options, no
        // listeners and isInitialized still false.
        while (LocalizationSystem.Instance == null || !LocalizationSystem.Instance.IsInitialized)
        {
            // 退出条件：应用正在退出或等待超时
            if (ApplicationQuitManager.Instance.IsQuitting || 
                Time.time - waitStartTime > 5.0f)
            {
                Log("初始化超时或应用正在退出");
                yield break;
            }
            yield return null;
        }
        
        // 再次检查
        if (ApplicationQuitManager.Instance.IsQuitting || LocalizationSystem.Instance == null)
        {
            yield break;
        }
        
        // 清空并填充下拉菜单
        if (languageDropdown != null)
        {
            // 先清空所有监听器和选项
            languageDropdown.onValueChanged.RemoveAllListeners();
            // Clearing first keeps a repeated initialization from doubling the options or
            // listeners. RemoveAllListeners drops only listeners added from script.
            languageDropdown.ClearOptions();
            
            // 添加语言选项
            List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
            
            foreach (LocalizationSystem.LanguageInfo lang in LocalizationSystem.Instance.AvailableLanguages)
            {
                // Options are added in AvailableLanguages order, so a dropdown index equals a list
                // index. OnLanguageChanged, OnSystemLanguageChanged and both refresh methods rely
                // on that.
                options.Add(new TMP_Dropdown.OptionData(lang.language));
                Log($"添加选项: {lang.language_code} -> {lang.language}");
            }
            
            languageDropdown.AddOptions(options);
            
            // 设置当前语言
            string currentLangCode = LocalizationSystem.Instance.CurrentLanguage;
            // For example, with languages [zhCN, enUS] and a current code of "enUS", FindIndex
            // returns 1 and entry 1 is selected. An unknown code returns -1 and falls to the else
            // branch.
            int currentIndex = LocalizationSystem.Instance.AvailableLanguages.FindIndex(
                lang => lang.language_code == currentLangCode);
            
            if (currentIndex >= 0)
            {
                // 使用SetValueWithoutNotify而不是直接设置value，避免触发事件
                languageDropdown.SetValueWithoutNotify(currentIndex);
                // currentSelectedIndex mirrors the dropdown value, so later syncs can tell whether
                // the selection must move.
                currentSelectedIndex = currentIndex;
                Log($"初始化选中项: {currentIndex} ({currentLangCode})");
            }
            else
            {
                // 如果找不到当前语言，默认选择第一个
                languageDropdown.SetValueWithoutNotify(0);
                currentSelectedIndex = 0;
            }
            
            // 手动添加事件监听，确保不会重复添加
            languageDropdown.onValueChanged.AddListener(OnLanguageChanged);
        }
        
        // 监听语言变更事件，以便同步更新下拉菜单
        if (LocalizationSystem.Instance != null)
        {
            // 先移除可能已存在的监听器，然后再添加
            LocalizationSystem.Instance.OnLanguageChanged -= OnSystemLanguageChanged;
            // Removing first keeps the handler subscribed once across reinitializations; removing
            // a handler that is not subscribed has no effect.
            LocalizationSystem.Instance.OnLanguageChanged += OnSystemLanguageChanged;
        }
        
        // This is set last, so both handlers ignore events until options and subscriptions are
        // complete.
        isInitialized = true;
        Log("下拉菜单初始化完成");
    }
    
    private void OnLanguageChanged(int index)
    {
        // The guards drop events during a quit, during a change this handler started, before setup
        // finishes, or once the system is gone.
        if (ApplicationQuitManager.Instance.IsQuitting || _isChangingLanguage || !isInitialized || LocalizationSystem.Instance == null)
        {
            return;
        }
        
        // Indices outside the language list are ignored, and then the stored index is left
        // unchanged.
        if (index >= 0 && index < LocalizationSystem.Instance.AvailableLanguages.Count)
        {
            // While this flag is true, OnSystemLanguageChanged returns at once. If LoadLanguage
            // raises its event before returning, the dropdown is not resynced against itself.
            _isChangingLanguage = true;
            
            // 获取选中的语言代码
            string langCode = LocalizationSystem.Instance.AvailableLanguages[index].language_code;
            string langName = LocalizationSystem.Instance.AvailableLanguages[index].language;
            Log($"用户切换到语言: {langName}");
            
            // 记录当前选中项
            currentSelectedIndex = index;
            
            // 直接加载语言，系统会自动触发OnLanguageChanged事件
            LocalizationSystem.Instance.LoadLanguage(langCode);
            
            // The flag is cleared only after LoadLanguage returns, so the guard covers the whole
            // load.
            _isChangingLanguage = false;
        }
    }
    
    // 监听系统语言变更事件，确保下拉菜单状态与系统一致
    private void OnSystemLanguageChanged()
    {
        // Changes this class triggered itself are skipped through _isChangingLanguage; only
        // outside changes resync the dropdown.
        if (ApplicationQuitManager.Instance.IsQuitting || !isInitialized || languageDropdown == null || _isChangingLanguage)
        {
            return;
        }
        
        Log("系统语言已变更，更新下拉菜单");
        
        // 确保选中项与当前语言一致（避免触发事件）
        string currentLangCode = LocalizationSystem.Instance.CurrentLanguage;
        // The code is looked up in the same list that built the options, so the index found is
        // also the dropdown entry.
        int currentLangIndex = LocalizationSystem.Instance.AvailableLanguages.FindIndex(
            lang => lang.language_code == currentLangCode);
        
        // If the current code is not in the list, the dropdown keeps whatever it shows.
        if (currentLangIndex >= 0)
        {
            // 更新下拉菜单中的选项显示
            UpdateDropdownOptions();
            
            // 只有在当前选中项不是正确的语言时才更新
            // 临时移除事件监听器，避免循环触发
            if (currentLangIndex != currentSelectedIndex)
            {
                languageDropdown.onValueChanged.RemoveListener(OnLanguageChanged);
                languageDropdown.SetValueWithoutNotify(currentLangIndex);
                languageDropdown.onValueChanged.AddListener(OnLanguageChanged);
                
                // The stored index is updated only after the value is set, so it keeps matching
                // the dropdown.
                currentSelectedIndex = currentLangIndex;
                Log($"更新下拉菜单选中项: {currentLangIndex} ({currentLangCode})");
            }
            
            // 强制更新下拉菜单的显示（这一步非常重要！）
            ForceRefreshDropdownDisplay();
        }
    }
    
    // 强制刷新下拉菜单显示
    private void ForceRefreshDropdownDisplay()
    {
        // 临时切换到另一个选项然后再切换回去，强制更新显示
        int originalIndex = currentSelectedIndex;
        
        // 选择一个不同的索引（循环切换）
        if (originalIndex == 0 && languageDropdown.options.Count > 1)
        {
            // The value is set without notification, so the refresh never reaches
            // OnLanguageChanged and loads no other language.
            languageDropdown.SetValueWithoutNotify(1);
            // The second call returns the value to the stored entry. The net selection is
            // unchanged, and no listener fires.
            languageDropdown.SetValueWithoutNotify(originalIndex);
        }
        else if (languageDropdown.options.Count > 0)
        {
            // With originalIndex 2, the value goes 2 -> 0 -> 2; with originalIndex 0 and a single
            // option it goes 0 -> 0, which may not redraw, so the caption is set by hand below.
            languageDropdown.SetValueWithoutNotify(0);
            languageDropdown.SetValueWithoutNotify(originalIndex);
        }
        
        // 确保显示文本是当前语言
        if (languageDropdown.captionText != null && 
            currentSelectedIndex >= 0 && 
            currentSelectedIndex < LocalizationSystem.Instance.AvailableLanguages.Count)
        {
            // Instance is not null-checked here, so this method relies on being reached only while
            // LocalizationSystem exists.
            List<LocalizationSystem.LanguageInfo> availableLanguages = LocalizationSystem.Instance.AvailableLanguages;
            // Writing the caption directly guarantees the shown name even when the two value
            // changes above do not redraw.
            languageDropdown.captionText.text = availableLanguages[currentSelectedIndex].language;
        }
    }
    
    // 更新下拉菜单选项文字
    private void UpdateDropdownOptions()
    {
        if (languageDropdown == null || LocalizationSystem.Instance == null)
        {
            return;
        }
        
        Log("更新下拉菜单选项文字");
        
        List<LocalizationSystem.LanguageInfo> availableLanguages = LocalizationSystem.Instance.AvailableLanguages;
        
        // 只更新现有选项的文字，避免添加/移除选项
        for (int i = 0; i < Mathf.Min(languageDropdown.options.Count, availableLanguages.Count); i++)
        {
            if (i < availableLanguages.Count)
            {
                languageDropdown.options[i].text = availableLanguages[i].language;
                Log($"选项 {i} 更新为: {availableLanguages[i].language}");
            }
        }
        
        // 更新显示文字
        if (languageDropdown.captionText != null && 
            currentSelectedIndex >= 0 && 
            currentSelectedIndex < availableLanguages.Count)
        {
            // The caption is rewritten as well, because editing an option's text does not refresh
            // the label already shown.
            languageDropdown.captionText.text = availableLanguages[currentSelectedIndex].language;
        }
    }
    
    // 资源清理方法
    private void Cleanup()
    {
        // Cleanup can run twice, from the quit manager and from OnDestroy. Each step tolerates a
        // repeat: the coroutine reference is nulled, and removing absent listeners has no effect.
        Log("执行清理操作");
        
        // 停止任何正在运行的协程
        if (_initCoroutine != null)
        {
            // Stopping the wait keeps a late-finishing coroutine from subscribing after cleanup.
            StopCoroutine(_initCoroutine);
            _initCoroutine = null;
        }
        
        try
        {
            // 移除UI事件监听
            if (languageDropdown != null)
            {
                // This strips every script-added dropdown listener, including OnLanguageChanged.
                languageDropdown.onValueChanged.RemoveAllListeners();
            }
            
            // 移除语言系统事件监听
            if (LocalizationSystem.Instance != null)
            {
                // Unsubscribing stops the system from calling into this component once it is being
                // torn down.
                LocalizationSystem.Instance.OnLanguageChanged -= OnSystemLanguageChanged;
            }
        }
        catch (System.Exception)
        {
            // 忽略清理过程中的所有异常
        }
    }
    
    // 确保在组件销毁时也调用清理方法
    private void OnDestroy()
    {
        // Cleanup runs here as well, because a destroy can happen without an application quit.
        Cleanup();
        
        // 从应用退出管理器中移除
        if (ApplicationQuitManager.Instance != null)
        {
            // The quit manager is null-checked here, unlike in Start, since it may already be gone
            // during shutdown.
            ApplicationQuitManager.Instance.UnregisterCleanupAction(Cleanup);
        }
    }
}
