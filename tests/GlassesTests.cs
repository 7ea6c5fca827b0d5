/*
 * Drives the Run scene through stdin commands that add simulated HID glasses, feed them
 * quaternions, click and type into UIManager controls, then checks the printed show lines and, for
 * the forwarding tests, the UDP datagrams caught by a loopback Listener. Each test builds its own
 * App, so settings and saved state start empty. Show lines are read by occurrence index, so each
 * assertion's n matches the order of that path's show commands in the script. Text such as the
 * orientation readout is parsed with Value, which takes the number after the last colon.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>Glasses connection, orientation display, OpenTrack UDP forwarding, calibration.</summary>
public class GlassesTests
{
    private const string Connect = "hid add 1155 22339 Glasses\nwait 1.2\n";
    /// <summary>45 degrees about X (pitch).</summary>
    private const string Pitch45 = "hid quat Glasses 0.92388 0.38268 0 0\n";

    /// <summary>
    /// Invariant culture keeps the decimal point parsing the same on any locale; a text like
    /// "X:45.0" yields 45.
    /// </summary>
    private static float Value(Result result, string path, int n = 0) =>
        float.Parse(result.Text(path, n).Split(':').Last(), System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void ConnectingAndRemovingGlassesUpdatesTheUI()
    {
        using var app = new App();
        var result = app.Run(Connect + "show UIManager/deviceConnectStateText\nshow UIManager/deviceNameText\nshow UIManager/StartCalibrationBtn\nshow UIManager/WaitingForConnection\n" +
            "hid remove Glasses\nwait 0.5\nshow UIManager/deviceConnectStateText\nshow UIManager/StartCalibrationBtn\nclick UIManager/BasicSettingsBtn\nshow UIManager/NotConnectedBox", "Run");
        Assert.Contains("已连接", result.Text("UIManager/deviceConnectStateText"));
        Assert.Equal("Glasses", result.Text("UIManager/deviceNameText"));
        Assert.StartsWith("active=True interactable=True", result.Show("UIManager/StartCalibrationBtn"));
        Assert.StartsWith("active=False", result.Show("UIManager/WaitingForConnection"));
        Assert.Contains("未连接", result.Text("UIManager/deviceConnectStateText", 1));
        Assert.StartsWith("active=False", result.Show("UIManager/StartCalibrationBtn", 1));
        Assert.StartsWith("active=True", result.Show("UIManager/NotConnectedBox"));
        // Each command line counts once and each rejected one is subtracted, so exactly one
        // command to the glasses must have been accepted.
        Assert.Equal(1, result.Count("glasses Glasses: command") - result.Count("rejected"));
    }

    [Fact]
    public void OnlyMatchingDevicesAreTakenAndTheMovingOneBecomesActive()
    {
        using var app = new App();
        // The first device's ids do not match and it never shows; of the two matching ones Second
        // is shown until First's quaternion changes between readings.
        var result = app.Run("hid add 1 2 Other\nwait 1.2\nshow UIManager/deviceNameText\nhid add 6127 47126 Second\nhid add 1155 22339 First\nwait 1.2\nshow UIManager/deviceNameText\n" +
            "hid quat First 0.9 0.1 0 0\nwait 0.6\nhid quat First 0.8 0.2 0 0\nwait 0.6\nshow UIManager/deviceNameText", "Run");
        Assert.DoesNotContain("Other", result.Text("UIManager/deviceNameText"));
        Assert.Equal("Second", result.Text("UIManager/deviceNameText", 1));
        Assert.Equal("First", result.Text("UIManager/deviceNameText", 2));
        Assert.Contains("glasses First: command", result.Output);
        Assert.DoesNotContain("glasses Other: command", result.Output);
    }

    [Fact]
    public void SamplesShowAsDegreesAndADisabledAxisShowsZero()
    {
        using var app = new App();
        // Toggling the X axis off must leave the raw reading at 45 while the forwarded value drops
        // to exactly 0.
        var result = app.Run(Connect + Pitch45 + "wait 0.2\nshow UIManager/rawXdataText\nshow UIManager/toOpenTrackXdataText\ntoggle UIManager/xAxisToggle off\nwait 0.2\nshow UIManager/rawXdataText\nshow UIManager/toOpenTrackXdataText", "Run");
        Assert.Equal(45f, Value(result, "UIManager/rawXdataText"), 0.1f);
        Assert.Equal(45f, Value(result, "UIManager/toOpenTrackXdataText"), 0.1f);
        Assert.Equal(45f, Value(result, "UIManager/rawXdataText", 1), 0.1f);
        Assert.Equal(0f, Value(result, "UIManager/toOpenTrackXdataText", 1));
    }

    /// <summary>Collects the (yaw, pitch, roll) of every datagram that reaches a loopback port; the
    /// empty one of UIManager's reachability probe is left out.</summary>
    private sealed class Listener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, read back through Port.
        /// </summary>
        private readonly UdpClient _client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly List<double[]> Samples = new List<double[]>();
        /// <summary>
        /// Sizes and Samples are both guarded by locking Samples, since the receive thread fills
        /// them while the test reads.
        /// </summary>
        public readonly List<int> Sizes = new List<int>();
        public int Port => ((IPEndPoint)_client.Client.LocalEndPoint).Port;

        public Listener()
        {
            // The socket is read directly: UdpClient.Dispose clears its Client, which a Receive racing it would hit.
            Socket socket = _client.Client;
            new Thread(() =>
            {
                try
                {
                    var buffer = new byte[1024];
                    while (true)
                    {
                        // Slicing copies only the bytes this datagram filled, so its length is the
                        // datagram's size.
                        byte[] data = buffer[..socket.Receive(buffer)];
                        if (data.Length == 0) continue;
                        lock (Samples) Sizes.Add(data.Length);
                        // Indices 3 to 5 read the doubles at byte offsets 24, 32 and 40, the last
                        // three of the six doubles in a 48-byte datagram.
                        lock (Samples) Samples.Add(Enumerable.Range(3, 3).Select(i => BitConverter.ToDouble(data, i * 8)).ToArray());
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _client.Dispose();
    }

    [Fact]
    public void ForwardsTheCalibratedOrientationWhileRunning()
    {
        using var app = new App();
        using var listener = new Listener();
        // 20 degrees of yaw marks the samples sent with the X axis off; 60 degrees those sent after the stop.
        var result = app.Run(Connect + Pitch45 +
            $"type UIManager/ipInput 127.0.0.1\ntype UIManager/portInput {listener.Port}\nclick UIManager/toggleOpenTrackUDP\nwait 0.3\n" +
            "toggle UIManager/xAxisToggle off\nhid quat Glasses 0.9087 0.3696 0.1602 -0.0652\nwait 0.3\ntoggle UIManager/xAxisToggle on\n" +
            "click UIManager/StartCalibrationBtn\nshow UIManager/CalibratedText\nwait 0.3\nclick UIManager/toggleOpenTrackUDP\nhid quat Glasses 0.866 0 0.5 0\nwait 0.5", "Run");
        // Run returns once the program quits, so the pause lets the receive thread take the last
        // datagrams still in flight.
        Thread.Sleep(200);
        double[][] samples;
        lock (listener.Samples) samples = listener.Samples.ToArray();
        Assert.All(listener.Sizes, size => Assert.Equal(48, size));
        // Before calibration the pure pitch quaternion must arrive as 45° pitch with yaw and roll
        // near zero.
        Assert.Contains(samples, s => Math.Abs(s[1] - 45) < 0.2 && Math.Abs(s[0]) < 0.01 && Math.Abs(s[2]) < 0.01);
        var xOff = samples.Where(s => Math.Abs(s[0] - 20) < 0.5).ToArray();
        Assert.NotEmpty(xOff);
        // With the X axis off, pitch is sent as an exact 0 rather than a small value.
        Assert.All(xOff, s => Assert.Equal(0, s[1]));
        // The final datagram comes after calibration made the current pose the reference, so yaw,
        // pitch and roll are all near 0.
        Assert.All(samples.Last(), v => Assert.Equal(0, v, 0.01));
        // No sample above 25° of yaw shows the 60° pose sent after the stop never left.
        Assert.DoesNotContain(samples, s => Math.Abs(s[0]) > 25);
        Assert.Equal("已校准", result.Text("UIManager/CalibratedText"));
    }

    [Fact]
    public void EmptyOrInvalidTargetsStopOrRefuseTheOutput()
    {
        using var app = new App();
        using var listener = new Listener();
        // The port "4x", the empty port, then an IP with an octet over 255 and a port above 65535
        // are tried in turn, each with its own show or yaw marker.
        var result = app.Run(Connect + Pitch45 +
            $"type UIManager/ipInput 127.0.0.1\ntype UIManager/portInput {listener.Port}\nclick UIManager/toggleOpenTrackUDP\nwait 0.3\n" +
            "type UIManager/portInput 4x\nhid quat Glasses 0.9659 0 0.2588 0\nwait 0.8\n" +
            "type UIManager/portInput\nshow UIManager/toggleOpenTrackUDP\nwait 0.3\n" +
            "type UIManager/ipInput 300.1.1.1\ntype UIManager/portInput 70000\nshow UIManager/ipInput/Text\nshow UIManager/portInput/Text\nhid quat Glasses 0.866 0 0.5 0\nwait 0.3", "Run");
        Thread.Sleep(200);
        // With the port empty the UDP toggle stays visible but cannot be clicked.
        Assert.StartsWith("active=True interactable=False", result.Show("UIManager/toggleOpenTrackUDP"));
        // A red text colour marks the invalid IP; the port field is checked the same way below.
        Assert.Contains("color=RGBA(1.000, 0.000, 0.000", result.Show("UIManager/ipInput/Text"));
        Assert.Contains("color=RGBA(1.000, 0.000, 0.000", result.Show("UIManager/portInput/Text"));
        lock (listener.Samples)
        {
            // A port that is no number leaves the output where it was (30 degrees of yaw); after the stop nothing is sent (60 degrees).
            Assert.Contains(listener.Samples, s => Math.Abs(s[0] - 30) < 0.5);
            Assert.DoesNotContain(listener.Samples, s => Math.Abs(s[0] - 60) < 1);
        }
    }

    [Fact]
    public void AutoCalibrationZeroesTheForwardedPoseOnceTheReadingsHoldStill()
    {
        using var app = new App();
        // The pose is held still at 45° pitch; the shows at about 3 s, 5.5 s and 8.5 s catch it
        // before, during and after auto-calibration.
        var result = app.Run(Connect + Pitch45 + "wait 3\nshow UIManager/toOpenTrackXdataText\nwait 2.5\nshow UIManager/CalibratedText\nshow UIManager/toOpenTrackXdataText\nshow UIManager/rawXdataText\nwait 3\nshow UIManager/CalibratedText\nshow UIManager/StartCalibrationBtn/Text", "Run");
        Assert.Equal(45f, Value(result, "UIManager/toOpenTrackXdataText"), 0.1f);
        Assert.Equal("校准中...", result.Text("UIManager/CalibratedText"));
        // During calibration the forwarded value is already zeroed while the raw reading below
        // stays at 45.
        Assert.Equal(0f, Value(result, "UIManager/toOpenTrackXdataText", 1), 0.01f);
        Assert.Equal(45f, Value(result, "UIManager/rawXdataText"), 0.1f);
        Assert.StartsWith("active=False", result.Show("UIManager/CalibratedText", 1));
        Assert.Equal("重新校准", result.Text("UIManager/StartCalibrationBtn/Text"));
    }
}
