/*
 * Keeps a list of EvdeRoHIDDevice instances from the Input System and scores each one every
 * activityCheckInterval seconds by whether its four raw quaternion values changed. The highest
 * scorer is promoted to ActiveDevice. Update then reads the active device's qx_raw to qw_raw each
 * frame and raises OnQuaternionDataUpdated with the unscaled integers. RefreshDevices rebuilds
 * both the list and the score table, and runs on enable, after a device is added or removed, and
 * when the active device disappears. A single instance survives scene loads, and OnQuitCleanup
 * sets a flag that turns the lifecycle callbacks, evaluation and SwitchToDevice into no-ops.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using EvdeRoHID;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections;

/// <summary>
/// Finds EvdeRo HID devices, treats the one whose quaternion changes most as active, and sends that
/// device's raw quaternion to listeners every frame.
/// </summary>
public class EvdeRoDeviceManager : MonoBehaviour
{
    /// <summary>
    /// Holds the same devices as the keys of deviceActivity; RefreshDevices rebuilds both together,
    /// and devices[0] is the fallback when no device is active.
    /// </summary>
    private List<EvdeRoHIDDevice> devices = new List<EvdeRoHIDDevice>();
    /// <summary>
    /// The values are class instances, so changes made through a looked-up entry in
    /// EvaluateDeviceActivity persist without being written back.
    /// </summary>
    private Dictionary<EvdeRoHIDDevice, DeviceActivity> deviceActivity = new Dictionary<EvdeRoHIDDevice, DeviceActivity>();

    [SerializeField]
    private float activityCheckInterval = 0.5f;

    [SerializeField]
    private float activityDecayRate = 0.9f;

    public static EvdeRoDeviceManager Instance { get; private set; }

    private EvdeRoHIDDevice _activeDevice;
    private bool _isApplicationQuitting;

    private void Log(string message)
    {
        string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.Log($"[{timestamp}] {message}");
    }

    private void LogWarning(string message)
    {
        string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.LogWarning($"[{timestamp}] {message}");
    }

    public EvdeRoHIDDevice ActiveDevice
    {
        get => _activeDevice;
        // OnActiveDeviceChanged is raised only when the reference actually changes, including a
        // change to null, so listeners must accept a null device.
        private set
        {
            if (_activeDevice != value)
            {
                _activeDevice = value;
                Log($"活跃设备已切换为: {_activeDevice?.name}");
                OnActiveDeviceChanged?.Invoke(_activeDevice);
            }
        }
    }

    private void Awake()
    {
        // Registration happens before both the quitting check and the duplicate check, so a
        // duplicate that destroys itself below is registered as well.
        if (ApplicationQuitManager.Instance != null)
        {
            ApplicationQuitManager.Instance.RegisterCleanupAction(OnQuitCleanup);
        }
        if (_isApplicationQuitting) return;
        
        // Keeps Update and the repeating evaluation running while the player window is unfocused.
        Application.runInBackground = true;

        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            // Removes the whole GameObject of a second manager; its OnDestroy then runs
            // OnQuitCleanup on that object's own fields only.
            Destroy(gameObject);
        }
    }

    private void OnQuitCleanup()
    {
        _isApplicationQuitting = true;

        // Stops pending DelayedRefresh coroutines and the repeating evaluation, so neither runs
        // against the cleared state.
        StopAllCoroutines();
        CancelInvoke();

        OnActiveDeviceChanged = null;
        OnQuaternionDataUpdated = null;

        devices.Clear();
        _activeDevice = null;

        try
        {
            InputSystem.onDeviceChange -= OnDeviceChange;
        }
        catch { }

        Log("EvdeRoDeviceManager清理完成");
    }

    private void OnEnable()
    {
        if (_isApplicationQuitting) return;
        
        // The list is rebuilt before subscribing, and CancelInvoke runs before InvokeRepeating so
        // a re-enable never leaves two repeating evaluations; the first evaluation runs at once
        // with a delay of 0.
        RefreshDevices();
        InputSystem.onDeviceChange += OnDeviceChange;
        CancelInvoke(nameof(EvaluateDeviceActivity));
        InvokeRepeating(nameof(EvaluateDeviceActivity), 0f, activityCheckInterval);
    }

    private void OnDisable()
    {
        if (_isApplicationQuitting) return;
        
        CancelInvoke(nameof(EvaluateDeviceActivity));
        try
        {
            InputSystem.onDeviceChange -= OnDeviceChange;
        }
        catch { }
    }

    /// <summary>
    /// Discards all scores and seeds each device's lastData with its current reading, so the next
    /// evaluation counts only changes made after the refresh. If an exception occurs partway
    /// through, the devices found so far stay in the list and the logged count reflects only those.
    /// </summary>
    private void RefreshDevices()
    {
        if (_isApplicationQuitting) return;

        devices.Clear();
        deviceActivity.Clear();

        try
        {
            var currentDevices = InputSystem.devices;
            foreach (var device in currentDevices)
            {
                if (device is EvdeRoHIDDevice evdeRoDevice)
                {
                    devices.Add(evdeRoDevice);
                    deviceActivity[evdeRoDevice] = new DeviceActivity
                    {
                        lastData = new QuaternionData(evdeRoDevice),
                        changeCount = 0,
                        lastCheckTime = UnityEngine.Time.time,
                        activityScore = 0
                    };
                }
            }
        }
        catch (System.Exception ex)
        {
            if (!_isApplicationQuitting)
            {
                LogWarning($"刷新设备时出错: {ex.Message}");
            }
        }

        Log($"找到的PGlass设备总数: {devices.Count}");
    }

    private void EvaluateDeviceActivity()
    {
        if (_isApplicationQuitting || devices.Count == 0) return;

        EvdeRoHIDDevice mostActiveDevice = null;
        float highestActivityScore = 0f;

        // Iterates a copy, so changes to devices during the pass do not affect it.
        EvdeRoHIDDevice[] deviceArray = devices.ToArray();

        foreach (var device in deviceArray)
        {
            if (_isApplicationQuitting) break;

            if (deviceActivity.ContainsKey(device))
            {
                var activity = deviceActivity[device];
                var currentData = new QuaternionData(device);

                // A difference in any one of the four raw components counts as one change; the
                // size of the motion does not matter.
                if (!currentData.Equals(activity.lastData))
                {
                    activity.changeCount++;
                    activity.activityScore += 10;
                }

                activity.activityScore *= activityDecayRate;
                activity.lastData = currentData;
                activity.lastCheckTime = UnityEngine.Time.time;

                // The comparison is strict and starts from 0, so a device with score 0 is never
                // chosen, and on a tie the earlier device in the list wins.
                if (activity.activityScore > highestActivityScore)
                {
                    highestActivityScore = activity.activityScore;
                    mostActiveDevice = device;
                }
            }
        }

        // The active device is scored like the others, so a switch needs another device that
        // strictly outscores it and is above 1. Example: active device at 5, another at 9 gives a
        // switch.
        if (mostActiveDevice != null && mostActiveDevice != ActiveDevice)
        {
            if (highestActivityScore > 1f)
            {
                ActiveDevice = mostActiveDevice;
            }
        }

        // With no active device, the first listed device is taken even if it has never moved, so
        // there is a data source as soon as one device exists.
        if (ActiveDevice == null && devices.Count > 0)
        {
            ActiveDevice = devices[0];
        }
    }

    private void Update()
    {
        if (_isApplicationQuitting) return;

        if (ActiveDevice != null)
        {
            try
            {
                // A device that has left InputSystem.devices is dropped before its controls are
                // read; the rebuilt list then supplies a device on the next evaluation.
                if (!InputSystem.devices.Contains(ActiveDevice))
                {
                    ActiveDevice = null;
                    RefreshDevices();
                    return;
                }

                // The components are passed on as read, without scaling or normalisation.
                int qx = ActiveDevice.qx_raw.ReadValue();
                int qy = ActiveDevice.qy_raw.ReadValue();
                int qz = ActiveDevice.qz_raw.ReadValue();
                int qw = ActiveDevice.qw_raw.ReadValue();

                OnQuaternionDataUpdated?.Invoke(qx, qy, qz, qw);
            }
            catch (InvalidOperationException)
            {
                ActiveDevice = null;
                RefreshDevices();
            }
            catch (Exception ex)
            {
                if (!_isApplicationQuitting)
                {
                    LogWarning($"读取设备数据异常: {ex.Message}");
                }
            }
        }
    }

    private void OnDeviceChange(InputDevice device, InputDeviceChange change)
    {
        if (_isApplicationQuitting) return;

        if (device is EvdeRoHIDDevice evdeRoDevice)
        {
            switch (change)
            {
                case InputDeviceChange.Added:
                    // Added devices are picked up after 0.5 s rather than at once, and that
                    // rebuild also resets every score.
                    StartCoroutine(DelayedRefresh(0.5f));
                    break;

                case InputDeviceChange.Removed:
                case InputDeviceChange.Disconnected:
                case InputDeviceChange.Destroyed:
                    // The active device is cleared before the full rebuild, so
                    // OnActiveDeviceChanged(null) fires and the next evaluation picks a new
                    // device.
                    devices.Remove(evdeRoDevice);
                    deviceActivity.Remove(evdeRoDevice);
                    if (ActiveDevice == evdeRoDevice)
                    {
                        ActiveDevice = null;
                    }
                    RefreshDevices();
                    break;
            }
        }
    }

    private IEnumerator DelayedRefresh(float delay)
    {
        if (_isApplicationQuitting) yield break;

        yield return new WaitForSeconds(delay);
        if (!_isApplicationQuitting)
        {
            RefreshDevices();
        }
    }

    /// <summary>
    /// Out-of-range indexes are ignored. A manual choice holds only until an evaluation finds
    /// another device scoring above 1 and above it.
    /// </summary>
    public void SwitchToDevice(int index)
    {
        if (_isApplicationQuitting) return;

        if (index >= 0 && index < devices.Count)
        {
            ActiveDevice = devices[index];
        }
    }

    public event System.Action<EvdeRoHIDDevice> OnActiveDeviceChanged;
    public event System.Action<int, int, int, int> OnQuaternionDataUpdated;

    private class DeviceActivity
    {
        public QuaternionData lastData;
        public int changeCount;
        public float lastCheckTime;
        public float activityScore;
    }

    /// <summary>
    /// Snapshot of the four raw components, used only for change detection.
    /// </summary>
    private struct QuaternionData
    {
        public int qx, qy, qz, qw;

        public QuaternionData(EvdeRoHIDDevice device)
        {
            qx = device.qx_raw.ReadValue();
            qy = device.qy_raw.ReadValue();
            qz = device.qz_raw.ReadValue();
            qw = device.qw_raw.ReadValue();
        }

        public bool Equals(QuaternionData other)
        {
            return qx == other.qx && qy == other.qy && qz == other.qz && qw == other.qw;
        }

        public override string ToString()
        {
            return $"({qx}, {qy}, {qz}, {qw})";
        }
    }

    /// <summary>
    /// Runs the same cleanup when the object is destroyed without a quit, including a duplicate
    /// removed in Awake, and leaves that instance's quitting flag set.
    /// </summary>
    private void OnDestroy()
    {
        OnQuitCleanup();
    }
}
