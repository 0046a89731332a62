using System.Reflection;
using ZhuBaoTool;

namespace ZhuBaoTool.Tests;

/// <summary>The engine's entry points, run through ZhubaoSession over the dm stand-in.</summary>
public sealed class EngineTests : IDisposable
{
    /// <summary>Puts the resolution dialog on screen so that step passes quickly.</summary>
    private static readonly string[] Display = { "xianshi.bmp 10 10", "xiala.bmp 10 40", "fenbianlv.bmp 10 70", "queding.bmp 600 500" };

    private readonly TempRoot _root = new();
    private readonly LogLines _log = new();
    private readonly ZhubaoSlotSettings _s = new();

    public void Dispose() => _root.Dispose();

    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 600 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    private ZhubaoSession Session(CancellationToken ct = default, Func<bool>? paused = null) =>
        // As RunMainAsync seeds it, the client size is the 1280×1024 layout.
        new(new dmsoft(), IntPtr.Zero, ct, _log.Add, _root.Path, _s, paused ?? (() => false)) { ClientW = 1280, ClientH = 1024 };

    [Fact]
    public async Task QuickBuyBuysUpToTheTarget()
    {
        using var scene = new Scene(Display.Concat(new[] { "goumai.bmp 400 300" }).ToArray());
        _s.DailyExclusiveMode = 1;
        _s.DailyQuickBuyCount = 3;

        await ZhubaoEngine.RunOtherTasksAsync(Session());

        Assert.True(_log.Has("第 3 次购买完成"), _log.ToString());
        Assert.False(_log.Has("第 4 次购买完成"));
        // The first click selects the item 66 px above the centre of the 32×16 buy picture.
        Assert.Contains("dm: LeftClick 416,242", scene.Printed);
    }

    [Fact]
    public async Task DailyTaskRunsItsFirstStepsFromTheScene()
    {
        using var scene = new Scene(Display.Concat(new[] { "beibao.bmp 100 900" }).ToArray());
        _s.DailyQizhenGe = true;

        await ZhubaoEngine.RunDailyTasksAsync(Session());

        Assert.True(_log.Has("回门派：打开背包"), _log.ToString());
        Assert.Contains("dm: LeftClick 116,908", scene.Printed);
        Assert.True(_log.Has("回门派：未识别到回门派卷轴"));
        Assert.False(_log.Has("奇珍阁结束"));
    }

