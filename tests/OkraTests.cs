using Xunit;

/// <summary>The Okra IMU device info and the standalone orientation controller ("Okra" scene).</summary>
public class OkraTests
{
    private const string Target = "OkraStandaloneController/target";
    private const string Info = "gui: === Okra 设备信息 ===\nSDK 版本: 1.0.5\n";

    /// <summary>The target's n-th shown rotation as signed Euler degrees (x, y, z).</summary>
    private static float[] Euler(Result r, int n) =>
        System.Text.RegularExpressions.Regex.Match(r.Show(Target, n), @"rotation=\((.*)\)").Groups[1].Value.Split(", ")
            .Select(v => (float.Parse(v, System.Globalization.CultureInfo.InvariantCulture) + 540) % 360 - 180).ToArray();

    private static float Yaw(Result r, int n) => Euler(r, n)[1];

    private static void AssertIdentity(Result r, int n) => Assert.All(Euler(r, n), v => Assert.InRange(v, -0.5f, 0.5f));

    [Fact]
    public void DeviceInfoIsShownAndLoggedAndFailsAfterShutdown()
    {
        using var app = new App();
        // R shuts the SDK down for half a second; the refresh in between reads a closed SDK.
        var r = app.Run("wait 0.1\ngui\nkey R\nwait 0.1\ncall OkraDeviceInfo RefreshDeviceInfo\nwait 0.1\ngui", "Okra");
        Assert.Contains(Info + "设备序列号: OKR105A2400137\n固件版本: 2.1.3\n版本组件: 2.1.3\n", r.Output);
        foreach (var line in new[] { "SDK 版本: 1.0.5", "设备序列号: OKR105A2400137", "设备固件版本: 2.1.3", "设备固件版本组件: 2.1.3" })
            Assert.Contains($"[OkraDeviceInfo] {line}\n", r.Output);
        Assert.Contains(Info + "设备序列号: 获取失败\n固件版本: 获取失败\n版本组件: 获取失败\n", r.Output);
    }

    [Fact]
    public void SamplesTurnTheTargetAfterInitialisingAndCalibrationZeroesIt()
    {
        using var app = new App();
        var r = app.Run(@"okra quat 0.92 0 0.38 0
            key Space
            wait 0.3
            show OkraStandaloneController/target
            gui
            wait 1
            show OkraStandaloneController/target
            gui
            key D
            wait 0.1
            key Space
            wait 0.1
            show OkraStandaloneController/target
            okra quat 0.7071 0 0.7071 0
            wait 0.1
            show OkraStandaloneController/target
            wait 1.8
            show OkraStandaloneController/target
            wait 1
            show OkraStandaloneController/target", "Okra");
        // Initialising: the sample is not applied, and Space does not calibrate.
        AssertIdentity(r, 0);
        Assert.Contains("gui: === Okra状态 ===\nSDK: ✅\nFusion: 初始化中\n数据: 1\n", r.Output);
        Assert.Contains("无法校准：正在初始化", r.Output);
        Assert.InRange(Yaw(r, 1), 44, 46);
        Assert.Matches(@"gui: === Okra状态 ===\nSDK: ✅\nFusion: ✅\n数据: 0\nX: \S+\nY: 44\.9°\n", r.Output);
        Assert.Matches(@"=== 当前状态 ===\nSDK初始化: True\nFusion初始化: False\nGetQuaternion: 0\n数据: X=\S+, Y=44\.9°", r.Output);
        // Space: the current orientation becomes the reference.
        AssertIdentity(r, 2);
        Assert.InRange(Yaw(r, 3), 44, 46);
        // Auto-calibration: once, 3 s after fusion became ready (about 4 s in).
        Assert.InRange(Yaw(r, 4), 44, 46);
        AssertIdentity(r, 5);
        Assert.Equal(1, r.Count("执行自动校准"));
    }

    [Fact]
    public void RReinitialisesAfterHalfASecondAndInitialisesAgain()
    {
        using var app = new App();
        var r = app.Run("okra quat 0.92 0 0.38 0\nwait 1.4\nkey R\nwait 0.3\nshow OkraStandaloneController/target\ngui\nwait 0.4\ngui", "Okra");
        string during = r.Output.Substring(0, r.Output.IndexOf("show " + Target));
        string after = r.Output.Substring(during.Length);
        Assert.InRange(Yaw(r, 0), 44, 46);
        Assert.Contains("gui: === Okra状态 ===\nSDK: ❌\nFusion: 初始化中\n\n", after);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(during, "初始化SDK"));
        Assert.Contains("初始化SDK...\n[OkraImuSDK] 初始化成功", after);
        // Fusion starts up again: no data for its first second.
        Assert.Contains("gui: === Okra状态 ===\nSDK: ✅\nFusion: 初始化中\n数据: 1\n", after);
    }
}
