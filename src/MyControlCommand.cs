/*
 * Builds a fixed 32-byte Input System device command: an InputDeviceCommand header tagged with the
 * FourCC Type, followed by single-byte fields and a 16-byte data buffer. Create fills these with
 * set values and then seals them with a checksum. Create and the checksum step log each stage
 * unless Application.quitting has fired, in which case they take their silent paths instead.
 */
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit, Size = kSize)]
internal partial struct MyControlCommand : IInputDeviceCommandInfo
{
    internal const int kSize = 32;

    /// <summary>
    /// Carries the command type and size that the Input System reads from the command's start.
    /// </summary>
    [FieldOffset(0)] public InputDeviceCommand baseCommand;
    [FieldOffset(8)] public byte reportId;
    [FieldOffset(9)] public byte header;
    [FieldOffset(10)] public byte length;
    [FieldOffset(11)] public byte commandType;
    [FieldOffset(12)] public byte command;
    [FieldOffset(13)] public byte sequenceNumber;
    [FieldOffset(14)] public unsafe fixed byte data[16];
    [FieldOffset(22)] public byte reserved;
    [FieldOffset(23)] public byte checksum;

    public static FourCC Type => new FourCC('H', 'I', 'D', ' ');
    /// <summary>
    /// Instance form of Type, required by IInputDeviceCommandInfo.
    /// </summary>
    public FourCC typeStatic => Type;

    /// <summary>
    /// Static, so every copy of the struct shares it; OnApplicationQuitting sets it once and
    /// nothing resets it.
    /// </summary>
    private static bool s_isApplicationQuitting = false;

    private static void Log(string message)
    {
        string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        Debug.Log($"[{timestamp}] {message}");
    }

    public static unsafe MyControlCommand Create()
    {
        if (s_isApplicationQuitting)
        {
            return CreateDefault();
        }

        Log("开始创建 MyControlCommand");

        var cmd = new MyControlCommand
        {
            baseCommand = new InputDeviceCommand(Type, kSize),
            reportId = 0x05,
            header = 0xAA,
            length = 0x10,
            commandType = 0x01,
            command = 0x17,
            sequenceNumber = 0x01,
            reserved = 0
        };

        // Writes through the fixed buffer's pointer; the loop sets bytes 1 to 15 to zero
        // explicitly.
        byte* dest = cmd.data;
        dest[0] = 0x02;
        for (int i = 1; i < 16; i++)
        {
            dest[i] = 0x00;
        }

        Log("MyControlCommand 数据初始化完成");

        // Runs only after every other field is assigned, so any field the checksum reads already
        // holds its final value.
        cmd.checksum = cmd.CalculateChecksumInstance();
        Log($"MyControlCommand 校验和计算完成: 0x{cmd.checksum:X2}");

        Log("MyControlCommand 创建成功");
        return cmd;
    }

    private byte CalculateChecksumInstance()
    {
        if (s_isApplicationQuitting)
        {
            return CalculateSilentChecksum();
        }

        Log("开始计算校验和");
        byte result = CalculateSilentChecksum();
        Log($"校验和计算结果: 0x{result:X2}");
        return result;
    }

    /// <summary>
    /// Runs before the first scene loads, so the quit flag is wired up without any object having to
    /// exist.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void SubscribeToApplicationQuitting()
    {
        Application.quitting += OnApplicationQuitting;
    }

    private static void OnApplicationQuitting()
    {
        s_isApplicationQuitting = true;
    }
}
