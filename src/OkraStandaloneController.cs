/*
 * MonoBehaviour that drives a target Transform from the IMU orientation every frame. Start shuts
 * down any earlier SDK session and initializes a fresh one. Update then watches the fusion
 * initialising flag, arms an optional countdown when the flag turns off, calibrates when the
 * countdown ends, and copies each quaternion returned with OK onto target. Space triggers a manual
 * calibration, R a restart after half a second, and D a state dump to the log, while OnGUI draws a
 * status box. The SDK wrapper is static, so all of this shares its state with any other component
 * using it.
 */
using System;
using System.Collections;
using System.Threading;
using UnityEngine;

public class OkraStandaloneController : MonoBehaviour
{
    [Header("SDK设置")]
    [SerializeField] private bool _enableSdk = true;
    /// <summary>
    /// Seconds to wait after fusion initialization ends before calibrating automatically; zero or a
    /// negative value disables it.
    /// </summary>
    [SerializeField] private float _autoCalibrateDelay = 3f;

    [Header("调试")]
    [SerializeField] private bool _showDebug = true;
    [SerializeField] private bool _logEveryFrame = false;

    public Transform target;

    private bool _sdkInitialized = false;
    /// <summary>
    /// Starts true so the first frame that reports "not initialising" counts as the transition and
    /// arms the countdown.
    /// </summary>
    private bool _wasInitialising = true;
    private float _calibrationTimer = 0f;
    private int _frameCount = 0;
    private Quaternion _currentRotation = Quaternion.identity;

    void Start()
    {
        Debug.Log("=== Okra独立控制器启动 ===");

        if (!_enableSdk)
        {
            Debug.LogWarning("SDK已禁用");
            return;
        }

        ForceCleanup();
        InitializeSdk();
    }

    void ForceCleanup()
    {
        Debug.Log("执行强制清理...");
        try
        {
            OkraImuSDK.Shutdown();
            Debug.Log("SDK已关闭");
        }
        catch (Exception e)
        {
            Debug.Log($"关闭SDK时出错: {e.Message}");
        }

        StartCoroutine(DelayedInit());
    }

    System.Collections.IEnumerator DelayedInit()
    {
        yield return null;
        yield return new WaitForSeconds(0.1f);
    }

    void InitializeSdk()
    {
        Debug.Log("初始化SDK...");

        // 确保未初始化
        if (OkraImuSDK.IsInitialized)
        {
            Debug.LogWarning("SDK已经初始化，先关闭");
            OkraImuSDK.Shutdown();
            // Pauses the calling thread for 50 ms between the shutdown and the next Init.
            Thread.Sleep(50);
        }

        // 初始化
        if (!OkraImuSDK.Init())
        {
            Debug.LogError("SDK初始化失败");
            return;
        }

        _sdkInitialized = true;

        string sdkVersion = OkraImuSDK.GetSdkVersion();
        string deviceSN = OkraImuSDK.GetDeviceSN();

        Debug.Log($"SDK版本: {sdkVersion}");
        Debug.Log($"设备序列号: {deviceSN}");
        Debug.Log($"✅ {sdkVersion}SDK初始化成功");
    }

    void Update()
    {
        if (!_sdkInitialized || !_enableSdk)
            return;

        _frameCount++;
        // Read once and reused below, so the transition check and the countdown see the same value
        // in one frame.
        bool currentInitialising = OkraImuSDK.IsInitialising();

        // 检查初始化状态
        if (_wasInitialising && !currentInitialising)
        {
            Debug.Log("🎉 Fusion初始化完成!");

            if (_autoCalibrateDelay > 0)
            {
                _calibrationTimer = _autoCalibrateDelay;
                Debug.Log($"⏱️ 自动校准倒计时: {_autoCalibrateDelay}秒");
            }
        }
        _wasInitialising = currentInitialising;

        // 自动校准
        if (_calibrationTimer > 0 && !currentInitialising)
        {
            _calibrationTimer -= Time.deltaTime;
            if (_calibrationTimer <= 0)
            {
                Debug.Log("🔧 执行自动校准");
                OkraImuSDK.Calibrate();
            }
        }

        // 获取四元数
        int ret = OkraImuSDK.GetQuaternion(out Quaternion quaternion);

        // 简单调试输出
        if (_showDebug && _frameCount % 60 == 0)
        {
            Debug.Log($"📊 数据状态: ret={ret}, 初始化中={currentInitialising}");
            if (ret == OkraResult.OK)
            {
                Vector3 euler = quaternion.eulerAngles;
                Debug.Log($"🎯 姿态数据: X={euler.x:F1}°, Y={euler.y:F1}°, Z={euler.z:F1}°");
            }
        }

        // 逐帧日志（可选）
        if (_logEveryFrame && ret == OkraResult.OK)
        {
            Vector3 euler = quaternion.eulerAngles;
            Debug.Log($"帧 {_frameCount}: X={euler.x:F1}°, Y={euler.y:F1}°, Z={euler.z:F1}°");
        }

        // 更新目标Transform（在Update结束前设置）
        if (ret == OkraResult.OK && target != null)
        {
            _currentRotation = quaternion;
            target.rotation = _currentRotation;
        }

        HandleInput();
    }

