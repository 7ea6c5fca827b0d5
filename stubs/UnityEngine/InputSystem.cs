// Stand-in for Unity's Input System (layouts, HID devices, state, device commands) and for the
// head-tracking glasses as HID devices (GlassesStandIn). Not Unity; not the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct FourCC
    {
        private readonly int _code;
        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ') { _code = (a << 24) | (b << 16) | (c << 8) | d; }
        public override string ToString() => new string(new[] { (char)(_code >> 24), (char)((_code >> 16) & 0xff), (char)((_code >> 8) & 0xff), (char)(_code & 0xff) });
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { FourCC format { get; } }
    public interface IInputDeviceCommandInfo { FourCC typeStatic { get; } }

    [StructLayout(LayoutKind.Explicit, Size = kBaseCommandSize)]
    public struct InputDeviceCommand : IInputDeviceCommandInfo
    {
        public const int kBaseCommandSize = 8;
        [FieldOffset(0)] public FourCC type;
        [FieldOffset(4)] public int sizeInBytes;
        public InputDeviceCommand(FourCC type, int sizeInBytes = kBaseCommandSize) { this.type = type; this.sizeInBytes = sizeInBytes; }
        public FourCC typeStatic => new FourCC('D', 'E', 'V', 'C');
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class InputControlAttribute : Attribute { public string name; public string layout; }

    [AttributeUsage(AttributeTargets.Class)]
    public class InputControlLayoutAttribute : Attribute { public Type stateType; public string displayName; }

    public struct InputDeviceDescription
    {
        public string interfaceName, product, manufacturer, capabilities;
    }

    public struct InputDeviceMatcher
    {
        private List<(string key, string value)> _patterns;
        private IEnumerable<(string key, string value)> Patterns => _patterns ?? Enumerable.Empty<(string, string)>();
        private InputDeviceMatcher With(string key, object value) =>
            new InputDeviceMatcher { _patterns = Patterns.Append((key, value.ToString())).ToList() };
        /// <summary>
        /// The pattern is compared to the interface name as a plain string, ignoring case, and
        /// supportRegex is ignored. Unity instead treats the pattern as a regular expression by
        /// default.
        /// </summary>
        public InputDeviceMatcher WithInterface(string pattern, bool supportRegex = true) => With("interface", pattern);
        public InputDeviceMatcher WithCapability<TValue>(string path, TValue value) => With(path, value);

        /// <summary>The interface compares ignoring case; a capability compares with the description's JSON capabilities.</summary>
        internal bool Matches(InputDeviceDescription description, Dictionary<string, string> capabilities) =>
            Patterns.All(p => p.key == "interface"
                ? string.Equals(p.value, description.interfaceName, StringComparison.OrdinalIgnoreCase)
                : capabilities.TryGetValue(p.key, out var v) && v == p.value);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class IntegerControl
    {
        internal InputDevice device;
        internal int offset, size;
        public string name { get; internal set; }
        public int ReadValue()
        {
            byte[] state = device.state;
            if (state == null) return 0;
            switch (size)
            {
                case 1: return state[offset];
                case 2: return BitConverter.ToInt16(state, offset);
                default: return BitConverter.ToInt32(state, offset);
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, Destroyed }

    public class InputDevice
    {
        internal byte[] state;
        internal readonly Dictionary<string, IntegerControl> controls = new Dictionary<string, IntegerControl>();
        internal Func<byte[], long> commandHandler;
        public string name { get; internal set; }
        public InputDeviceDescription description { get; internal set; }
        public int deviceId { get; internal set; }
        public bool added => InputSystem.devices.Contains(this);

        protected virtual void FinishSetup() { }
        internal void Setup() => FinishSetup();
        public TControl GetChildControl<TControl>(string path) where TControl : class =>
            controls.TryGetValue(path, out var c) ? c as TControl : throw new ArgumentException($"Cannot find control '{path}' as child of '{name}'");

        /// <summary>The command's bytes go to the device; a negative result is a failure.</summary>
        public unsafe long ExecuteCommand<TCommand>(ref TCommand command) where TCommand : struct, IInputDeviceCommandInfo
        {
            byte[] bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref command, 1)).ToArray();
            return commandHandler?.Invoke(bytes) ?? -1;
        }
        public override string ToString() => $"{name}:/{name}";
    }

    public static class InputSystem
    {
        private static readonly List<(Type type, string name, InputDeviceMatcher? matcher)> layouts = new List<(Type, string, InputDeviceMatcher?)>();
        private static readonly List<InputDevice> _devices = new List<InputDevice>();
        private static int _nextId = 1;
        public static IReadOnlyList<InputDevice> devices => _devices.ToArray();
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        /// <summary>
        /// A second layout registered under a name already in the list is added as another entry
        /// here, whereas Unity replaces the earlier layout of that name.
        /// </summary>
        public static void RegisterLayout<T>(string name = null, InputDeviceMatcher? matches = null) where T : InputDevice =>
            layouts.Add((typeof(T), name ?? typeof(T).Name, matches));

        /// <summary>Creates the first matching layout's device, with controls from its state struct.</summary>
        public static InputDevice AddDevice(InputDeviceDescription description)
        {
            var capabilities = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(description.capabilities))
                foreach (var p in System.Text.Json.JsonDocument.Parse(description.capabilities).RootElement.EnumerateObject())
                    capabilities[p.Name] = p.Value.ToString();
            // The first registered layout whose matcher fits is taken here. Unity instead ranks
            // the candidate layouts by how well their matchers fit the description and picks the
            // best one.
            var layout = layouts.FirstOrDefault(l => l.matcher.HasValue && l.matcher.Value.Matches(description, capabilities));
            // A HID device that no registered layout matches is added as a plain device.
            var device = layout.type == null ? new InputDevice() : (InputDevice)Activator.CreateInstance(layout.type, true);
            device.name = description.product;
            device.description = description;
            device.deviceId = _nextId++;
            var stateType = layout.type?.GetCustomAttribute<InputControlLayoutAttribute>()?.stateType;
            if (stateType != null)
            {
                device.state = new byte[Marshal.SizeOf(stateType)];
                foreach (var field in stateType.GetFields())
                {
                    var control = field.GetCustomAttribute<InputControlAttribute>();
                    var offset = field.GetCustomAttribute<FieldOffsetAttribute>();
                    if (control == null || offset == null) continue;
                    string controlName = control.name ?? field.Name;
                    device.controls[controlName] = new IntegerControl { device = device, name = controlName, offset = offset.Value, size = Marshal.SizeOf(field.FieldType) };
                }
            }
            device.Setup();
            _devices.Add(device);
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (!_devices.Remove(device)) return;
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        /// <summary>An input report from the device: it becomes the device's state.</summary>
        public static void QueueReport(InputDevice device, byte[] report)
        {
            if (device.state == null) return;
            Array.Copy(report, device.state, Math.Min(report.Length, device.state.Length));
        }
    }

    /// <summary>
    /// Stand-in for the head-tracking glasses on USB HID: a device with vendor and product ids whose
    /// input report carries its orientation, and which accepts control commands with a valid checksum.
    /// </summary>
    public static class GlassesStandIn
    {
        public static InputDevice Add(int vendorId, int productId, string product)
        {
            var device = InputSystem.AddDevice(new InputDeviceDescription
            {
                interfaceName = "HID", product = product,
                capabilities = $"{{\"vendorId\":{vendorId},\"productId\":{productId}}}"
            });
            device.commandHandler = bytes => Command(device, bytes);
            return device;
        }

        public static InputDevice Find(string product) => InputSystem.devices.FirstOrDefault(d => d.name == product);

        public static void Remove(string product)
        {
            var device = Find(product);
            if (device != null) InputSystem.RemoveDevice(device);
        }

        /// <summary>A 26-byte report: id, header, packet and data type, then w, x, y, z as Q30 int32.</summary>
        public static void SetOrientation(string product, float w, float x, float y, float z)
        {
            var report = new byte[26];
            report[0] = 0x05; report[1] = 0xAA; report[2] = 0x01; report[3] = 0x01;
            float[] values = { w, x, y, z };
            for (int i = 0; i < 4; i++)
                BitConverter.GetBytes((int)Math.Round(Math.Clamp(values[i], -1.999999, 1.999999) * (1 << 30))).CopyTo(report, 4 + 4 * i);
            report[22] = 0x0D; report[23] = 0x0A; report[24] = 3;
            InputSystem.QueueReport(Find(product), report);
        }

        /// <summary>Accepts a command whose byte 23 is the low byte of the sum of bytes 9..22.</summary>
        private static long Command(InputDevice device, byte[] bytes)
        {
            int sum = 0;
            for (int i = 9; i < 23 && i < bytes.Length; i++) sum += bytes[i];
            bool valid = bytes.Length > 23 && (byte)sum == bytes[23];
            Console.WriteLine($"glasses {device.name}: command {BitConverter.ToString(bytes)} {(valid ? "accepted" : "rejected: bad checksum")}");
            return valid ? bytes.Length : -1;
        }
    }
}