    [Fact]
    public async Task DailyTasksStopWithoutMaterialOrSelection()
    {
        using var scene = new Scene(Display);
        await ZhubaoEngine.RunDailyTasksAsync(Session());
        Assert.True(_log.Has("未选择可执行任务"), _log.ToString());

        File.Delete(_root.Combine("img", "richang", "gongneng.bmp"));
        _s.DailyQizhenGe = true;
        // Through the runner, as the panel starts it: the error comes out as itself.
        var ctx = Session();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ZhubaoEngineStaRunner.RunAsync(() => ZhubaoEngine.RunDailyTasksAsync(ctx), default));
        Assert.Contains("缺少日常素材", ex.Message);
        Assert.Contains("gongneng.bmp", ex.Message);
    }

    [Fact]
    public async Task AccountSwitchLogsTheNextAccountIn()
    {
        using var scene = new Scene("fuwuqixuanze.bmp 640 200", "三区一服 500 250", "querenxuanze.bmp 640 700",
            "shuruzhanghao.bmp 500 300", "houzhuixiala.bmp 700 330", "@qq.com 700 360", "shurumima.bmp 500 400",
            "jinruyouxi.bmp 640 800", "xuanzejuese.bmp 540 300", "yueka.bmp 1200 20");
        _s.Accounts.Add(new AccountInfo
        {
            DaQu = "第三大区", QuFu = "三区一服", Username = "player1", Suffix = "@qq.com", Password = "secret", CharA = "甲",
        });

        Assert.True(await ZhubaoEngine.SwitchToNextAccountAsync(Session()), _log.ToString());

        Assert.Contains("dm: SendString player1", scene.Printed);
        Assert.Equal(0, _s.CurrentAccountIndex);
    }

    [Fact]
    public async Task AccountSwitchRefusesAnEmptyListAndABlankAccount()
    {
        using var scene = new Scene();
        Assert.False(await ZhubaoEngine.SwitchToNextAccountAsync(Session()));
        Assert.True(_log.Has("滚号：账号列表为空"));

        _s.Accounts.Add(new AccountInfo { Username = "" });
        Assert.False(await ZhubaoEngine.SwitchToNextAccountAsync(Session()));
        Assert.True(_log.Has("滚号：账号 1 未配置，停止"));
        Assert.Equal(-1, _s.CurrentAccountIndex);
    }

    [Fact]
    public async Task CaptureReportsAMissingDictionaryOrTemplate()
    {
        using var scene = new Scene(Display);
        File.Delete(_root.Combine("字库.txt"));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ZhubaoEngine.RunMainAsync(Session()));
        Assert.Contains("字库.txt", ex.Message);

        File.WriteAllText(_root.Combine("字库.txt"), "");
        foreach (var f in Directory.GetFiles(_root.Combine("img", "zhuabb", "1")))
            File.Delete(f);
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ZhubaoEngine.RunMainAsync(Session()));
        Assert.Contains("缺少模板图", ex.Message);
    }

    [Fact]
    public async Task CaptureTravelsToTheFixedPointAndGrabsAnAdultPet()
    {
        // Fixed point 1 of 玄武岛, as the capture tab fills it in.
        var point = ZhubaoFixedPoints.GetCoordString(0, 1).Split(',');
        _s.MapIndex = 0;
        _s.FixedPointIndex = 1;
        _s.CoordX = point[0];
        _s.CoordY = point[1];
        using var scene = new Scene(Display.Concat(new[]
        {
            "zhenshoupeiyang.bmp 300 300", "tishenglingxing.bmp 300 340", "chuansong.bmp 300 380",
            "suzhou.bmp 1100 60", "ditu1.bmp 1100 100", "ditu2.bmp 1100 140", "gong.bmp 200 500",
            "yunsier.bmp 200 540", "shengshoushan.bmp 200 580", "zuobiao.bmp 400 600", "yidong.bmp 400 640",
            point[0] + "," + point[1] + " 1000 30", // the coordinate readout, top right
            "chengnian1.bmp 700 450",
        }).ToArray());
        using var cts = new CancellationTokenSource();
        var ctx = Session(cts.Token);

        var run = ZhubaoEngineStaRunner.RunAsync(() => ZhubaoEngine.RunMainAsync(ctx), cts.Token);
        // The grab clicks 40,34 past the pet's picture.
        await Until(() => scene.Printed.Contains("dm: LeftClick 740,484") || run.IsCompleted);
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.True(_log.Has("识别到指定坐标并开始攻击 " + point[0] + "," + point[1]), _log.ToString());
    }

    /// <summary>One of the engine's private steps, with the 0.9 threshold.</summary>
    private static Task Private(string method, ZhubaoSession ctx) =>
        (Task)typeof(ZhubaoEngine).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { ctx, 0.9 })!;

    [Fact]
    public async Task BagCleanupsStepPastAKeptPetToTheNextOne()
    {
        foreach (var method in new[] { "Wu7LowBagCleanAsync", "ClearBag78Async" })
        {
            // Two renamed pets under the list, and no root-bone picture that either cleanup releases.
            using var scene = new Scene("zhenshouliebiao.bmp 100 100", "啊 100 120", "啊 100 150");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            await Private(method, Session(cts.Token));

            Assert.Contains("dm: MoveTo 125,160", scene.Printed);
        }
        Assert.True(_log.Has("未识别已改名珍兽，清理完成"), _log.ToString());
    }

    [Fact]
    public async Task MonsterTimeoutTurnsAttackBackOn()
    {
        using var scene = new Scene("xiaoguaishou1.bmp 600 400");
        Assert.False(await (Task<bool>)Private("SmallMonsterAsync", Session()));
        // Once to stop attacking when the monster came, once to start again.
        Assert.Equal(2, scene.Printed.Split('\n').Count(l => l.Trim() == "dm: KeyPress 76"));
    }

    [Fact]
    public async Task CancellingAWaitEndsTheRun()
    {
        using var scene = new Scene(Display);
        _s.DailyExclusiveMode = 3;
        using var cts = new CancellationTokenSource();
        var ctx = Session(cts.Token);

        var run = ZhubaoEngineStaRunner.RunAsync(() => ZhubaoEngine.RunOtherTasksAsync(ctx), cts.Token);
        await Until(() => _log.Has("自动喊话：发送上一条") || run.IsCompleted);
        // The shout loop now waits out its interval (at least 360 s).
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Contains("dm: KeyPress 13", scene.Printed);
    }

    [Fact]
    public async Task PauseUnbindsAndRebindsUntilTheRebindHolds()
    {
        using var scene = new Scene();
        bool paused = true;
        int entered = 0, left = 0;
        var ctx = Session(paused: () => paused);
        ctx.EnterPause = () => entered++;
        // The first rebind fails, as the panel's LeavePause does, and puts the run back into pause.
        ctx.LeavePause = () => paused = ++left == 1;

        var wait = ctx.DelayMsAsync(10);
        await Until(() => entered == 1);
        Assert.False(wait.IsCompleted);

        paused = false;
        await Until(() => left == 1);
        Assert.True(paused);
        Assert.False(wait.IsCompleted);

        paused = false;
        await wait;
        Assert.Equal(2, left);
        Assert.Equal(1, entered);
    }
}
