/*
 * Drives AutoTaskScheduler end to end with scripted tasks and an in-memory device. The tests check
 * run order, failure escalation, stall and log-loop aborts, natural ends, pausing and stopping.
 * Create wires a vision engine with no templates, GameControl and TaskContext around the fake
 * device, and records every scheduler event in one queue as a short string, so tests assert on
 * order or presence. Each ScriptTask counts its rounds and runs a delegate per round, so a test
 * can fail, stall, log, pause or stop from inside a round.
 */
using System.Collections.Concurrent;
using System.Drawing;
using YysHelper.Core.Action;
using YysHelper.Core.Device;
using YysHelper.Core.Runtime;
using YysHelper.Core.Scheduling;
using YysHelper.Core.Vision;
using Xunit;

namespace YysHelper.Tests;

public sealed class SchedulerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("yys-scheduler").FullName;
    private readonly RunLog _log;
    private readonly AppConfig _config = new();
    private readonly FakeDevice _device = new();
    /// <summary>
    /// The scheduler raises events while the test thread polls the queue, so a concurrent queue is
    /// used.
    /// </summary>
    private readonly ConcurrentQueue<string> _events = new();

    public SchedulerTests()
    {
        _log = new RunLog(_dir, "test");
        // Zero action delays keep rounds fast. Both detectors stay off unless a test turns them
        // on, and tests lower RecoveryRetries where the retry limit matters.
        _config.Run = new RunConfig { ActionDelayMinMs = 0, ActionDelayMaxMs = 0, LogLoopDetection = false, LimitToastDetection = false, RecoveryRetries = 5 };
    }

    private (AutoTaskScheduler Scheduler, TaskContext Context) Create(params TaskConfig[] tasks)
    {
        // A 1280x720 engine matches the fake device's screen, and an empty template list leaves
        // nothing to find.
        var vision = new HalconVisionEngine(1280, 720);
        vision.LoadTemplates([]);
        var game = new GameControl(_device, vision, _config.Run, _log) { FailureDirectory = _dir };
        var context = new TaskContext(game, _log, _config, tasks);
        var scheduler = new AutoTaskScheduler(_log, context, 300000);
        scheduler.TaskStarted += task => _events.Enqueue("start " + task.Id);
        scheduler.TaskFinished += (task, outcome) => _events.Enqueue($"finish {task.Id} {outcome}");
        scheduler.ProgressChanged += (name, done, total) => _events.Enqueue($"progress {name} {done}/{total}");
        scheduler.TaskFailed += name => _events.Enqueue("failed " + name);
        scheduler.TaskNeedsAttention += (name, reason) => _events.Enqueue("attention " + name);
        scheduler.TaskWaiting += (task, wait) => _events.Enqueue("waiting " + task.Id);
        scheduler.StateChanged += state => _events.Enqueue("state " + state);
        return (scheduler, context);
    }

    private void RunToEnd(AutoTaskScheduler scheduler, params IGameTask[] tasks)
    {
        // Start returns true when a run begins, and the 20-second wait keeps a hung scheduler from
        // blocking the suite.
        Assert.True(scheduler.Start(tasks));
        Assert.True(scheduler.WaitForExit(20000));
    }

    [Fact]
    public void TasksRunByPriorityEachToMaxRunsAndLoopKeepsGoing()
    {
        // The tasks are passed late-first, yet a runs before b because priority 10 comes before
        // 20. Each task runs exactly MaxRuns rounds and reports progress after every round.
        var (scheduler, _) = Create(new TaskConfig { Id = "b", Loop = false });
        var late = new ScriptTask("b", 20, 3, (_, _, _) => TaskRunResult.Completed());
        var early = new ScriptTask("a", 10, 2, (_, _, _) => TaskRunResult.Completed());
        RunToEnd(scheduler, late, early);
        Assert.Equal(["state Running", "start a", "progress a 1/2", "progress a 2/2", "finish a Succeeded", "start b",
            "progress b 1/3", "progress b 2/3", "progress b 3/3", "finish b Succeeded", "state Idle"], _events);

        var (looping, _) = Create(new TaskConfig { Id = "loop", Loop = true });
        // The round delegate captures this variable so it can stop the scheduler from inside a
        // round.
        AutoTaskScheduler? handle = looping;
        // With Loop on, MaxRuns 1 does not end the task. It keeps going until Stop in round 5, and
        // no sixth round starts.
        var loop = new ScriptTask("loop", 10, 1, (round, _, _) =>
        {
            if (round == 5) handle.Stop();
            return TaskRunResult.Completed();
        });
        RunToEnd(looping, loop);
        Assert.Equal(5, loop.Rounds);
    }

    [Fact]
    public void RepeatedFailureRestartsTheGameOnceThenGivesUp()
    {
        // With screenshots on, a failed round saves a PNG into the directory set as
        // FailureDirectory.
        _config.Run.SaveFailureScreenshots = true;
        var (scheduler, _) = Create();
        // Every round fails with the same reason, so the policy restarts the game once through
        // ForceStopPackage. It then gives up after GiveUpAfterFailures rounds, even though MaxRuns
        // is 10.
        var task = new ScriptTask("boss", 10, 10, (_, _, _) => TaskRunResult.Failed("找不到按钮"));
        RunToEnd(scheduler, task);
        Assert.Equal(RecoveryEscalationPolicy.GiveUpAfterFailures, task.Rounds);
        Assert.Equal(1, _device.Restarts);
        Assert.Contains("attention boss", _events);
        Assert.Contains("finish boss Failed", _events);
        Assert.NotEmpty(Directory.GetFiles(_dir, "*.png"));
    }

    [Fact]
    public void DifferentFailuresGiveUpAfterRecoveryRetries()
    {
        // With only two retries, the retry limit decides when the task ends.
        _config.Run.RecoveryRetries = 2;
        var (scheduler, _) = Create();
        // Each reason gets one more x, so no failure repeats and no restart happens. The task
        // fails after the first round plus two retries, three rounds in all.
        var task = new ScriptTask("boss", 10, 10, (round, _, _) => TaskRunResult.Failed("失败 " + new string('x', round)));
        RunToEnd(scheduler, task);
        Assert.Equal(3, task.Rounds);
        Assert.Equal(0, _device.Restarts);
        Assert.Equal(3, _events.Count(e => e == "failed boss"));
        Assert.Contains("finish boss Failed", _events);
    }

    [Fact]
    public void StalledRoundIsAbortedAndTheTaskGoesOn()
    {
        var (scheduler, _) = Create();
        // A 300 ms stall timeout cuts short the first round, which blocks for up to 10 seconds.
        // That abort counts as a failure, and the second round completes, so the task still
        // succeeds.
        scheduler.StallTimeout = TimeSpan.FromMilliseconds(300);
        var task = new ScriptTask("stall", 10, 1, (round, _, token) =>
        {
            // Waiting on the token's handle returns as soon as the round is cancelled, so the
            // throw on the next line ends it.
            if (round == 1) token.WaitHandle.WaitOne(10000);
            token.ThrowIfCancellationRequested();
            return TaskRunResult.Completed();
        });
        RunToEnd(scheduler, task);
        Assert.Equal(2, task.Rounds);
        Assert.Contains("failed stall", _events);
        Assert.Contains("finish stall Succeeded", _events);
    }

    [Fact]
    public void LogLoopAbortsTheRound()
    {
        // With detection on and zero retries, the first loop found ends the task as Failed.
        _config.Run.LogLoopDetection = true;
        _config.Run.RecoveryRetries = 0;
        var (scheduler, _) = Create();
        var task = new ScriptTask("loop", 10, 1, (_, context, token) =>
        {
            // The loop also ends early once the token is cancelled, and the throw after it turns
            // that cancellation into the round's end.
            for (var i = 0; i < 200 && !token.IsCancellationRequested; i++)
            {
                context.Log.Info($"未找到目标，重试第 {i} 次");
                context.TouchProgress();
                Thread.Sleep(10);
            }
            token.ThrowIfCancellationRequested();
            return TaskRunResult.Completed();
        });
        RunToEnd(scheduler, task);
        Assert.Contains("finish loop Failed", _events);
        // The loop-detection reason is written into the run log file, so the text is searched
        // there.
        Assert.Contains("日志循环", File.ReadAllText(_log.FilePath));
    }

    [Fact]
    public void NaturalEndFinishesTheTask()
    {
        var (scheduler, _) = Create();
        // ResourceExhausted in round 2 ends task a as Succeeded after two of its ten rounds.
        var exhausted = new ScriptTask("a", 10, 10, (round, _, _) => round == 2 ? TaskRunResult.ResourceExhausted("体力不足") : TaskRunResult.Completed());
        var signalled = new ScriptTask("b", 20, 10, (_, context, token) =>
        {
            // A natural-end request from round 1 stops b after that round and still counts as
            // success.
            context.Signals!.RequestNaturalEnd("次数已达上限");
            token.ThrowIfCancellationRequested();
            return TaskRunResult.Completed();
        });
        RunToEnd(scheduler, exhausted, signalled);
        Assert.Equal(2, exhausted.Rounds);
        Assert.Equal(1, signalled.Rounds);
        Assert.Contains("finish a Succeeded", _events);
        Assert.Contains("finish b Succeeded", _events);
    }

    [Fact]
    public void PauseTakesEffectBetweenRounds()
    {
        var (scheduler, _) = Create();
        var task = new ScriptTask("p", 10, 3, (round, _, _) =>
        {
            // Pause is requested mid-round. The round still finishes, and no further round starts
            // until Resume.
            if (round == 1) scheduler.Pause();
            return TaskRunResult.Completed();
        });
        Assert.True(scheduler.Start([task]));
        Assert.True(TestEnv.WaitUntil(() => _events.Contains("state Paused")));
        // The sleep gives a second round time to start if the pause did not hold.
        Thread.Sleep(300);
        Assert.Equal(1, task.Rounds);
        scheduler.Resume();
        Assert.True(scheduler.WaitForExit(5000));
        Assert.Equal(3, task.Rounds);
    }

    [Fact]
    public void StopCutsAWaitShort()
    {
        var (scheduler, _) = Create();
        // Every round asks to wait ten minutes, so the scheduler sits in a wait after round 1.
        var task = new ScriptTask("w", 10, 3, (_, _, _) => TaskRunResult.Wait(TimeSpan.FromMinutes(10), "寄养中"));
        Assert.True(scheduler.Start([task]));
        Assert.True(TestEnv.WaitUntil(() => _events.Contains("waiting w")));
        // Stop ends the wait at once. The run exits through the Stopping state without any finish
        // event.
        scheduler.Stop();
        Assert.True(scheduler.WaitForExit(3000));
        Assert.DoesNotContain(_events, e => e.StartsWith("finish"));
        Assert.Contains("state Stopping", _events);
    }

    public void Dispose()
    {
        // The log is disposed first so its file is closed before the directory is deleted.
        _log.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Rounds is incremented atomically before each call, so the delegate sees 1 in the first round
    /// and the field holds the total afterwards.
    /// </summary>
    private sealed class ScriptTask(string id, int priority, int maxRuns, Func<int, TaskContext, CancellationToken, TaskRunResult> round) : IGameTask
    {
        public int Rounds;
        public string Id => id;
        public string DisplayName => id;
        public int Priority => priority;
        public int MaxRuns => maxRuns;
        public IReadOnlyList<string> StageLabels => [];
        public IReadOnlyList<string> RequiredTemplateNames => [];
        public TaskRunResult RunOnce(TaskContext context, CancellationToken cancellationToken) => round(Interlocked.Increment(ref Rounds), context, cancellationToken);
    }

    /// <summary>A device in memory: a plain screen and a record of game restarts.</summary>
    private sealed class FakeDevice : IDeviceBackend, IGameLaunchBackend
    {
        /// <summary>
        /// One plain-coloured PNG is drawn once and returned for every capture.
        /// </summary>
        private static readonly byte[] ScreenPng = TestEnv.Draw(1280, 720, g => g.Clear(Color.SteelBlue));
        public int Restarts;
        public bool IsConnected => true;
        public string Serial => "fake";
        public Size ScreenSize => new(1280, 720);
        public byte[] CapturePng() => ScreenPng;
        public void Tap(int x, int y) { }
        public void Swipe(int x1, int y1, int x2, int y2, int durationMs) { }
        public void KeyBack() { }
        public bool IsPackageInstalled(string packageName, int timeoutMs, CancellationToken cancellationToken) => true;
        public void LaunchPackage(string packageName, int timeoutMs, CancellationToken cancellationToken) { }
        /// <summary>
        /// Each force stop counts as a restart, and the escalation test expects exactly one.
        /// </summary>
        public void ForceStopPackage(string packageName, int timeoutMs, CancellationToken cancellationToken) => Restarts++;
        /// <summary>
        /// The same package name is always reported as foreground.
        /// </summary>
        public string? GetForegroundPackage(int timeoutMs, CancellationToken cancellationToken) => packageName;
        private const string packageName = "game";
        public void Dispose() { }
    }
}
