/*
 * Forwards head orientation. The first instance survives scene loads, sets a loopback UDP target
 * on Common.defaultPort and registers Cleanup with ApplicationQuitManager. Update polls each frame
 * until EvdeRoDeviceManager and UIManager exist, subscribes to their events once and replays their
 * current state. Each quaternion sample is scaled from Q30, made relative to the calibration
 * reference and shown in the UI; while the UI reports UDP running, it is also sent as an OpenTrack
 * datagram. Cleanup runs once, from quit or OnDestroy, unsubscribes and closes the socket, and
 * every handler does nothing after it.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.InputSystem;
using EvdeRoHID;

/// <summary>
/// Hands the glasses' orientation on: sends the control command to the active device, shows the raw
/// and calibrated orientation in UIManager and forwards the calibrated one to OpenTrack over UDP.
/// Created in the start scene and kept across scenes; it joins EvdeRoDeviceManager and UIManager
/// once they exist.
/// </summary>
public class HidCommandSender : MonoBehaviour
{
    /// <summary>
    /// The raw quaternion components are Q30 fixed point: 1.0 is 2^30.
    /// </summary>
    private const float Q30Scale = 1073741824f;

    /// <summary>
    /// OpenTrack's UDP input: x, y, z, yaw, pitch, roll as little-endian doubles.
    /// </summary>
    private const int DatagramSize = 48;

    /// <summary>
    /// Later copies destroy themselves in Awake.
    /// </summary>
    private static HidCommandSender _instance;

    private EvdeRoDeviceManager _deviceManager;
    private UIManager _uiManager;
    private UdpClient _udpClient;
    private IPEndPoint _target;
    /// <summary>
    /// Identity until the first calibration, so calibrated angles start equal to the raw ones.
    /// </summary>
    private Quaternion _reference = Quaternion.identity;
    /// <summary>
    /// The latest normalized sample; calibration copies it.
    /// </summary>
    private Quaternion _current = Quaternion.identity;
    private bool _isQuitting;

    #region 日志工具方法
    private void Log(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.Log($"[{timestamp}] HidCommandSender: {message}");
    }

    private void LogWarning(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogWarning($"[{timestamp}] HidCommandSender: {message}");
    }

    private void LogError(string message)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogError($"[{timestamp}] HidCommandSender: {message}");
    }
    #endregion

    #region 生命周期方法
    private void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        DontDestroyOnLoad(gameObject);
        // Common.defaultPort is read only here; a later change reaches _target only through the
        // UI's IP and port.
        _target = new IPEndPoint(IPAddress.Loopback, Common.defaultPort);
        ApplicationQuitManager.Instance.RegisterCleanupAction(Cleanup, description: "HID命令发送器清理");
    }

    /// <summary>
    /// Joins the device manager and the UI once the Run scene has created them.
    /// </summary>
    private void Update()
    {
        if (_isQuitting) return;

        // A destroyed manager compares equal to null, so a new instance is joined on a later
        // frame.
        if (_deviceManager == null && EvdeRoDeviceManager.Instance != null)
        {
            _deviceManager = EvdeRoDeviceManager.Instance;
            _deviceManager.OnActiveDeviceChanged += HandleActiveDeviceChanged;
            _deviceManager.OnQuaternionDataUpdated += HandleQuaternionData;
            Log("已连接设备管理器");
            // Replays the active device, since the change event may have fired before this
            // subscription.
            HandleActiveDeviceChanged(_deviceManager.ActiveDevice);
        }

        if (_uiManager == null && UIManager.Instance != null)
        {
            _uiManager = UIManager.Instance;
            _uiManager.OnOpenTrackBtnClick += HandleOpenTrackBtnClick;
            _uiManager.OnIPPortChanged += HandleIPPortChanged;
            _uiManager.OnStartCalibrationBtnClick += HandleStartCalibration;
            Log("已连接UI管理器");
            // Applies the current UDP state, opening the socket at once if output is already on.
            HandleOpenTrackBtnClick(_uiManager.OpentrackUDPRunning);
        }
    }

    private void OnDestroy()
    {
        // A copy destroyed in Awake is not the instance and must not tear down the real sender's
        // links.
        if (_instance != this) return;
        Cleanup();
        if (ApplicationQuitManager.Instance != null)
        {
            ApplicationQuitManager.Instance.UnregisterCleanupAction(Cleanup);
        }
    }
    #endregion

    #region 设备数据处理
    /// <summary>
    /// Sends the control command once to each device that becomes the active one.
    /// </summary>
    private void HandleActiveDeviceChanged(EvdeRoHIDDevice device)
    {
        if (_isQuitting || device == null) return;

        MyControlCommand command = MyControlCommand.Create();
        // A negative result is treated as failure, and zero or more as success.
        long result = device.ExecuteCommand(ref command);
        if (result >= 0)
        {
            Log($"控制命令已发送到设备 {device.name}，结果: {result}");
        }
        else
        {
            LogError($"控制命令发送到设备 {device.name} 失败，结果: {result}");
        }
    }

    private void HandleQuaternionData(int qx, int qy, int qz, int qw)
    {
        if (_isQuitting) return;

        // 1.0 is 2^30, so (0, 0, 0, 1073741824) gives the identity; normalizing removes rounding
        // and any scale in the raw values.
        _current = new Quaternion(qx / Q30Scale, qy / Q30Scale, qz / Q30Scale, qw / Q30Scale).normalized;
        // Rotation relative to the reference: with the reference at yaw 30 and the sample at yaw
        // 45 about the same axis, the result is yaw 15.
        Vector3 calibrated = SignedEuler(Quaternion.Inverse(_reference) * _current);

        // Samples that arrive before the UI joins only update _current.
        if (_uiManager == null) return;
        _uiManager.SetRawEmplData(SignedEuler(_current));
        _uiManager.SetToOpenTrackData(calibrated);

        if (_uiManager.OpentrackUDPRunning)
        {
            SendToOpenTrack(calibrated);
        }
    }

    /// <summary>
    /// Euler angles as signed degrees in (-180, 180].
    /// </summary>
    private static Vector3 SignedEuler(Quaternion rotation)
    {
        Vector3 euler = rotation.eulerAngles;
        return new Vector3(Signed(euler.x), Signed(euler.y), Signed(euler.z));
    }

    private static float Signed(float degrees)
    {
        // eulerAngles gives values in [0, 360): 350 becomes -10, 181 becomes -179 and 180 stays
        // 180.
        return degrees > 180f ? degrees - 360f : degrees;
    }

    private void HandleStartCalibration()
    {
        if (_isQuitting) return;

        // Before any sample arrives, this sets the identity again.
        _reference = _current;
        Log("已校准，当前姿态设为参考姿态");
    }
    #endregion

    #region OpenTrack UDP
    /// <summary>
    /// X is pitch, Y is yaw, Z is roll; a disabled axis is sent as 0.
    /// </summary>
    private void SendToOpenTrack(Vector3 euler)
    {
        if (_udpClient == null || _target == null) return;

        // A fresh zeroed buffer each time, so the x, y, z position doubles at offsets 0 to 23 are
        // sent as 0.0.
        byte[] datagram = new byte[DatagramSize];
        // The X toggle gates pitch (euler.x), the Y toggle gates yaw and the Z toggle gates roll.
        double yaw = _uiManager.YDataState ? euler.y : 0.0;
        double pitch = _uiManager.XDataState ? euler.x : 0.0;
        double roll = _uiManager.ZDataState ? euler.z : 0.0;
        // Offsets 24, 32 and 40 are the fourth, fifth and sixth doubles: yaw, pitch and roll.
        BinaryPrimitives.WriteDoubleLittleEndian(datagram.AsSpan(24), yaw);
        BinaryPrimitives.WriteDoubleLittleEndian(datagram.AsSpan(32), pitch);
        BinaryPrimitives.WriteDoubleLittleEndian(datagram.AsSpan(40), roll);

        try
        {
            // A failed send drops only this sample; the next sample tries again.
            _udpClient.Send(datagram, datagram.Length, _target);
        }
        catch (Exception e)
        {
            LogWarning($"发送UDP数据失败: {e.Message}");
        }
    }

    private void HandleOpenTrackBtnClick(bool running)
    {
        if (_isQuitting) return;

        if (running)
        {
            var (ip, port) = _uiManager.GetIPAndPort();
            // An invalid address or port keeps the previous target, and output still starts.
            HandleIPPortChanged(ip, port);
            if (_udpClient == null)
            {
                _udpClient = new UdpClient();
            }
            Log($"UDP输出已启动: {_target}");
        }
        else
        {
            CloseUdpClient();
        }
    }

    private void HandleIPPortChanged(string ip, int port)
    {
        if (_isQuitting) return;

        // TryParse accepts only literal addresses, so "localhost" is rejected; ports 0 and 70000
        // are rejected too.
        if (IPAddress.TryParse(ip, out IPAddress address) && port >= 1 && port <= 65535)
        {
            _target = new IPEndPoint(address, port);
            Log($"UDP目标已更新: {_target}");
        }
        else
        {
            LogError($"无效的UDP目标: {ip}:{port}");
        }
    }

    private void CloseUdpClient()
    {
        if (_udpClient == null) return;

        _udpClient.Close();
        // Cleared so that sends stop at SendToOpenTrack's guard and the next start makes a new
        // client.
        _udpClient = null;
        Log("UDP输出已停止");
    }
    #endregion

    #region 清理
    private void Cleanup()
    {
        if (_isQuitting) return;
        // Set before unsubscribing, so a second call from quit or OnDestroy returns at once.
        _isQuitting = true;

        if (_deviceManager != null)
        {
            _deviceManager.OnActiveDeviceChanged -= HandleActiveDeviceChanged;
            _deviceManager.OnQuaternionDataUpdated -= HandleQuaternionData;
        }
        if (_uiManager != null)
        {
            _uiManager.OnOpenTrackBtnClick -= HandleOpenTrackBtnClick;
            _uiManager.OnIPPortChanged -= HandleIPPortChanged;
            _uiManager.OnStartCalibrationBtnClick -= HandleStartCalibration;
        }
        CloseUdpClient();
    }
    #endregion
}
