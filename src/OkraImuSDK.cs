/*
 * Static P/Invoke wrapper around a native IMU library, with every import bound to DLL_NAME using
 * the cdecl convention. Init starts the library and then opens its data channel, shutting the
 * library down again if the channel fails. Only after both succeed does it set the static
 * _initialized flag. The device and fusion calls, except GetDeviceName, check that flag before
 * reaching native code. Results are turned into null, false, zero, identity or a pass-through
 * code, and the SDK version calls are not gated at all. Shutdown closes the channel before the
 * library, reversing the order of Init, and OkraResult names the integer codes and maps them to
 * messages.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Okra IMU SDK Unity 封装类 (SDK v1.0.5)
/// 提供姿态传感器的 Unity 接口
/// </summary>
public static class OkraImuSDK
{
    private const string DLL_NAME = "okra_imu_sdk1.0.5";
    
    // ==================== 核心 API 导入 ====================
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr OkraImu_GetSdkVersion();
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern void OkraImu_GetSdkVersionComponents(out ushort major, out ushort minor, out ushort patch);
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern int OkraImu_Init();
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern void OkraImu_Shutdown();
    
    /// <summary>
    /// CharSet.Unicode with LPWStr passes the StringBuilder as a UTF-16 buffer that native code
    /// writes into; bufferLen is the builder's capacity in characters.
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int OkraImu_GetDeviceSnW([MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int bufferLen);
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int OkraImu_GetDeviceVersionW([MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int bufferLen);
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int OkraImu_GetDeviceNameW([MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int bufferLen);
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern int OkraImu_GetDeviceVersionComponents(out ushort major, out ushort minor, out ushort patch);
    
    /// <summary>
    /// Every array must be allocated by the caller with the expected length; [Out] copies what
    /// native code writes back into the managed arrays.
    /// </summary>
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern int OkraImu_GetCalibrationParams(
        [Out] float[] gyro_bias, [Out] float[] gyro_axis, [Out] float[] gyro_rotation,
        [Out] float[] acce_bias, [Out] float[] acce_axis, [Out] float[] acce_rotation,
        [Out] float[] mag_bias, [Out] float[] mag_axis, [Out] float[] mag_rotation);

    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern int OkraImu_OpenDataChannel();
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern void OkraImu_CloseDataChannel();
    
    // ==================== Fusion 算法 API ====================
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern int OkraFusion_GetQuaternionUnity(out float w, out float x, out float y, out float z);
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern void OkraFusion_Calibrate();
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern void OkraFusion_ResetCalibration();
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern int OkraFusion_IsInitialising();
    
    [DllImport(DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern int OkraFusion_GetHidReadRate();
    
    // ==================== 公共属性和状态 ====================
    
    private static bool _initialized = false;
    /// <summary>
    /// Process-wide flag shared by every caller; true only after both native init and channel open
    /// succeeded, and cleared again by Shutdown.
    /// </summary>
    public static bool IsInitialized => _initialized;

    // ==================== 公共方法 ====================

    /// <summary>
    /// 获取 SDK 版本号
    /// </summary>
    public static string GetSdkVersion()
    {
        IntPtr ptr = OkraImu_GetSdkVersion();
        // Reads the pointer as a null-terminated ANSI string without freeing it; a zero pointer
        // yields null, which OkraDeviceInfo replaces with its failure text.
        return Marshal.PtrToStringAnsi(ptr);
    }
    
    /// <summary>
    /// 获取 SDK 版本号数字分量
    /// </summary>
    public static void GetSdkVersionComponents(out int major, out int minor, out int patch)
    {
        // The native ushort parts are widened to int; the native call returns no code, so this
        // method cannot report failure.
        OkraImu_GetSdkVersionComponents(out ushort ma, out ushort mi, out ushort pa);
        major = ma;
        minor = mi;
        patch = pa;
    }

    /// <summary>
    /// 初始化 SDK（必须在调用其他接口前调用）
    /// </summary>
    public static bool Init()
    {
        // Repeated calls are harmless: once initialized, this returns true without touching native
        // code.
        if (_initialized)
        {
            return true;
        }
        
        int result = OkraImu_Init();
        // Only exactly OK (0) is accepted; any other code, positive ones included, makes Init
        // return false.
        if (result != OkraResult.OK)
        {
            Debug.LogError($"[OkraImuSDK] OkraImu_Init 失败，错误码: {result}");
            return false;
        }
        
        // 自动打开数据通道
        result = OkraImu_OpenDataChannel();
        if (result != OkraResult.OK)
        {
            Debug.LogError($"[OkraImuSDK] OkraImu_OpenDataChannel 失败，错误码: {result}");
            // Undoes the native init that did succeed, so a later Init starts from a closed
            // library while _initialized stays false.
            OkraImu_Shutdown();
            return false;
        }
        
        _initialized = true;
        Debug.Log("[OkraImuSDK] 初始化成功");
        return true;
    }

    /// <summary>
    /// 关闭 SDK（释放资源）
    /// </summary>
    public static void Shutdown()
    {
        if (_initialized)
        {
            // Closes in reverse order of Init, channel first and then the library; the whole block
            // is skipped when not initialized, so a second Shutdown does nothing.
            OkraImu_CloseDataChannel();
            OkraImu_Shutdown();
            _initialized = false;
            Debug.Log("[OkraImuSDK] 已关闭");
        }
    }

    /// <summary>
    /// 获取设备序列号
    /// </summary>
    /// <returns>序列号字符串，失败返回 null</returns>
    public static string GetDeviceSN()
    {
        if (!_initialized)
        {
            return null;
        }
        
        // Allows a 256-character serial; any result below zero returns null, while zero or more
        // returns whatever the native side wrote.
        StringBuilder sb = new StringBuilder(256);
        int result = OkraImu_GetDeviceSnW(sb, sb.Capacity);
        if (result < 0)
        {
            return null;
        }
        return sb.ToString();
    }

    /// <summary>
    /// 获取设备版本号
    /// </summary>
    /// <returns>版本号字符串，失败返回 null</returns>
    public static string GetDeviceVersion()
    {
        if (!_initialized)
        {
            return null;
        }
        
        // Same pattern as GetDeviceSN with a 64-character buffer.
        StringBuilder sb = new StringBuilder(64);
        int result = OkraImu_GetDeviceVersionW(sb, sb.Capacity);
        if (result < 0)
        {
            return null;
        }
        return sb.ToString();
    }
    
    /// <summary>
    /// Unlike GetDeviceSN, this does not check _initialized, and it treats a result of zero or
    /// below as failure, returning an empty string rather than null.
    /// </summary>
    public static string GetDeviceName()
    {
        StringBuilder sb = new StringBuilder(256);
        int result = OkraImu_GetDeviceNameW(sb, sb.Capacity);
        Debug.Log($"SDK获取设备名称成功: {sb}");
        if (result <= 0)
        {
            return "";
        }
        return sb.ToString();
    }

    /// <summary>
    /// 获取设备版本号数字分量
    /// </summary>
    public static bool GetDeviceVersionComponents(out ushort major, out ushort minor, out ushort patch)
    {
        // The outputs are zeroed first, so callers get 0.0.0 with false when the SDK is not
        // initialized; after a native call, any non-negative code counts as success.
        major = minor = patch = 0;
        if (!_initialized)
        {
            return false;
        }
        return OkraImu_GetDeviceVersionComponents(out major, out minor, out patch) >= 0;
    }
    
    /// <summary>
    /// 获取校准参数
    /// </summary>
    public static bool GetCalibrationParams(out CalibrationParams calib)
    {
        // A default struct, with all biases at zero, is what callers get on any failure.
        calib = new CalibrationParams();
        if (!_initialized)
        {
            return false;
        }
        
        // Per sensor the buffers hold 3 bias values and 9 values each for axis and rotation;
        // native code fills all nine arrays in one call.
        float[] gyroBias = new float[3];
        float[] gyroAxis = new float[9];
        float[] gyroRot = new float[9];
        float[] acceBias = new float[3];
        float[] acceAxis = new float[9];
        float[] acceRot = new float[9];
        float[] magBias = new float[3];
        float[] magAxis = new float[9];
        float[] magRot = new float[9];
        
        int result = OkraImu_GetCalibrationParams(
            gyroBias, gyroAxis, gyroRot,
            acceBias, acceAxis, acceRot,
            magBias, magAxis, magRot);
        
        // Only exactly OK fills the result, and only the three bias vectors are stored; the axis
        // and rotation arrays are not copied into CalibrationParams.
        if (result == OkraResult.OK)
        {
            calib.GyroBias = new Vector3(gyroBias[0], gyroBias[1], gyroBias[2]);
            calib.AcceBias = new Vector3(acceBias[0], acceBias[1], acceBias[2]);
            calib.MagBias = new Vector3(magBias[0], magBias[1], magBias[2]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 获取四元数姿态（Unity 格式）
    /// </summary>
    public static int GetQuaternion(out Quaternion quaternion)
    {
        // Without an initialized SDK this returns -1 and identity without a native call.
        quaternion = Quaternion.identity;
        if (!_initialized)
        {
            return -1;
        }
        
        float w, x, y, z;
        int result = OkraFusion_GetQuaternionUnity(out w, out x, out y, out z);
        
        // Any non-negative code, including INITIALISING (1), updates the output; Unity's
        // constructor takes x, y, z, w, so w moves from first to last.
        if (result >= 0)
        {
            quaternion = new Quaternion(x, y, z, w);
        }
        return result;
    }

    /// <summary>
    /// 执行校准（建议在静止状态下执行）
    /// </summary>
    public static void Calibrate()
    {
        // When not initialized this silently does nothing; the log only records that the native
        // call returned.
        if (_initialized)
        {
            OkraFusion_Calibrate();
            Debug.Log("[OkraImuSDK] 校准完成");
        }
    }

    /// <summary>
    /// 重置校准（恢复出厂设置）
    /// </summary>
    public static void ResetCalibration()
    {
        if (_initialized)
        {
            OkraFusion_ResetCalibration();
            Debug.Log("[OkraImuSDK] 校准已重置");
        }
    }

    /// <summary>
    /// 检查是否正在初始化
    /// </summary>
    public static bool IsInitialising()
    {
        // Reports true when the SDK is not initialized, so callers treat that state as still
        // initialising; otherwise any nonzero native value means initialising.
        if (!_initialized)
        {
            return true;
        }
        return OkraFusion_IsInitialising() != 0;
    }

    /// <summary>
    /// 获取 HID 数据读取速率 (Hz)
    /// </summary>
    public static int GetHidReadRate()
    {
        // Returns 0 Hz without a native call when the SDK is not initialized.
        if (!_initialized)
        {
            return 0;
        }
        return OkraFusion_GetHidReadRate();
    }
    
    // ==================== 嵌套结构体 ====================
    
    /// <summary>
    /// 校准参数结构体
    /// </summary>
    public struct CalibrationParams
    {
        public Vector3 GyroBias;   // 陀螺仪偏置
        public Vector3 AcceBias;   // 加速度偏置
        public Vector3 MagBias;    // 磁力计偏置
    }
}

/// <summary>
/// Okra 结果码常量
/// </summary>
public static class OkraResult
{
    /// <summary>成功</summary>
    public const int OK = 0;
    
    /// <summary>初始化中（正在通过磁场静止和运动计算初始姿态）</summary>
    public const int INITIALISING = 1;
    
    /// <summary>HID 库初始化失败</summary>
    public const int ERR_HID_INIT = -1;
    
    /// <summary>设备未找到或连接失败</summary>
    public const int ERR_DEVICE_NOT_FOUND = -2;
    
    /// <summary>缓冲区太小</summary>
    public const int ERR_BUFFER_TOO_SMALL = -3;
    
    /// <summary>参数无效</summary>
    public const int ERR_INVALID_PARAM = -4;
    
    /// <summary>命令发送/接收超时</summary>
    public const int ERR_COMM_TIMEOUT = -5;
    
    /// <summary>响应类型不匹配</summary>
    public const int ERR_RESP_TYPE_MISMATCH = -6;
    
    /// <summary>响应数据无效</summary>
    public const int ERR_RESP_DATA_INVALID = -7;
    
    /// <summary>校验和错误</summary>
    public const int ERR_CHECKSUM = -8;
    
    /// <summary>响应方向错误</summary>
    public const int ERR_RESP_DIR_INVALID = -9;
    
    /// <summary>设备已断开</summary>
    public const int ERR_DEVICE_DISCONNECTED = -10;
    
    /// <summary>数据通道未打开</summary>
    public const int ERR_CHANNEL_NOT_OPEN = -11;
    
    /// <summary>判断结果是否成功</summary>
    public static bool IsSuccess(int result) => result >= 0;
    
    /// <summary>判断结果是否为错误</summary>
    public static bool IsError(int result) => result < 0;
    
    /// <summary>获取结果码描述</summary>
    public static string GetMessage(int result)
    {
        // Each named constant maps to its own text; any other value, such as 5 or -12, reaches
        // default and has the raw number embedded in the message.
        switch (result)
        {
            case OK: return "成功";
            case INITIALISING: return "算法初始化中";
            case ERR_HID_INIT: return "HID 库初始化失败";
            case ERR_DEVICE_NOT_FOUND: return "设备未找到或连接失败";
            case ERR_BUFFER_TOO_SMALL: return "缓冲区太小";
            case ERR_INVALID_PARAM: return "参数无效";
            case ERR_COMM_TIMEOUT: return "命令发送/接收超时";
            case ERR_RESP_TYPE_MISMATCH: return "响应类型不匹配";
            case ERR_RESP_DATA_INVALID: return "响应数据无效";
            case ERR_CHECKSUM: return "校验和错误";
            case ERR_RESP_DIR_INVALID: return "响应方向错误";
            case ERR_DEVICE_DISCONNECTED: return "设备已断开";
            case ERR_CHANNEL_NOT_OPEN: return "数据通道未打开";
            default: return $"未知错误 ({result})";
        }
    }
}
