/*
 * Fills the labels of a recommended and minimum hardware configuration page with text from
 * LocalizationSystem. It keeps them current by subscribing UpdateConfigTexts to OnLanguageChanged
 * while the component is enabled. A quit cleanup, registered with ApplicationQuitManager in Awake
 * and also run from OnDestroy, sets a flag and unsubscribes. Once that flag is set, the enable,
 * disable and update paths return early. Both configuration columns use the same four keys, so
 * they show identical labels. The return button text goes to a TextMeshProUGUI child if one
 * exists, otherwise to a legacy Text child.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 负责处理推荐配置和最低配置页面文本的国际化
/// 管理配置标题、硬件信息标签和返回按钮等UI元素的多语言支持
/// </summary>
public class RecommendedConfiguration : MonoBehaviour
{
    #region 本地化键缓存
    // 缓存本地化键以提高性能
    private readonly string _keyRecommendTitle = "ui.Configuration.recommended_configuration";
    private readonly string _keyMinTitle = "ui.Configuration.minimum_configuration";
    private readonly string _keyGpu = "ui.Configuration.GPU";
    private readonly string _keyCpu = "ui.Configuration.CPU";
    private readonly string _keyMemory = "ui.Configuration.Memory";
    private readonly string _keyOs = "ui.Configuration.operating_system";
    private readonly string _keyReturn = "ui.buttons.returnBtn";

    #endregion

    #region UI 组件引用
    [Header("配置标题")]
    public Text recommendConfigTitle;
    public Text minConfigTitle;

    [Header("推荐配置")]
    public Text GPU;
    public Text CPU;
    public Text Memory;
    public Text OperatingSystem;

    [Header("最低配置")]
    public Text MinGPU;
    public Text MinCPU;
    public Text MinMemory;
    public Text MinOperatingSystem;

    [Header("功能按钮")]
    public Button ReturnBtn;
    #endregion

    /// <summary>
    /// Set only by OnQuitCleanup and never cleared; once true it blocks every later text update and
    /// subscription change.
    /// </summary>
    private bool _isApplicationQuitting;

    private void Awake()
    {
        // The cleanup is registered only if the quit manager exists when Awake runs; without it,
        // only OnDestroy runs the cleanup.
        if (ApplicationQuitManager.Instance != null)
        {
            ApplicationQuitManager.Instance.RegisterCleanupAction(OnQuitCleanup);
        }
    }

    private void OnQuitCleanup()
    {
        _isApplicationQuitting = true;
        if (LocalizationSystem.Instance != null)
        {
            try
            {
                // Any exception raised while unsubscribing is ignored.
                LocalizationSystem.Instance.OnLanguageChanged -= UpdateConfigTexts;
            }
            catch { }
        }
    }

    // 脚本被激活时注册语言切换监听
    private void OnEnable()
    {
        if (_isApplicationQuitting) return;

        // 立即更新一次文本
        UpdateConfigTexts();

        if (LocalizationSystem.Instance != null)
        {
            // Paired with the removal in OnDisable, so a disabled page receives no language
            // changes and each enable adds exactly one subscription.
            LocalizationSystem.Instance.OnLanguageChanged += UpdateConfigTexts;
        }
        else
        {
            Debug.LogWarning("LocalizationSystem 实例未找到！请检查是否挂载该脚本");
        }
    }

    // 脚本被禁用时注销监听
    private void OnDisable()
    {
        // After quit cleanup the handler has already been removed there, so nothing is left to do.
        if (_isApplicationQuitting) return;

        if (LocalizationSystem.Instance != null)
        {
            LocalizationSystem.Instance.OnLanguageChanged -= UpdateConfigTexts;
        }
    }

    /// <summary>
    /// 核心方法：赋值所有配置标题
    /// </summary>
    private void UpdateConfigTexts()
    {
        // Returns before touching any label if quitting or without a localization system; the
        // helpers check these conditions again per label.
        if (_isApplicationQuitting || LocalizationSystem.Instance == null) return;

        SetTextIfNotNull(recommendConfigTitle, _keyRecommendTitle);
        SetTextIfNotNull(minConfigTitle, _keyMinTitle);
        
        // 推荐配置
        SetTextIfNotNull(GPU, _keyGpu);
        SetTextIfNotNull(CPU, _keyCpu);
        SetTextIfNotNull(Memory, _keyMemory);
        SetTextIfNotNull(OperatingSystem, _keyOs);

        // 最低配置
        SetTextIfNotNull(MinGPU, _keyGpu);
        SetTextIfNotNull(MinCPU, _keyCpu);
        SetTextIfNotNull(MinMemory, _keyMemory);
        SetTextIfNotNull(MinOperatingSystem, _keyOs);

        SetButtonTextIfNotNull(ReturnBtn, _keyReturn);
    }

    /// <summary>
    /// 通用 Text 赋值工具方法
    /// </summary>
    private void SetTextIfNotNull(Text textComponent, string localizationKey)
    {
        // A null component only logs a warning; when quitting or with no localization system, the
        // label is left unchanged and nothing is logged.
        if (textComponent != null && !_isApplicationQuitting && LocalizationSystem.Instance != null)
        {
            string localizedValue = LocalizationSystem.Instance.GetLocalizedValue(localizationKey);
            textComponent.text = localizedValue;
            // As in Awake, a missing quit manager is not an error; the label is still set.
            if (ApplicationQuitManager.Instance == null || !ApplicationQuitManager.Instance.IsQuitting)
            {
                Debug.Log($"配置页面赋值成功 - 键：{localizationKey}，值：{localizedValue}");
            }
        }
        else if (textComponent == null)
        {
            Debug.LogWarning($"配置页面 Text 组件未赋值，键：{localizationKey}");
        }
    }

    /// <summary>
    /// 通用按钮文本赋值工具方法
    /// </summary>
    private void SetButtonTextIfNotNull(Button button, string localizationKey)
    {
        // Unlike SetTextIfNotNull, this also stops when the quit manager reports quitting; it does
        // not check LocalizationSystem.Instance itself and relies on UpdateConfigTexts having done
        // so.
        if (_isApplicationQuitting || (ApplicationQuitManager.Instance != null && ApplicationQuitManager.Instance.IsQuitting)) return;
        
        if (button == null)
        {
            Debug.LogWarning($"配置页面 Button 组件未赋值，键：{localizationKey}");
            return;
        }
        
        // GetComponentInChildren also searches the button's own object, and by default it skips
        // inactive children.
        TextMeshProUGUI tmpText = button.GetComponentInChildren<TextMeshProUGUI>();
        Text uiText;
        
        // A TextMeshProUGUI child takes priority; a legacy Text child is searched only when none
        // is found, and finding neither only logs a warning.
        if (tmpText != null)
        {
            string localizedValue = LocalizationSystem.Instance.GetLocalizedValue(localizationKey);
            tmpText.text = localizedValue;
            if (ApplicationQuitManager.Instance == null || !ApplicationQuitManager.Instance.IsQuitting)
            {
                Debug.Log($"配置页面按钮赋值成功 - 键：{localizationKey}，值：{localizedValue}");
            }
        }
        else if ((uiText = button.GetComponentInChildren<Text>()) != null)
        {
            string localizedValue = LocalizationSystem.Instance.GetLocalizedValue(localizationKey);
            uiText.text = localizedValue;
            if (ApplicationQuitManager.Instance == null || !ApplicationQuitManager.Instance.IsQuitting)
            {
                Debug.Log($"配置页面按钮赋值成功 - 键：{localizationKey}，值：{localizedValue}");
            }
        }
        else
        {
            Debug.LogWarning($"按钮 {button.name} 下未找到 Text/TextMeshProUGUI 组件！");
        }
    }

    /// <summary>
    /// 配置项文本赋值（如 "GPU：RTX 3060"）
    /// </summary>
    private void SetConfigLabelAndValue(Text textComponent, string labelKey, string valueKey)
    {
        if (textComponent == null || LocalizationSystem.Instance == null || _isApplicationQuitting)
            return;

        string labelText = LocalizationSystem.Instance.GetLocalizedValue(labelKey);
        string valueText = LocalizationSystem.Instance.GetLocalizedValue(valueKey);
        // A full-width colon joins the two looked-up values, so "GPU" and "RTX 3060" become
        // "GPU：RTX 3060".
        textComponent.text = $"{labelText}：{valueText}";
    }

    /// <summary>
    /// 公共方法：刷新所有配置文本
    /// </summary>
    public void RefreshConfigTexts()
    {
        // Also honours the quit manager's own flag before running the full update.
        if (_isApplicationQuitting || (ApplicationQuitManager.Instance != null && ApplicationQuitManager.Instance.IsQuitting)) return;
        
        UpdateConfigTexts();
    }

    private void OnDestroy()
    {
        // Removes the language handler even when the quit manager never ran the cleanup; setting
        // the quitting flag here also stops any further updates from this object.
        OnQuitCleanup();
    }
}
