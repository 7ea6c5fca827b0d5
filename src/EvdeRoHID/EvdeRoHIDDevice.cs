/*
 * Describes the byte layout of a HID report holding four raw int32 values plus framing bytes, and
 * an Input System device built on that layout. The static constructor and a SubsystemRegistration
 * hook both register the layout, with matchers for two vendor and product id pairs. When a device
 * is created, FinishSetup looks up its integer controls by name. A quit flag, set on
 * Application.quitting and cleared at each session start, stops registration and setup.
 */
using HidSharp;
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Controls;

namespace EvdeRoHID
{
	// 事件数据结构
	[StructLayout(LayoutKind.Explicit, Pack = 1)]
	public struct EvdeRoEMPLState : IInputStateTypeInfo
	{
		/// <summary>
		/// State events tagged with this HID format are read into the struct at the explicit
		/// offsets below.
		/// </summary>
		public FourCC format => new FourCC('H', 'I', 'D', ' ');

		[FieldOffset(0)] [InputControl(name = "reportId", layout = "Integer")]
		public byte reportId;

		[FieldOffset(1)] [InputControl(name = "header", layout = "Integer")]
		public byte header;

		[FieldOffset(2)] [InputControl(name = "packetType", layout = "Integer")]
		public byte packetType;

		[FieldOffset(3)] [InputControl(name = "dataType", layout = "Integer")]
		public byte dataType;

		/// <summary>
		/// The w value sits first at offset 4, ahead of x, y and z, so the offsets follow the
		/// report rather than the order of the names.
		/// </summary>
		[FieldOffset(4)] [InputControl(name = "qw_raw", layout = "Integer")]
		public int qw_raw; // w分量 (int32)

		[FieldOffset(8)] [InputControl(name = "qx_raw", layout = "Integer")]
		public int qx_raw; // x分量 (int32)

		[FieldOffset(12)] [InputControl(name = "qy_raw", layout = "Integer")]
		public int qy_raw; // y分量 (int32)

		[FieldOffset(16)] [InputControl(name = "qz_raw", layout = "Integer")]
		public int qz_raw; // z分量 (int32)

		/// <summary>
		/// Bytes 20 to 23 and the checksum at 25 have no InputControl attribute, so they get no
		/// control.
		/// </summary>
		[FieldOffset(20)] public byte reserved1;

		[FieldOffset(21)] public byte reserved2;

		[FieldOffset(22)] public byte cr;

		[FieldOffset(23)] public byte lf;

		/// <summary>
		/// The control is named sensorAccuracy, not after the field, so any lookup by name must use
		/// that string.
		/// </summary>
		[FieldOffset(24)] [InputControl(name = "sensorAccuracy", layout = "Integer")]
		public byte imuSensorsAccuracy;

		[FieldOffset(25)] public byte checksum;
	}

	[InputControlLayout(stateType = typeof(EvdeRoEMPLState), displayName = "EvdeRo HID Device")]
	public class EvdeRoHIDDevice : InputDevice
	{
		// 应用程序退出标志
		private static bool s_isApplicationQuitting = false;

		// 日志辅助方法
		private static void Log(string message)
		{
			// Stamps use local wall-clock time to the millisecond, not Unity's frame time.
			string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
			Debug.Log($"[{timestamp}] {message}");
		}

		private static void LogWarning(string message)
		{
			string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
			Debug.LogWarning($"[{timestamp}] {message}");
		}

		private static void LogError(string message)
		{
			string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
			Debug.LogError($"[{timestamp}] {message}");
		}

		/// <summary>
		/// These stay null until FinishSetup runs, and remain null if it returns early on quit.
		/// </summary>
		public IntegerControl reportId { get; private set; }

		public IntegerControl qx_raw { get; private set; }
		public IntegerControl qy_raw { get; private set; }
		public IntegerControl qz_raw { get; private set; }
		public IntegerControl qw_raw { get; private set; }


