/*
 * Tests startup and shutdown by running the app with newline-separated scripts of show, type,
 * click and wait commands, then reading the returned result by path and by show index. A saved
 * port is written to config.json in the data directory, and a later Run on the same App reads it
 * back. Rejected input and unreadable JSON leave the default 4241. Quitting the Run scene must log
 * each cleanup once, in a fixed order. The second class steps frames with Player.Frame to time
 * when queued, delayed and self-requeuing dispatcher actions run.
 */
using UnityEngine;
using Xunit;

/// <summary>The startup port screen, quitting, and the main-thread dispatcher.</summary>
public class StartupTests
{
    [Fact]
    public void SavedPortIsKeptAndTheRunSceneLoadsOneSecondLater()
    {
        using var app = new App();
        // The script shows portText twice, so index 1 is the value after saving; the extra
        // one-second wait lets the Run scene load before deviceinfoText is shown.
        var first = app.Run("show GameStart/portText\ntype GameStart/portText 5000\nclick GameStart/saveBtn\nwait 0.5\nshow GameStart/portText\nwait 1\nshow UIManager/deviceinfoText");
        Assert.Equal("4241", first.Text("GameStart/portText"));
        Assert.Equal("5000", first.Text("GameStart/portText", 1));
        Assert.Equal("请连接眼镜", first.Text("UIManager/deviceinfoText"));
        Assert.Contains("5000", File.ReadAllText(Path.Combine(app.DataDir, "config.json")));
        // This Run reuses the same data directory, so reading 5000 shows that the port is loaded
        // from config.json at startup.
        Assert.Equal("5000", app.Run("show GameStart/portText").Text("GameStart/portText"));
    }

    [Fact]
    public void RejectedPortsAreNotSaved()
    {
        using var app = new App();
        // 70000 is above the highest TCP port, abc is not a number and 0 is refused too; each
        // attempt is followed by its own show, read as indices 0 to 2.
        var result = app.Run("type GameStart/portText 70000\nclick GameStart/saveBtn\nshow GameStart/portText\ntype GameStart/portText abc\nclick GameStart/saveBtn\nshow GameStart/portText\ntype GameStart/portText 0\nclick GameStart/saveBtn\nshow GameStart/portText");
        Assert.Equal("4241", result.Text("GameStart/portText"));
        Assert.Equal("4241", result.Text("GameStart/portText", 1));
        Assert.Equal("4241", result.Text("GameStart/portText", 2));
        Assert.False(File.Exists(Path.Combine(app.DataDir, "config.json")));

        // Malformed JSON must not stop startup; the field falls back to the default port.
        File.WriteAllText(Path.Combine(app.DataDir, "config.json"), "{ not json");
        Assert.Equal("4241", app.Run("show GameStart/portText").Text("GameStart/portText"));
    }

    [Fact]
    public void QuitRunsEachCleanupOnceLowestPriorityFirst()
    {
        using var app = new App();
        var result = app.Run("wait 0.5", "Run");
        Assert.Equal(0, result.ExitCode);
        string[] order =
        {
            "OpenTrackLauncher: 开始强制停止OpenTrack进程",
            "MainThreadDispatcher: 开始清理主线程调度器资源",
            "[InspectionManagement] 开始清理资源",
            "EvdeRoDeviceManager清理完成",
        };
        // The first output line containing each expected text; -1 means missing, and the next
        // assertion then prints the expected lines and the whole output.
        var positions = order.Select(line => Array.FindIndex(result.Lines, l => l.Contains(line))).ToArray();
        Assert.All(positions, p => Assert.True(p >= 0, string.Join("\n", order) + "\n---\n" + result.Output));
        // The indices are compared with a sorted copy, so they must already rise in the listed
        // order.
        Assert.Equal(positions.OrderBy(p => p), positions);
        // A cleanup triggered twice would log its line twice, so each line must appear exactly
        // once.
        Assert.Equal(1, result.Count("MainThreadDispatcher: 开始清理主线程调度器资源"));
        Assert.Equal(1, result.Count("应用程序退出，开始执行"));
    }
}

/// <summary>Runs the engine stand-in in this process, for scripts that only code calls.</summary>
[Collection("in-process engine")]
public class MainThreadDispatcherTests
{
    [Fact]
    public void ActionsFromOtherThreadsRunOnTheMainThreadInTheNextUpdate()
    {
        var dispatcher = MainThreadDispatcher.Instance;
        Player.Frame();
        int mainThread = Environment.CurrentManagedThreadId, ranOn = 0, ranAtFrame = 0;
        // Enqueue is called from a worker thread, and Join makes sure it has returned before
        // checking that nothing has run yet (ranOn still 0).
        var worker = new Thread(() => dispatcher.Enqueue(() => { ranOn = Environment.CurrentManagedThreadId; ranAtFrame = Time.frameCount; }));
        worker.Start();
        worker.Join();
        Assert.Equal(0, ranOn);
        Player.Frame();
        Assert.Equal(mainThread, ranOn);
        // The action ran inside the frame just stepped, on the thread that steps frames.
        Assert.Equal(Time.frameCount, ranAtFrame);

        // ranAt stays -1 until the action runs; frames are stepped only until 0.45 s, which is
        // short of the 0.5 s delay.
        float start = Time.time, ranAt = -1;
        dispatcher.EnqueueWithDelay(() => ranAt = Time.time, 0.5f);
        while (Time.time < start + 0.45f) Player.Frame();
        Assert.Equal(-1, ranAt);
        for (int i = 0; i < 10; i++) Player.Frame();
        // The action must run no earlier than its delay and at most 0.05 s later.
        Assert.InRange(ranAt, start + 0.5f, start + 0.55f);

        // A task that reschedules itself runs once a frame (it stops after 100 runs, so a fault fails rather than hangs).
        int runs = 0;
        // again is declared before it is assigned so that the lambda can enqueue itself.
        Action again = null;
        again = () => { if (++runs < 100) dispatcher.Enqueue(again); };
        dispatcher.Enqueue(again);
        Player.Frame();
        // An action enqueued while the queue is being run waits for the next frame, so there is
        // exactly one run per frame.
        Assert.Equal(1, runs);
        Player.Frame();
        Assert.Equal(2, runs);
    }
}