    void HandleInput()
    {
        if (Input.GetKeyDown(KeyCode.Space))
        {
            if (!OkraImuSDK.IsInitialising())
            {
                Debug.Log("🎯 手动校准");
                OkraImuSDK.Calibrate();
            }
            else
            {
                Debug.LogWarning("无法校准：正在初始化");
            }
        }

        if (Input.GetKeyDown(KeyCode.R))
        {
            Debug.Log("🔄 重新初始化");
            RestartSdk();
        }

        if (Input.GetKeyDown(KeyCode.D))
        {
            Debug.Log("=== 当前状态 ===");
            Debug.Log($"SDK初始化: {_sdkInitialized}");
            Debug.Log($"Fusion初始化: {OkraImuSDK.IsInitialising()}");
            int ret = OkraImuSDK.GetQuaternion(out Quaternion q);
            Debug.Log($"GetQuaternion: {ret}");

            if (ret == OkraResult.OK)
            {
                Vector3 euler = q.eulerAngles;
                Debug.Log($"数据: X={euler.x:F1}°, Y={euler.y:F1}°, Z={euler.z:F1}°");
            }
        }
    }

    void RestartSdk()
    {
        // Shutdown happens at once, and InitializeSdk runs 0.5 s later from the coroutine;
        // meanwhile Update returns early because _sdkInitialized is false.
        if (_sdkInitialized)
        {
            OkraImuSDK.Shutdown();
            _sdkInitialized = false;
        }

        StartCoroutine(RestartCoroutine());
    }

    System.Collections.IEnumerator RestartCoroutine()
    {
        yield return new WaitForSeconds(0.5f);
        InitializeSdk();
    }

    void OnDestroy()
    {
        // Shuts down only if this component's latest init succeeded.
        if (_sdkInitialized)
        {
            OkraImuSDK.Shutdown();
            Debug.Log("SDK已关闭");
        }
    }

    void OnGUI()
    {
        if (!_showDebug) return;

        GUILayout.BeginArea(new Rect(10, 10, 300, 200));

        GUIStyle style = new GUIStyle(GUI.skin.box);
        style.fontSize = 14;
        style.normal.textColor = Color.white;

        string debugText = "=== Okra状态 ===\n";
        debugText += "SDK: " + (_sdkInitialized ? "✅" : "❌") + "\n";
        // IsInitialising reports true when the SDK is not initialized, so this line also shows
        // "initialising" in that case.
        debugText += "Fusion: " + (OkraImuSDK.IsInitialising() ? "初始化中" : "✅") + "\n";

        if (_sdkInitialized)
        {
            // OnGUI can run more than once per frame, and each run calls GetQuaternion again,
            // apart from the call in Update.
            int ret = OkraImuSDK.GetQuaternion(out Quaternion q);
            debugText += $"数据: {ret}\n";
            if (ret == OkraResult.OK)
            {
                Vector3 euler = q.eulerAngles;
                debugText += $"X: {euler.x:F1}°\n";
                debugText += $"Y: {euler.y:F1}°\n";
                debugText += $"Z: {euler.z:F1}°\n";
            }
        }

        GUILayout.Box(debugText, style, GUILayout.Width(280), GUILayout.Height(180));
        GUILayout.EndArea();
    }
}
