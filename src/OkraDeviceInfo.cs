/*
 * Unity component that starts the static OkraImuSDK wrapper in Start, copies the SDK version,
 * device serial, firmware version string and numeric firmware version into serialized fields, and
 * draws them in an on-screen box. Each field starts as a placeholder text and is replaced by a
 * failure text whenever the matching wrapper call returns null or false. It shuts the SDK down in
 * OnDestroy, and refreshes from the Inspector context menu, only if its own Init call succeeded.
 */
using UnityEngine;

/// <summary>
/// Okra 设备信息脚本 - 获取并显示设备 SN 和版本信息
/// </summary>
public class OkraDeviceInfo : MonoBehaviour
{
    [Header("显示设置")]
    [Tooltip("是否在屏幕上显示设备信息")]
    public bool showOnGUI = true;
    
    [Tooltip("GUI 显示位置")]
    public Vector2 guiPosition = new Vector2(10, 10);
    
    [Header("设备信息（只读）")]
    [SerializeField] private string _sdkVersion = "未获取";
    [SerializeField] private string _deviceSN = "未获取";
    [SerializeField] private string _deviceVersion = "未获取";
    [SerializeField] private string _deviceVersionComponents = "未获取";
    
    /// <summary>
    /// Set only when Init succeeded; it gates both the shutdown in OnDestroy and the context-menu
    /// refresh.
    /// </summary>
    private bool _initialized = false;

    public string SdkVersion => _sdkVersion;
    public string DeviceSN => _deviceSN;
    public string DeviceVersion => _deviceVersion;
    public string DeviceVersionComponents => _deviceVersionComponents;

    void Start()
    {
        // 初始化 SDK
        if (OkraImuSDK.Init())
        {
            _initialized = true;
            RefreshDeviceInfo();
        }
        else
        {
            Debug.LogError("[OkraDeviceInfo] SDK 初始化失败");
        }
    }
    
    void OnDestroy()
    {
        if (_initialized)
        {
            // The wrapper keeps its state in static fields, so this shutdown ends the session for
            // every component using the SDK, not just this one.
            OkraImuSDK.Shutdown();
        }
    }
    
    /// <summary>
    /// 刷新设备信息
    /// </summary>
    public void RefreshDeviceInfo()
    {
        // 获取 SDK 版本
        _sdkVersion = OkraImuSDK.GetSdkVersion() ?? "获取失败";
        Debug.Log($"[OkraDeviceInfo] SDK 版本: {_sdkVersion}");
        
        // 获取设备序列号
        _deviceSN = OkraImuSDK.GetDeviceSN() ?? "获取失败";
        Debug.Log($"[OkraDeviceInfo] 设备序列号: {_deviceSN}");
        
        // 获取设备固件版本
        _deviceVersion = OkraImuSDK.GetDeviceVersion() ?? "获取失败";
        Debug.Log($"[OkraDeviceInfo] 设备固件版本: {_deviceVersion}");

        // 获取设备固件版本组件
        if (OkraImuSDK.GetDeviceVersionComponents(out ushort major, out ushort minor, out ushort patch))
        {
            _deviceVersionComponents = $"{major}.{minor}.{patch}";
        }
        else
        {
            _deviceVersionComponents = "获取失败";
        }
        Debug.Log($"[OkraDeviceInfo] 设备固件版本组件: {_deviceVersionComponents}");
    }

    void OnGUI()
    {
        if (!showOnGUI) return;
        
        GUIStyle style = new GUIStyle(GUI.skin.box);
        style.fontSize = 14;
        style.alignment = TextAnchor.UpperLeft;
        style.padding = new RectOffset(10, 10, 10, 10);
        
        string info = $"=== Okra 设备信息 ===\n" +
                     $"SDK 版本: {_sdkVersion}\n" +
                     $"设备序列号: {_deviceSN}\n" +
                     $"固件版本: {_deviceVersion}\n" +
                     $"版本组件: {_deviceVersionComponents}";
        
        // The box has a fixed size of 280 by 120 pixels at guiPosition and does not grow to fit
        // longer values.
        GUI.Box(new Rect(guiPosition.x, guiPosition.y, 280, 120), info, style);
    }
    
    // Inspector 中的刷新按钮（通过右键菜单调用）
    [ContextMenu("刷新设备信息")]
    void RefreshFromInspector()
    {
        if (_initialized)
        {
            RefreshDeviceInfo();
        }
        else
        {
            Debug.LogWarning("[OkraDeviceInfo] SDK 未初始化");
        }
    }
}
