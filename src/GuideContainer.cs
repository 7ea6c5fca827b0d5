/*
 * Fills the titles, descriptions and button labels of four tutorial steps with text from
 * LocalizationSystem and refreshes them whenever its OnLanguageChanged event fires.
 * LocalizationSystem.Instance may not exist yet, so binding is tried in OnEnable and again from a
 * coroutine started in Start that polls each frame for up to five seconds. _isEventBound keeps the
 * handler attached at most once. Cleanup is registered with ApplicationQuitManager and also called
 * from OnDestroy; it stops the wait coroutine and detaches the handler.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GuideContainer : MonoBehaviour
{
    #region 步骤1
    [Header("步骤1")]
    public Text steps1_title;
    public Text steps1_des;
    public Button steps1_next;
    public Button steps1_end_tutorial;
    #endregion

    #region 步骤2
    [Header("步骤2")]
    public Text steps2_title;
    public Text steps2_des;
    public Button steps2_next;
    public Button steps2_end_tutorial;
    #endregion

    #region 步骤3
    [Header("步骤3")]
    public Text steps3_title;
    public Text steps3_des;
    public Button steps3_next;
    public Button steps3_end_tutorial;
    #endregion

    #region 步骤4
    [Header("步骤4")]
    public Text steps4_title;
    public Text steps4_des;
    public Button steps4_next;
    public Button steps4_end_tutorial;
    #endregion

    #region 固定键
    /// <summary>
    /// Keys passed to GetLocalizedValue. Each step has its own title and description key, while all
    /// four next buttons share one key and all four end buttons share another.
    /// </summary>
    private readonly string _keySteps1Title = "ui.steps.steps1_title";
    private readonly string _keySteps1Des = "ui.steps.steps1_des";
    private readonly string _keySteps2Title = "ui.steps.steps2_title";
    private readonly string _keySteps2Des = "ui.steps.steps2_des";
    private readonly string _keySteps3Title = "ui.steps.steps3_title";
    private readonly string _keySteps3Des = "ui.steps.steps3_des";
    private readonly string _keySteps4Title = "ui.steps.steps4_title";
    private readonly string _keySteps4Des = "ui.steps.steps4_des";
    private readonly string _keyNextBtn = "ui.buttons.next";
    private readonly string _keyEndTutorialBtn = "ui.buttons.end_tutorial";
    #endregion

    #region 私有辅助变量
    /// <summary>
    /// True while UpdateGuideTexts is attached to OnLanguageChanged. It lets OnEnable, the wait
    /// coroutine and repeated disables run in any order without attaching twice or detaching what
    /// was never attached.
    /// </summary>
    private bool _isEventBound;
    private Coroutine _waitCoroutine;
    #endregion
    #region Unity生命周期
    /// <summary>
    /// Unity runs OnEnable before Start, so on first activation a bind has already been tried; the
    /// coroutine started here covers the case where the localization instance was still null.
    /// </summary>
    private void Start()
    {
        // 注册到退出管理器
        ApplicationQuitManager.Instance.RegisterCleanupAction(Cleanup);
        
        // 启动协程等待LocalizationSystem确保初始化
        _waitCoroutine = StartCoroutine(WaitForLocalizationSystemThenBind());
        
        // 初始刷新所有多语言文本
        UpdateGuideTexts();
    }

    private void OnEnable()
    {
        // 每次激活时重新绑定事件，确保生效
        BindLanguageEvent();
        // Refreshing on each activation catches up on language changes made while the object was
        // disabled and no handler was attached.
        UpdateGuideTexts();
    }

    private void OnDisable()
    {
        // 解绑
        UnbindLanguageEvent();
    }
    #endregion

    #region 核心初始化
    /// <summary>
    /// 等待LocalizationSystem初始化完成后再绑定事件（最稳方式）
    /// </summary>
    private IEnumerator WaitForLocalizationSystemThenBind()
    {
        if (ApplicationQuitManager.Instance.IsQuitting) yield break;
        
        // 兜底：最多等待5秒，避免极端情况下阻塞
        float startTime = Time.time;
        // Polls once per frame. The five-second limit is measured with Time.time, which is scaled
        // game time. On timeout nothing is bound, and a later OnEnable or RefreshGuideTexts is
        // what sets the text.
        while (LocalizationSystem.Instance == null)
        {
            if (ApplicationQuitManager.Instance.IsQuitting || Time.time - startTime > 5f)
            {
                Debug.LogWarning("[GuideContainer] 等待LocalizationSystem超时或应用退出");
                yield break;
            }
            yield return null; // 等待1帧
        }

        // 实例就绪后绑定事件
        BindLanguageEvent();
        // Needed because the refreshes from OnEnable and Start return early while the instance is
        // still null.
        UpdateGuideTexts(); // 初始化时再刷新一次
        Debug.Log("[GuideContainer] 等待LocalizationSystem完成后绑定事件成功");
    }

    /// <summary>
    /// 安全绑定语言切换事件（避免重复绑定，且检查应用状态）
    /// </summary>
    private void BindLanguageEvent()
    {
        if (LocalizationSystem.Instance != null && !_isEventBound && !ApplicationQuitManager.Instance.IsQuitting)
        {
            // 先解绑再绑定，防止重复监听
            LocalizationSystem.Instance.OnLanguageChanged -= UpdateGuideTexts;
            // Removing first does nothing when not subscribed and keeps a single subscription
            // should the flag and the event's handler list disagree.
            LocalizationSystem.Instance.OnLanguageChanged += UpdateGuideTexts;
            _isEventBound = true;
            Debug.Log("[GuideContainer] 语言切换事件绑定成功");
        }
    }

    /// <summary>
    /// 解绑语言切换事件（防止内存泄漏）
    /// </summary>
    private void UnbindLanguageEvent()
    {
        // Quitting is not checked here, so the handler is still detached during quit.
        if (LocalizationSystem.Instance != null && _isEventBound)
        {
            LocalizationSystem.Instance.OnLanguageChanged -= UpdateGuideTexts;
            _isEventBound = false;
            Debug.Log("[GuideContainer] 语言切换事件解绑成功");
        }
    }
    #endregion

    #region 核心方法：更新引导界面多语言文本
    private void UpdateGuideTexts()
    {
        // Each label is handled separately: a missing component or an empty value affects only
        // that label, and the other fifteen are still set.
        if (ApplicationQuitManager.Instance.IsQuitting) return;
        
        // 兜底：实例未初始化直接返回
        if (LocalizationSystem.Instance == null)
        {
            Debug.LogWarning("[GuideContainer] LocalizationSystem 实例未找到！跳过文本更新");
            return;
        }

        // 步骤1
        SetTextIfNotNull(steps1_title, _keySteps1Title);
        SetTextIfNotNull(steps1_des, _keySteps1Des);
        SetButtonTextIfNotNull(steps1_next, _keyNextBtn);
        SetButtonTextIfNotNull(steps1_end_tutorial, _keyEndTutorialBtn);

        // 步骤2
        SetTextIfNotNull(steps2_title, _keySteps2Title);
        SetTextIfNotNull(steps2_des, _keySteps2Des);
        SetButtonTextIfNotNull(steps2_next, _keyNextBtn);
        SetButtonTextIfNotNull(steps2_end_tutorial, _keyEndTutorialBtn);

        // 步骤3
        SetTextIfNotNull(steps3_title, _keySteps3Title);
        SetTextIfNotNull(steps3_des, _keySteps3Des);
        SetButtonTextIfNotNull(steps3_next, _keyNextBtn);
        SetButtonTextIfNotNull(steps3_end_tutorial, _keyEndTutorialBtn);

        // 步骤4
        SetTextIfNotNull(steps4_title, _keySteps4Title);
        SetTextIfNotNull(steps4_des, _keySteps4Des);
        SetButtonTextIfNotNull(steps4_next, _keyNextBtn);
        SetButtonTextIfNotNull(steps4_end_tutorial, _keyEndTutorialBtn);
    }

    /// <summary>
    /// 【安全赋值】适配Text（老版）和TMP_Text（新版）通用组件
    /// </summary>
    private void SetTextIfNotNull(Component textComponent, string localizationKey)
    {
        // Takes Component so that either a legacy Text or a TextMeshProUGUI can be passed. The
        // fields of this class are all Text, so they reach the first branch.
        if (textComponent == null || ApplicationQuitManager.Instance.IsQuitting)
        {
            Debug.LogWarning($"[GuideContainer] 文本组件未赋值或应用退出，键：{localizationKey}");
            return;
        }

        string localizedValue = LocalizationSystem.Instance.GetLocalizedValue(localizationKey);
        if (string.IsNullOrEmpty(localizedValue))
        {
            // A missing translation shows the key in brackets. For example, a missing
            // "ui.steps.steps1_title" displays "[ui.steps.steps1_title]" instead of a blank label.
            localizedValue = $"[{localizationKey}]";
            Debug.LogError($"[GuideContainer] 多语言值为空 - 键：{localizationKey}，使用兜底文本");
        }

        // 类型判断，自动适配Text/TMP_Text
        if (textComponent is Text legacyText)
        {
            legacyText.text = localizedValue;
            Debug.Log($"[GuideContainer] Text赋值成功 - 键：{localizationKey}，值：{localizedValue}");
        }
        else if (textComponent is TextMeshProUGUI tmpText)
        {
            tmpText.text = localizedValue;
            Debug.Log($"[GuideContainer] TMP赋值成功 - 键：{localizationKey}，值：{localizedValue}");
        }
        else
        {
            Debug.LogWarning($"[GuideContainer] 组件 {textComponent.name} 不是Text/TMP_Text类型！");
        }
    }

    /// <summary>
    /// 【安全赋值】按钮文本（自动查找子物体的Text/TMP_Text）
    /// </summary>
    private void SetButtonTextIfNotNull(Button button, string localizationKey)
    {
        if (button == null || ApplicationQuitManager.Instance.IsQuitting)
        {
            Debug.LogWarning($"[GuideContainer] Button 组件未赋值或应用退出，键：{localizationKey}");
            return;
        }

        string localizedValue = LocalizationSystem.Instance.GetLocalizedValue(localizationKey);
        if (string.IsNullOrEmpty(localizedValue))
        {
            localizedValue = $"[{localizationKey}]";
            Debug.LogError($"[GuideContainer] 按钮多语言值为空 - 键：{localizationKey}，使用兜底文本");
        }

        // 按优先级查找按钮子物体的文本组件
        var childTMP = button.GetComponentInChildren<TextMeshProUGUI>();
        // TextMeshProUGUI is searched first, so a button holding both kinds updates only its TMP
        // label. GetComponentInChildren also checks the button's own object, by default skips
        // inactive children, and returns only the first match.
        if (childTMP != null)
        {
            childTMP.text = localizedValue;
            Debug.Log($"[GuideContainer] 按钮赋值成功(TMP) - 键：{localizationKey}，值：{localizedValue}");
            return;
        }

        var childText = button.GetComponentInChildren<Text>();
        if (childText != null)
        {
            childText.text = localizedValue;
            Debug.Log($"[GuideContainer] 按钮赋值成功(Text) - 键：{localizationKey}，值：{localizedValue}");
            return;
        }

        Debug.LogWarning($"[GuideContainer] 按钮 {button.name} 下未找到 Text/TextMeshProUGUI 组件！");
    }
    #endregion

    #region 公开方法：手动刷新
    /// <summary>
    /// 手动强制刷新所有引导文本（比如外部调用）
    /// </summary>
    public void RefreshGuideTexts()
    {
        if (ApplicationQuitManager.Instance.IsQuitting) return;
        
        UpdateGuideTexts();
        Debug.Log("[GuideContainer] 手动触发文本刷新");
    }
    #endregion

    #region 清理方法
    /// <summary>
    /// 清理资源（协程、事件）
    /// </summary>
    private void Cleanup()
    {
        Debug.Log("[GuideContainer] 执行清理操作");
        
        // 停止协程
        if (_waitCoroutine != null)
        {
            // Clearing the handle makes a second Cleanup call, such as OnDestroy after the quit
            // manager has already run it, skip StopCoroutine.
            StopCoroutine(_waitCoroutine);
            _waitCoroutine = null;
        }
        
        // 解绑事件
        UnbindLanguageEvent();
    }
    #endregion
    
    #region 销毁处理
    private void OnDestroy()
    {
        // 清理资源
        Cleanup();
        
        // 注销全局清理操作
        if (ApplicationQuitManager.Instance != null)
        {
            // The null check lets destruction finish even when the quit manager has no instance.
            ApplicationQuitManager.Instance.UnregisterCleanupAction(Cleanup);
        }
        
        // 确保解绑
        UnbindLanguageEvent();
    }
    #endregion
}