		/// <summary>
		/// Runs on first use of the type; outside play mode it registers nothing.
		/// </summary>
		static EvdeRoHIDDevice()
		{
			// 只有在应用程序运行时且未退出时才注册
			if (Application.isPlaying && !s_isApplicationQuitting)
			{
				Log("开始注册 EvdeRoHIDDevice 布局");
				RegisterHIDLayout();
			}
			// 不支持编辑模式注册
		}

		/// <summary>
		/// Errors are logged and swallowed, so if the second registration fails, the first stays in
		/// place.
		/// </summary>
		private static void RegisterHIDLayout()
		{
			// 如果应用程序已退出，不注册布局
			if (s_isApplicationQuitting)
			{
				return;
			}

			try
			{
				// 注册支持的设备：EvdeRo2 和 Legion Glass2
				var evdeRo2Matcher = new InputDeviceMatcher()
					.WithInterface("HID", true) // 大小写不敏感的参数
					.WithCapability("vendorId", 0x0483) // EvdeRo2 的 vendorId
					.WithCapability("productId", 0x5743); // EvdeRo2 的 productId

				InputSystem.RegisterLayout<EvdeRoHIDDevice>(
					name: null, // 让系统自动生成名称
					matches: evdeRo2Matcher);

				Log("EvdeRo2 设备布局注册成功 (vendorId: 0x0483, productId: 0x5743)");

				// 注册保留的设备类型
				var legionGlass2Matcher = new InputDeviceMatcher()
					.WithInterface("HID", true) // 大小写不敏感的参数
					.WithCapability("vendorId", 6127) // 支持的 vendorId
					.WithCapability("productId", 47126); // 支持的 productId

				// Both calls pass a null name, so both resolve to the same type-derived layout
				// name, and each adds its own matcher.
				InputSystem.RegisterLayout<EvdeRoHIDDevice>(
					name: null, // 让系统自动生成名称
					matches: legionGlass2Matcher);

				Log("Legion Glass2 设备布局注册成功 (vendorId: 6127, productId: 47126)");
			}
			catch (System.Exception ex)
			{
				LogError($"设备布局注册失败: {ex.Message}");
			}
		}


		// 运行时初始化
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void InitializeInPlayer()
		{
			// A new play session starts here; the flag of a session that quit before is cleared.
			s_isApplicationQuitting = false;
			if (Application.isPlaying && !s_isApplicationQuitting)
			{
				Log("在运行时初始化 EvdeRoHIDDevice");
				RegisterHIDLayout();
			}
		}

		/// <summary>
		/// An early return also skips base.FinishSetup, which leaves every control property null.
		/// </summary>
		protected override void FinishSetup()
		{
			// 如果应用程序已退出，不进行设置
			if (s_isApplicationQuitting)
			{
				return;
			}

			Log("开始完成 EvdeRoHIDDevice 设置");

			try
			{
				// Any exception here is logged and rethrown, so device creation fails instead of
				// going on half set up.
				base.FinishSetup();

				// HID 设备使用字符串名称获取控件
				reportId = GetChildControl<IntegerControl>("reportId");
				qx_raw = GetChildControl<IntegerControl>("qx_raw");
				qy_raw = GetChildControl<IntegerControl>("qy_raw");
				qz_raw = GetChildControl<IntegerControl>("qz_raw");
				qw_raw = GetChildControl<IntegerControl>("qw_raw");
				Log("EvdeRoHIDDevice 控件初始化完成");
				Log(
					$"可用控件: reportId={reportId != null}, qx_raw={qx_raw != null}, qy_raw={qy_raw != null}, qz_raw={qz_raw != null}, qw_raw={qw_raw != null}");
			}
			catch (System.Exception ex)
			{
				LogError($"EvdeRoHIDDevice 设置失败: {ex.Message}");
				throw;
			}
		}

		/// <summary>
		/// AfterSceneLoad runs after the SubsystemRegistration hook, so the first registration
		/// happens before this subscription; each session adds one more handler, and that handler
		/// only sets the flag.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void SubscribeToApplicationQuitting() { Application.quitting += OnApplicationQuitting; }

		private static void OnApplicationQuitting() { s_isApplicationQuitting = true; }
	}
}
