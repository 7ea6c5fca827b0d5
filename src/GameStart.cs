/*
 * Lets the user set and save the port, then switches to the Run scene. Awake reads the saved port
 * into Common.defaultPort and shows it in the input field, and the save button parses, validates
 * and stores a new value. Each save or forced switch restarts the one-second Delay coroutine held
 * in _delayCoroutine. ApplicationQuitManager's IsQuitting flag blocks new work once quitting
 * begins, and the registered Cleanup stops the coroutine and detaches the button handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class GameStart : MonoBehaviour
{
    public static GameStart instance;
    
    [SerializeField] private Text debugText;
    [SerializeField] private HidCommandSender hidCommandSender;
    [SerializeField] private Button saveBtn;
    [SerializeField] private InputField portText;

    /// <summary>
    /// Handle of the pending scene-switch coroutine, kept so a new request replaces the old wait
    /// instead of adding a second one, and so Cleanup can cancel it.
    /// </summary>
    private Coroutine _delayCoroutine;
    #region 日志工具方法
    /// <summary>
    /// 带时间戳的日志输出
    /// </summary>
    private void Log(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.Log($"[{timestamp}] {message}");
    }

    /// <summary>
    /// 带时间戳的警告日志
    /// </summary>
    private void LogWarning(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogWarning($"[{timestamp}] {message}");
    }

    /// <summary>
    /// 带时间戳的错误日志
    /// </summary>
    private void LogError(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogError($"[{timestamp}] {message}");
    }
    #endregion
    #region 生命周期方法
    /// <summary>
    /// 组件启用时注册事件
    /// </summary>
    private void OnEnable()
    {
        // Paired with the RemoveListener in OnDisable so that toggling the object does not stack
        // handlers on the button.
        saveBtn.onClick.AddListener(OnSaveHandler);
        Log("组件启用完成，事件监听器已注册");
        
        // 注册清理操作到全局退出管理器
        ApplicationQuitManager.Instance.RegisterCleanupAction(Cleanup);
    }

    /// <summary>
    /// 加载游戏配置
    /// </summary>
    private void Awake()
    {
        Log("开始加载游戏配置...");
        // Done in Awake so Common.defaultPort holds the stored port before Start logs the
        // configuration and before any save click can fall back to it.
        Common.defaultPort = ConfigLoader.Load().port;
        portText.text = Common.defaultPort.ToString();
        Log($"配置加载完成，端口号: {Common.defaultPort}");
    }

    /// <summary>
    /// 延迟切换场景的协程
    /// </summary>
    IEnumerator Delay()
    {
        // Quitting is checked both before and after the wait because it can begin during that
        // second, and the scene load must not start then.
        if (ApplicationQuitManager.Instance.IsQuitting) yield break;
        
        Log("开始延迟加载场景，1秒后切换到 Run 场景");
        yield return new WaitForSeconds(1f);
        
        if (ApplicationQuitManager.Instance.IsQuitting) yield break;
        
        Log("正在加载 Run 场景...");
        SceneManager.LoadScene("Run");
        Log("场景加载指令已发送");
    }

    /// <summary>
    /// 保存按钮点击处理方法
    /// </summary>
    private void OnSaveHandler()
    {
        if (ApplicationQuitManager.Instance.IsQuitting) return;
        
        Log("用户点击 saveBtn 按钮，开始处理配置保存");
        // Every outcome ends in the scene switch. A number that passes ValidatePort is saved and
        // becomes defaultPort. A number that fails is not saved, and the field shows the current
        // defaultPort again. Text such as "abc" sets defaultPort to 4241 without saving it, and
        // the field shows 4241.
        if (int.TryParse(portText.text, out int port))
        {
            Log($"端口输入解析成功: {port}");
            if (ConfigLoader.ValidatePort(port))
            {
                Log($"端口号 {port} 验证通过，开始保存配置");
                ConfigLoader.Save(new GameConfig { port = port });
                Common.defaultPort = port;
                Log($"配置保存成功，defaultPort 已更新为: {Common.defaultPort}");
            }
            else
            {
                LogWarning($"端口号 {port} 验证失败，恢复为默认端口: {Common.defaultPort}");
                portText.text = Common.defaultPort.ToString();
            }
        }
        else
        {
            LogError($"端口号解析失败，输入内容: {portText.text}，使用默认端口: 4241");
            Common.defaultPort = 4241;
            portText.text = Common.defaultPort.ToString();
        }
        Log("开始延迟场景切换");
        // Repeated clicks within the second restart the one-second wait instead of queuing several
        // loads of Run.
        if (_delayCoroutine != null) StopCoroutine(_delayCoroutine);
        _delayCoroutine = StartCoroutine(Delay());
    }

    /// <summary>
    /// 组件禁用时移除事件
    /// </summary>
    private void OnDisable()
    {
        saveBtn.onClick.RemoveListener(OnSaveHandler);
        Log("组件已禁用，事件监听器已移除");
    }

    /// <summary>
    /// 清理资源
    /// </summary>
    private void Cleanup()
    {
        Log("GameStart 执行清理操作");
        
        // 停止协程
        if (_delayCoroutine != null)
        {
            StopCoroutine(_delayCoroutine);
            // Clearing the handle lets a second Cleanup call see that nothing is pending.
            _delayCoroutine = null;
        }
        
        // 清理事件监听
        saveBtn.onClick.RemoveListener(OnSaveHandler);
    }

    /// <summary>
    /// 组件销毁时清理引用
    /// </summary>
    private void OnDestroy()
    {
        // Cleanup may already have run through the quit manager; repeating it here has no further
        // effect.
        Cleanup();
        
        // 注销全局清理操作
        if (ApplicationQuitManager.Instance != null)
        {
            ApplicationQuitManager.Instance.UnregisterCleanupAction(Cleanup);
        }
        
        Log("GameStart 组件已销毁");
    }
    #endregion
    #region 公共调试方法
    /// <summary>
    /// 设置调试文本内容
    /// </summary>
    public void SetDebugText(string msg)
    {
        if (ApplicationQuitManager.Instance.IsQuitting) return;
        
        Log($"设置 debugText 内容: {msg}");
        debugText.text = msg;
    }

    /// <summary>
    /// 强制切换场景
    /// </summary>
    public void ForceSwitchScene()
    {
        if (ApplicationQuitManager.Instance.IsQuitting) return;
        
        Log("强制切换场景到 Run");
        // Uses the same restart rule as OnSaveHandler, so the switch still happens after the
        // one-second wait, not at once.
        if (_delayCoroutine != null) StopCoroutine(_delayCoroutine);
        _delayCoroutine = StartCoroutine(Delay());
    }

    /// <summary>
    /// 重置端口为默认值
    /// </summary>
    public void ResetToDefaultPort()
    {
        if (ApplicationQuitManager.Instance.IsQuitting) return;
        
        Log($"重置端口为默认值: {Common.defaultPort}");
        // Only the visible field is reset; Common.defaultPort and the saved config stay as they
        // are.
        portText.text = Common.defaultPort.ToString();
        SetDebugText($"Port reset to: {Common.defaultPort}");
    }

    /// <summary>
    /// 打印当前配置状态
    /// </summary>
    public void LogCurrentConfig()
    {
        string configInfo = $"portText: {portText.text}, defaultPort: {Common.defaultPort}, Scene: {SceneManager.GetActiveScene().name}";
        Log($"当前配置状态: {configInfo}");
    }
    #endregion
    #region 初始化方法
    /// <summary>
    /// 组件启动初始化
    /// </summary>
    private void Start()
    {
        Log("GameStart Start 方法执行完成");
        LogCurrentConfig();
    }
    #endregion
}
