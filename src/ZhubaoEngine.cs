/*
 * Drives the game client through the DmSoft plugin held by ZhubaoSession. Every step looks for a
 * bitmap or a dictionary string on screen, then moves the cursor, clicks or sends keys, and waits
 * briefly so the client can redraw. RunMainAsync reads settings, runs the travel-to-coordinate
 * initialization and hands control to CaptureLoopAsync. That loop grabs adult pets, sorts the pet
 * bag by releasing or renaming entries, and runs the aptitude-raising flow when the bag is full.
 * RunDailyTasksAsync and RunOtherTasksAsync run the task groups picked in settings, and
 * SwitchToNextAccountAsync logs out and into the next configured account. All helpers share the
 * session's plugin handle, cancellation token, counters and flags, so the bitmap folder set by
 * SetPath and the active dictionary must match the pictures and strings a step searches for.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace ZhuBaoTool;

/// <summary>抓珍兽主流程、日常/其他任务与滚号；状态均取自 ZhubaoSession。</summary>
internal static class ZhubaoEngine
{
    /// <summary>
    /// Puts the settings into the "reached 9" state: Savvy9 on and Savvy4 off. It returns early
    /// when that state already holds, so the change notification fires only on a real change.
    /// loggedOnce belongs to the caller and limits the log line to one per TiWu attempt, even when
    /// the value 9 is read on several passes.
    /// </summary>
    private static void TryAutoCommitSavvy9(ZhubaoSession ctx, ref bool loggedOnce)
    {
        if (ctx.S.Savvy9 && !ctx.S.Savvy4) return;
        ctx.S.Savvy9 = true;
        ctx.S.Savvy4 = false;
        ctx.NotifySavvyFlagsChanged();
        if (!loggedOnce)
        {
            loggedOnce = true;
            ctx.LogLine("已识别悟性为9，已自动勾选「已悟9」");
        }
    }

    /// <summary>小怪兽检测；等待其离开后恢复攻击，超时返回 false。</summary>
    private static async Task<bool> SmallMonsterAsync(ZhubaoSession ctx, double th)
    {
        // Returns true at once when neither monster picture is visible. Throughout this file a hit
        // also needs non-negative coordinates: a found index paired with a negative x or y counts
        // as a miss.
        int findX = 0, findY = 0;
        if (ctx.RegionFind(5, "xiaoguaishou1.bmp|xiaoguaishou2.bmp", th, out findX, out findY) == -1 || findX < 0 || findY < 0)
            return true;
        ctx.LogLine("检测到小怪兽来袭，停止攻击");
        // Per the log, pressing l here stops attacking while the monster is near. The same key is
        // pressed again at the end of this method to resume once the monster has gone, and before
        // a timeout returns, so every return leaves auto attack on as it was.
        await ctx.KeyComboAsync("l").ConfigureAwait(false);

        // Polls every 500 ms until both pictures are gone. The counter is tested only after the
        // delay, so about 61 checks (roughly 30 s) run before the method gives up with false.
        // CaptureLoopAsync reads that false as "skip this round".
        for (int monsterWaitIter = 0; ; monsterWaitIter++)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (ctx.RegionFind(5, "xiaoguaishou1.bmp|xiaoguaishou2.bmp", th, out findX, out findY) == -1 ||
                findX < 0 || findY < 0)
                break;
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
            if (monsterWaitIter >= 60)
            {
                ctx.LogLine("小怪兽检测超时（30秒），跳过本轮");
                await ctx.KeyComboAsync("l").ConfigureAwait(false);
                return false;
            }
        }

        // Debounce: the monster must be absent on three checks in a row, 500 ms apart. A sighting
        // resets the count to zero and repeats the same bounded 30 s wait, so a monster that drops
        // out of view for one frame does not end the wait early.
        int debounceOk = 0;
        while (debounceOk < 3)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
            if (ctx.RegionFind(5, "xiaoguaishou1.bmp|xiaoguaishou2.bmp", th, out findX, out findY) != -1 &&
                findX >= 0 && findY >= 0)
            {
                ctx.LogLine("小怪兽去抖检测到仍在附近，继续等待");
                debounceOk = 0;
                for (int monsterWaitIter = 0; ; monsterWaitIter++)
                {
                    ctx.Ct.ThrowIfCancellationRequested();
                    if (ctx.RegionFind(5, "xiaoguaishou1.bmp|xiaoguaishou2.bmp", th, out findX, out findY) == -1 ||
                        findX < 0 || findY < 0)
                        break;
                    await ctx.DelayMsAsync(500).ConfigureAwait(false);
                    if (monsterWaitIter >= 60)
                    {
                        ctx.LogLine("小怪兽检测超时（30秒），跳过本轮");
                        await ctx.KeyComboAsync("l").ConfigureAwait(false);
                        return false;
                    }
                }
                continue;
            }
            debounceOk++;
        }

        // The extra 3 s after confirmed absence lets the area settle before attacking resumes.
        // Without it, auto attack could restart while the monster is still just outside the search
        // region.
        ctx.LogLine("小怪兽已确认离开，等待3秒后恢复攻击");
        await ctx.DelayMsAsync(3000).ConfigureAwait(false);

        ctx.LogLine("检测到小怪兽已离开，即将开启自动攻击");
        await ctx.KeyComboAsync("l").ConfigureAwait(false);
        await ctx.DelayMsAsync(200).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Clicks the release button, then polls every 200 ms for up to 3 s (15 polls) for either
    /// confirm picture. Returns false when the release button is not visible or no confirm appears.
    /// Callers then set ReleaseRestart so the bag is closed and reopened before scanning again.
    /// </summary>
    private static async Task<bool> ReleaseFlowAsync(ZhubaoSession ctx, double th)
    {
        int findX = 0, findY = 0;
        if (ctx.RegionFind(5, "fangsheng.bmp", th, out findX, out findY) == -1 || findX < 0 || findY < 0)
            return false;
        await ctx.ClickImageCenterAsync("fangsheng.bmp", findX, findY).ConfigureAwait(false);
        for (int waited = 0; waited < 3000; waited += 200)
        {
            await ctx.DelayMsAsync(200).ConfigureAwait(false);
            // This search uses a fixed 0.93 threshold instead of the user threshold th. The
            // returned index says which name in the "a|b" list matched: 0 means queding.bmp and 1
            // means queding2.bmp. The click is then centered on that file's size.
            int qr = ctx.RegionFind(5, "queding.bmp|queding2.bmp", 0.93, out findX, out findY);
            if (qr != -1 && findX >= 0 && findY >= 0)
            {
                string pq = qr == 0 ? "queding.bmp" : "queding2.bmp";
                await ctx.ClickImageCenterAsync(pq, findX, findY).ConfigureAwait(false);
                return true;
            }
        }
        ctx.LogLine("放生目标失败，需重新打开背包检测");
        return false;
    }

    /// <summary>
    /// Classifies the entry shown next to the pet-list anchor. It returns 1 for a variant marker
    /// picture, 2 for the text "宝宝", and 0 when neither is found or the anchor itself is missing;
    /// findX/findY hold the hit or -1. The variant check runs first, so an entry matching both is
    /// reported as 1. The search box starts 20 px left of the anchor and spans 100 px wide by 170
    /// px tall below it.
    /// </summary>
    private static int DetectVariantOrBaby(ZhubaoSession ctx, double th, out int findX, out int findY)
    {
        int zx, zy;
        if (ctx.RegionFind(5, "zhenshouliebiao.bmp", th, out zx, out zy) == -1 || zx < 0 || zy < 0)
        {
            findX = findY = -1;
            return 0;
        }
        if (ctx.Dm.FindPic(zx - 20, zy, zx + 80, zy + 170, "bianyi.bmp|bianyi1.bmp", "000000", th, 0, out findX, out findY) != -1 &&
            findX >= 0 && findY >= 0)
            return 1;
        if (ctx.Dm.FindStr(zx - 20, zy, zx + 80, zy + 170, "宝宝", "fffdea-000000", 0.9, out findX, out findY) != -1 &&
            findX >= 0 && findY >= 0)
            return 2;
        findX = findY = -1;
        return 0;
    }

    /// <summary>
    /// Same anchor and search box as DetectVariantOrBaby, looking for the text "成年". Returns false
    /// with -1 coordinates when the list anchor is not on screen.
    /// </summary>
    private static bool DetectAdult(ZhubaoSession ctx, double th, out int findX, out int findY)
    {
        int zx, zy;
        if (ctx.RegionFind(5, "zhenshouliebiao.bmp", th, out zx, out zy) == -1 || zx < 0 || zy < 0)
        {
            findX = findY = -1;
            return false;
        }
        return ctx.Dm.FindStr(zx - 20, zy, zx + 80, zy + 170, "成年", "fffdea-000000", 0.9, out findX, out findY) != -1 &&
               findX >= 0 && findY >= 0;
    }

    /// <summary>
    /// Same anchor and box, looking for "啊". That is the name ProcessChengNianAsync gives to kept
    /// material pets, so a hit marks an entry that was renamed earlier.
    /// </summary>
    private static bool FindAh(ZhubaoSession ctx, double th, out int findX, out int findY)
    {
        int zx, zy;
        if (ctx.RegionFind(5, "zhenshouliebiao.bmp", th, out zx, out zy) == -1 || zx < 0 || zy < 0)
        {
            findX = findY = -1;
            return false;
        }
        return ctx.Dm.FindStr(zx - 20, zy, zx + 80, zy + 170, "啊", "fffdea-000000", 0.9, out findX, out findY) != -1 &&
               findX >= 0 && findY >= 0;
    }

    /// <summary>
    /// Parks the cursor 30 px right and 88 px below the list anchor so the wheel acts on the list,
    /// then sends eight wheel steps 20 ms apart. Returns false, having moved nothing, only when the
    /// anchor is not visible.
    /// </summary>
    private static async Task<bool> ScrollListAsync(ZhubaoSession ctx, double th, bool scrollDown)
    {
        int zx, zy;
        if (ctx.RegionFind(5, "zhenshouliebiao.bmp", th, out zx, out zy) == -1 || zx < 0 || zy < 0)
            return false;
        ctx.Dm.MoveTo(zx + 30, zy + 88);
        for (int i = 0; i < 8; i++)
        {
            if (scrollDown) ctx.Dm.WheelDown();
            else ctx.Dm.WheelUp();
            await ctx.DelayMsAsync(20).ConfigureAwait(false);
        }
        await ctx.DelayMsAsync(50).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Direction wrappers over ScrollListAsync. The bag scan in CaptureLoopAsync scrolls down after
    /// its first round and up after its second.
    /// </summary>
    private static Task<bool> ScrollListDownAsync(ZhubaoSession ctx, double th) => ScrollListAsync(ctx, th, true);

    private static Task<bool> ScrollListUpAsync(ZhubaoSession ctx, double th) => ScrollListAsync(ctx, th, false);

    /// <returns>
    ///   1 成功放生，0 无目标，2 放生流程失败需重试
    /// </returns>
    private static async Task<int> ProcessBianyiAsync(ZhubaoSession ctx, double th, BagScanState st)
    {
        // Variants and babies are always released, whatever the savvy flags say. Both counters are
        // raised before the release is tried, so a failed release still counts toward ReleaseCount
        // and toward the soft cap of 10 held in ProcessCount.
        int findX, findY;
        int kind = DetectVariantOrBaby(ctx, th, out findX, out findY);
        if (kind <= 0) return 0;
        ctx.LogLine(kind == 1 ? "检测到变异，放生" : "检测到宝宝，放生");
        st.LastRename = false;
        ctx.ReleaseCount++;
        st.ProcessCount++;
        // Clicking 25 px right and 10 px below the text hit selects that entry. The release button
        // opened next then acts on it.
        ctx.Dm.MoveTo(findX + 25, findY + 10);
        await ctx.DelayMsAsync(50).ConfigureAwait(false);
        ctx.Dm.LeftClick();
        await ctx.DelayMsAsync(200).ConfigureAwait(false);
        if (!await ReleaseFlowAsync(ctx, th).ConfigureAwait(false))
        {
            st.ReleaseRestart = true;
            return 2;
        }
        await ctx.DelayMsAsync(100).ConfigureAwait(false);
        return 1;
    }

    /// <returns>
    ///   1 成功处理，0 无目标，2 放生流程失败重试，-1 强制退出
    /// </returns>
    private static async Task<int> ProcessChengNianAsync(ZhubaoSession ctx, double th, int rw, int rh,
        string coordX, string coordY, int mapIdx, BagScanState st)
    {
        // Handles one adult entry. It selects the entry, reads the root-bone picture, then keeps
        // and renames the pet or releases it. The returned code tells the scan loop in
        // CaptureLoopAsync whether to continue, stop this round, restart the bag, or stop entirely
        // (-1).
        int findX, findY;
        if (!DetectAdult(ctx, th, out findX, out findY)) return 0;
        ctx.LogLine("检测到成年，进行根骨识别");
        ctx.Dm.MoveTo(findX + 25, findY + 10);
        await ctx.DelayMsAsync(50).ConfigureAwait(false);
        ctx.Dm.LeftClick();
        await ctx.DelayMsAsync(200).ConfigureAwait(false);

        string pat;
        string okLog;
        string disLog;
        // The keep range comes from the savvy flags, and Savvy9 is tested first, so with both
        // flags on only 9–10 are kept. Example: with Savvy4 on and Savvy9 off, a pet showing
        // gengu5 matches and is kept; with both flags off the same pet falls to the release path.
        if (ctx.S.Savvy9)
        {
            pat = "gengu9.bmp|gengu10.bmp";
            okLog = "根骨9-10，保留改名";
            disLog = "根骨非9-10，放生";
        }
        else if (ctx.S.Savvy4)
        {
            pat = "gengu4.bmp|gengu5.bmp|gengu6.bmp|gengu7.bmp|gengu8.bmp|gengu9.bmp|gengu10.bmp";
            okLog = "根骨4-10，保留改名";
            disLog = "根骨非4-10，放生";
        }
        else
        {
            pat = "gengu7.bmp|gengu8.bmp|gengu9.bmp|gengu10.bmp";
            okLog = "根骨7-10，保留改名";
            disLog = "根骨非7-10，放生";
        }

        // Keep path. The name field is clicked 150 px right of zhenshoumc.bmp and the pet is
        // renamed to "啊". ClearBag78Async and Wu7LowBagCleanAsync later find kept pets by that
        // text. If FillRouteEditAsync fails, -1 travels up and stops CaptureLoopAsync.
        if (ctx.RegionFind(5, pat, th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
        {
            ctx.LogLine(okLog);
            int mx, my;
            if (ctx.RegionFind(5, "zhenshoumc.bmp", th, out mx, out my) != -1 && mx >= 0 && my >= 0)
            {
                ctx.Dm.MoveTo(mx + 150, my + 10);
                await ctx.DelayMsAsync(50).ConfigureAwait(false);
                ctx.Dm.LeftClick();
                await ctx.DelayMsAsync(100).ConfigureAwait(false);
                ctx.LogLine("修改珍兽名称");
                ctx.MaterialRenameCount++;
                bool fillOk = await ctx.FillRouteEditAsync("啊").ConfigureAwait(false);
                if (!fillOk) return -1;
                await ctx.DelayMsAsync(100).ConfigureAwait(false);
                // The modify button is optional. When it is not found, the method still counts the
                // rename and returns 1, because the count is raised before the field is filled.
                int rr = ctx.RegionFind(5, "xiugai.bmp", th, out findX, out findY);
                if (rr != -1 && findX >= 0 && findY >= 0)
                {
                    await ctx.ClickImageCenterAsync("xiugai.bmp", findX, findY).ConfigureAwait(false);
                    await ctx.DelayMsAsync(250).ConfigureAwait(false);
                }
                await ctx.DelayMsAsync(200).ConfigureAwait(false);
                st.ProcessCount++;
                // LastRename tells the caller's adult loop to stop after one rename, so each scan
                // round renames at most one pet before the list is scrolled.
                st.LastRename = true;
                return 1;
            }
            // When the root bone qualifies but the name field is not found, the pet is neither
            // renamed nor released. Returning 0 leaves it in the bag, so a keeper is never
            // released because of a missed picture.
            ctx.LogLine("根骨已达标但未识别 zhenshoumc.bmp，误保护区不放生");
            return 0;
        }

        // Release path for a root bone outside the keep range. Counters are raised before the
        // release is tried, as in ProcessBianyiAsync.
        ctx.LogLine(disLog);
        st.LastRename = false;
        ctx.ReleaseCount++;
        st.ProcessCount++;
        if (!await ReleaseFlowAsync(ctx, th).ConfigureAwait(false))
        {
            st.ReleaseRestart = true;
            return 2;
        }
        await ctx.DelayMsAsync(100).ConfigureAwait(false);
        return 1;
    }

    /// <returns>1 应 break 内层扫描（强制重开背包），0 无动作</returns>
    private static async Task<int> BagEscRestartAsync(ZhubaoSession ctx, BagScanState st)
    {
        if (!st.ReleaseRestart) return 0;
        st.ProcessCount = 0;
        ctx.LogLine("放生失败，重新打开背包检测");
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        await ctx.KeyComboAsync("x").ConfigureAwait(false);
        await ctx.DelayMsAsync(200).ConfigureAwait(false);
        st.ReleaseRestart = false;
        return 1;
    }

    /// <summary>回城提悟性；循环直到完成、中断或判定需重新初始化。</summary>
    private static async Task<bool> TiWuFlowAsync(ZhubaoSession ctx, bool closeFirst, bool materialSimplify,
        double th, int rw, int rh, string coordX, string coordY, int mapIdx)
    {
        // Refreshes the window size first, because later clicks use offsets from found pictures.
        // MaterialExhaustedForTiWu is cleared here so CaptureLoopAsync sees it set only when this
        // run ran out of material.
        ctx.RefreshClientSizeFromWindow();
        ctx.MaterialExhaustedForTiWu = false;

        // Up to four attempts. A failed wait sets needRetry and the attempt ends at the retry
        // decision; the fourth failure returns false. Every flag below is declared inside the
        // loop, so each attempt starts clean.
        int tiWuOuterAttempt = 1;
        while (tiWuOuterAttempt <= 4)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            bool needRetry = false;
            int findX = 0, findY = 0;
            bool goFarm = false;
            bool savvy10 = false, savvy9 = false, wu7LowClear = false;
            bool hadLow45 = false, had78 = false;
            // Snapshot of Savvy9 taken before TryAutoCommitSavvy9 can set it during this attempt.
            // The cleanup branch uses it to tell "already 9 when the flow began" apart from
            // "reached 9 just now".
            bool startedSavvy9 = ctx.S.Savvy9;
            bool savvy9AutoLogged = false;

            // When closeFirst is set, esc closes the open bag and g is pressed. g is the same key
            // ExecInitFlowAsync presses to open the training panel.
            if (closeFirst)
            {
                await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                await ctx.DelayMsAsync(400).ConfigureAwait(false);
                await ctx.KeyComboAsync("g").ConfigureAwait(false);
                await ctx.DelayMsAsync(500).ConfigureAwait(false);
            }
            // Each click in this opening sequence is optional: a missed picture is not treated as
            // an error here. The Suzhou wait that follows is the real check that the teleport
            // happened.
            if (ctx.RegionFind(1, "zhenshoupeiyang.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
                await ctx.ClickImageCenterAsync("zhenshoupeiyang.bmp", findX, findY).ConfigureAwait(false);
            await ctx.DelayMsAsync(400).ConfigureAwait(false);
            await ctx.KeyComboAsync("f10").ConfigureAwait(false);
            await ctx.DelayMsAsync(300).ConfigureAwait(false);
            if (ctx.RegionFind(1, "tishengwuxing.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
            {
                // The teleport entry is clicked 155 px right and 7 px below the label picture, not
                // at the label itself.
                ctx.Dm.MoveTo(findX + 155, findY + 7);
                await ctx.DelayMsAsync(50).ConfigureAwait(false);
                ctx.Dm.LeftClick();
            }
            await ctx.DelayMsAsync(400).ConfigureAwait(false);
            if (ctx.RegionFind(5, "chuansong.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
                await ctx.ClickImageCenterAsync("chuansong.bmp", findX, findY).ConfigureAwait(false);
            await ctx.DelayMsAsync(100).ConfigureAwait(false);
            await ctx.KeyComboAsync("esc").ConfigureAwait(false);

            ctx.LogLine("传送等待中，持续检测苏州地图...");
            // Each stage below waits up to 3 s for its picture. A failure sets needRetry and skips
            // the remaining stages of this attempt, falling through to the retry decision.
            var (sOk, sX, sY) = await WaitSuzhouAsync(ctx, th).ConfigureAwait(false);
            if (!sOk)
            {
                ctx.LogLine("未到达苏州，准备重试提悟性阶段");
                needRetry = true;
            }
            else
            {
                findX = sX;
                findY = sY;
                ctx.LogLine("已到达苏州");
                await ctx.DelayMsAsync(300).ConfigureAwait(false);

                ctx.LogLine("点击云霏霏");
                // The backtick key opens the route panel, as elsewhere in this file where "`"
                // follows an "open route" log line.
                await ctx.KeyComboAsync("`").ConfigureAwait(false);
                var (ok1, x1, y1) = await WaitPicAsync(ctx, 4, "shang.bmp", th, 3000).ConfigureAwait(false);
                if (!ok1)
                {
                    ctx.LogLine("未识别到商，准备重试提悟性阶段");
                    needRetry = true;
                }
                else
                {
                    findX = x1;
                    findY = y1;
                    await ctx.ClickImageCenterAsync("shang.bmp", findX, findY).ConfigureAwait(false);
                    var (ok2, x2, y2) = await WaitPicAsync(ctx, 4, "yunfeifei.bmp", th, 3000).ConfigureAwait(false);
                    if (!ok2)
                    {
                        ctx.LogLine("未识别到云霏霏，准备重试提悟性阶段");
                        needRetry = true;
                    }
                    else
                    {
                        findX = x2;
                        findY = y2;
                        await ctx.DoubleClickImageCenterAsync("yunfeifei.bmp", findX, findY).ConfigureAwait(false);
                        var (ok3, x3, y3) = await WaitPicAsync(ctx, 5, "tiwuxing.bmp", th, 3000).ConfigureAwait(false);
                        if (!ok3)
                        {
                            ctx.LogLine("未识别到提悟性入口 tiwuxing.bmp，准备重试提悟性阶段");
                            needRetry = true;
                        }
                        else
                        {
                            findX = x3;
                            findY = y3;
                            await ctx.ClickImageCenterAsync("tiwuxing.bmp", findX, findY).ConfigureAwait(false);

                            // The zhenshoutisheng click is optional. If it is not found,
                            // findX/findY still hold the tiwuxing hit, and the scroll point below
                            // is then derived from that position instead.
                            var (zokPos, zx, zy) = await WaitPicAsync(ctx, 5, "zhenshoutisheng.bmp", th, 3000).ConfigureAwait(false);
                            if (zokPos)
                            {
                                findX = zx;
                                findY = zy;
                                await ctx.ClickImageCenterAsync("zhenshoutisheng.bmp", findX, findY).ConfigureAwait(false);
                            }
                            await ctx.DelayMsAsync(500).ConfigureAwait(false);
                            int zhenCx = findX, zhenCy = findY;
                            // GetPicSize returns "width,height". The scroll point is the picture's
                            // center pushed 50 px lower. Example: with a hit at (400,300) and size
                            // "80,30", the cursor goes to (440,365). An unparsable size leaves the
                            // point at the raw hit.
                            string zs = ctx.Dm.GetPicSize("zhenshoutisheng.bmp");
                            if (!string.IsNullOrEmpty(zs))
                            {
                                int comma = zs.IndexOf(',');
                                if (comma > 0 &&
                                    int.TryParse(zs.Substring(0, comma), out int zw) &&
                                    zw > 0 &&
                                    int.TryParse(zs.Substring(comma + 1), out int zh) &&
                                    zh > 0)
                                {
                                    zhenCx = findX + zw / 2;
                                    zhenCy = findY + zh / 2 + 50;
                                }
                            }

                            var (okUi, ux, uy) = await WaitPicAsync(ctx, 5, "tiwujiemian.bmp", th, 3000).ConfigureAwait(false);
                            if (!okUi)
                            {
                                ctx.LogLine("未识别到提悟界面，准备重试提悟性阶段");
                                needRetry = true;
                            }
                            else
                            {
                                findX = ux;
                                findY = uy;
                                ctx.LogLine("已打开提悟界面");

                                bool pickedTarget;
                                // Looks for the target pet entry. If it is missing, scrolls the
                                // list six steps at the derived point and tries once more. When
                                // the target is still missing, the loop below runs on whatever pet
                                // the panel already shows.
                                if (ctx.RegionFind(5, "daidainiu.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
                                    pickedTarget = true;
                                else
                                {
                                    ctx.LogLine("未找到目标珍兽，在列表区域向下滚动6次后重新查找");
                                    ctx.Dm.MoveTo(zhenCx, zhenCy);
                                    for (int s = 0; s < 6; s++)
                                    {
                                        ctx.Dm.WheelDown();
                                        await ctx.DelayMsAsync(40).ConfigureAwait(false);
                                    }
                                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                                    pickedTarget = ctx.RegionFind(5, "daidainiu.bmp", th, out findX, out findY) != -1 &&
                                                   findX >= 0 && findY >= 0;
                                }
                                if (pickedTarget)
                                {
                                    // The entry is selected by clicking 66 px right and 25 px
                                    // below the found picture.
                                    ctx.Dm.MoveTo(findX + 66, findY + 25);
                                    await ctx.DelayMsAsync(50).ConfigureAwait(false);
                                    ctx.Dm.LeftClick();
                                }
                                await ctx.DelayMsAsync(500).ConfigureAwait(false);

                                // One aptitude step per pass: read the current value, pick a
                                // material, click the raise button. The loop ends at value 10,
                                // when no value can be read (retry), or when no suitable material
                                // remains.
                                while (true)
                                {
                                    ctx.Ct.ThrowIfCancellationRequested();
                                    int savvy = 0;
                                    bool gotSavvy = false;
                                    for (int retry = 0; retry < 3; retry++)
                                    {
                                        // The hit index maps to the value as 10 minus the index,
                                        // because the list runs from 10.bmp down to 4.bmp.
                                        // Example: index 0 means 10, index 3 means 7, index 6
                                        // means 4. Up to three reads 200 ms apart are tried.
                                        int rr = ctx.RegionFind(5, "10.bmp|9.bmp|8.bmp|7.bmp|6.bmp|5.bmp|4.bmp", th, out findX, out findY);
                                        if (rr != -1 && findX >= 0 && findY >= 0)
                                        {
                                            savvy = 10 - rr;
                                            // hadLow45 and had78 record values seen at any point
                                            // in this attempt, not only the last one. Despite its
                                            // name, hadLow45 also covers 6; only the current value
                                            // at exhaustion decides the cleanup.
                                            if (savvy >= 4 && savvy <= 6) hadLow45 = true;
                                            if (savvy == 7 || savvy == 8) had78 = true;

                                            if (savvy == 10)
                                            {
                                                ctx.LogLine("当前悟性为10，停止");
                                                await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                                                savvy10 = true;
                                            }
                                            else
                                            {
                                                ctx.LogLine("当前悟性为" + savvy);
                                                // Once the main pet reads 7, Savvy4 is switched off,
                                                // so ProcessChengNianAsync stops keeping 4–6 pets
                                                // that can no longer be used. TryPickCailiao never
                                                // picks a material below the current value.
                                                if (savvy == 7 && ctx.S.Savvy4)
                                                {
                                                    ctx.S.Savvy4 = false;
                                                    ctx.LogLine("主宠悟性已为7，已自动取消「悟性4」");
                                                    ctx.NotifySavvyFlagsChanged();
                                                }
                                                if (savvy == 9)
                                                {
                                                    savvy9 = true;
                                                    TryAutoCommitSavvy9(ctx, ref savvy9AutoLogged);
                                                }
                                            }
                                            gotSavvy = true;
                                            break;
                                        }
                                        await ctx.DelayMsAsync(200).ConfigureAwait(false);
                                    }
                                    if (savvy10) break;
                                    if (!gotSavvy)
                                    {
                                        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                                        ctx.LogLine("未识别到悟性数字，准备重试提悟性阶段");
                                        needRetry = true;
                                        break;
                                    }

                                    // A -1 result means no material at or above the current value
                                    // is visible. The panel is closed and the method marks
                                    // materials as used up.
                                    int cailiao = TryPickCailiao(ctx, th, savvy, out findX, out findY);
                                    if (cailiao == -1 || findX < 0 || findY < 0)
                                    {
                                        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                                        ctx.MaterialExhaustedForTiWu = true;
                                        ctx.LogLine("材料已消耗完");
                                        if (savvy == 9) savvy9 = true;
                                        // wu7LowClear is set only when the value is 7 now and 4–6
                                        // was seen earlier in this attempt, meaning kept 4–6 pets
                                        // are now useless.
                                        if (savvy == 7 && hadLow45) wu7LowClear = true;
                                        goFarm = true;
                                        break;
                                    }

                                    // The material is dragged from a point 35 px left and 15 px
                                    // above its picture. The raise button is then clicked if it is
                                    // visible.
                                    ctx.Dm.MoveTo(findX - 35, findY - 15);
                                    await ctx.DelayMsAsync(50).ConfigureAwait(false);
                                    ctx.Dm.LeftClick();
                                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                                    if (ctx.RegionFind(5, "tisheng.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
                                        await ctx.ClickImageCenterAsync("tisheng.bmp", findX, findY).ConfigureAwait(false);
                                    await ctx.DelayMsAsync(500).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }
            }

            // Retry decision. Attempts 1–3 log and loop again; attempt 4 returns false to
            // CaptureLoopAsync, which logs the failure and goes back to catching.
            if (needRetry)
            {
                if (tiWuOuterAttempt < 4)
                    ctx.LogLine("提悟性阶段失败，第" + tiWuOuterAttempt + "次重试（共4次）");
                else
                {
                    ctx.LogLine("提悟性阶段多次重试失败");
                    return false;
                }
            }
            else
            {
                // At 10 the run is over. EndBecauseSavvy10 is set and false is returned;
                // CaptureLoopAsync tests that flag before anything else and stops the capture
                // loop.
                if (savvy10)
                {
                    ctx.LogLine("当前悟性10，完结撒花~");
                    ctx.EndBecauseSavvy10 = true;
                    return false;
                }
                // Value 9 branches. Cleanup of 7–8 material pets is skipped when Savvy9 was
                // already on at the start (only 9–10 were kept) or when no 7 or 8 was seen.
                // Otherwise the bag is opened with x and kept 7–8 pets are released, since
                // materials below 9 are no longer picked.
                if (savvy9)
                {
                    TryAutoCommitSavvy9(ctx, ref savvy9AutoLogged);
                    if (startedSavvy9)
                    {
                        ctx.LogLine("悟性9且开局已勾选「悟性已达9」，跳过根骨7-8背包清理");
                        if (materialSimplify)
                        {
                            // Every success path returns to the farming spot the same way. With
                            // materialSimplify it uses RetryMaterialReturnAsync, which starts from
                            // the Suzhou route; otherwise it uses the full RetryInitAsync. It then
                            // presses l to resume auto attack and returns true.
                            if (!await RetryMaterialReturnAsync(ctx, th, rw, rh, coordX, coordY, mapIdx).ConfigureAwait(false))
                                return false;
                        }
                        else
                        {
                            if (!await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false))
                                return false;
                        }
                        await ctx.KeyComboAsync("l").ConfigureAwait(false);
                        await ctx.DelayMsAsync(200).ConfigureAwait(false);
                        return true;
                    }
                    if (!had78)
                    {
                        ctx.LogLine("悟性9且本次流程未识别到悟性7或8，跳过根骨7-8背包清理");
                        if (materialSimplify)
                        {
                            if (!await RetryMaterialReturnAsync(ctx, th, rw, rh, coordX, coordY, mapIdx).ConfigureAwait(false))
                                return false;
                        }
                        else
                        {
                            if (!await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false))
                                return false;
                        }
                        await ctx.KeyComboAsync("l").ConfigureAwait(false);
                        await ctx.DelayMsAsync(200).ConfigureAwait(false);
                        return true;
                    }
                    await ctx.DelayMsAsync(300).ConfigureAwait(false);
                    await ctx.KeyComboAsync("x").ConfigureAwait(false);
                    await ctx.DelayMsAsync(800).ConfigureAwait(false);
                    if (!await ClearBag78Async(ctx, th).ConfigureAwait(false)) return false;
                    ctx.LogLine("悟性9背包清理完成");
                    await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                    await ctx.DelayMsAsync(300).ConfigureAwait(false);
                    if (materialSimplify)
                    {
                        if (!await RetryMaterialReturnAsync(ctx, th, rw, rh, coordX, coordY, mapIdx).ConfigureAwait(false))
                            return false;
                    }
                    else
                    {
                        if (!await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false))
                            return false;
                    }
                    await ctx.KeyComboAsync("l").ConfigureAwait(false);
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                    return true;
                }
                // Value 7 with materials used up and 4–6 seen earlier: kept pets with root bone
                // 4–6 are released before going back to farm.
                if (wu7LowClear)
                {
                    ctx.LogLine("悟性7且提悟材料已用尽，清理根骨7以下材料珍兽（根骨4-6）后再去打材料");
                    await ctx.DelayMsAsync(300).ConfigureAwait(false);
                    if (!await Wu7LowBagCleanAsync(ctx, th).ConfigureAwait(false)) return false;
                    if (!ctx.EndBecauseSavvy10)
                        ctx.LogLine("本次累计放生" + ctx.ReleaseCount + "只，材料珍兽" + ctx.MaterialRenameCount + "只");
                    if (materialSimplify)
                    {
                        if (!await RetryMaterialReturnAsync(ctx, th, rw, rh, coordX, coordY, mapIdx).ConfigureAwait(false))
                            return false;
                    }
                    else
                    {
                        if (!await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false))
                            return false;
                    }
                    await ctx.KeyComboAsync("l").ConfigureAwait(false);
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                    return true;
                }
                // Plain exhaustion with nothing to clean: log the running totals and go back to
                // farming materials.
                if (goFarm)
                {
                    if (!ctx.EndBecauseSavvy10)
                        ctx.LogLine("本次累计放生" + ctx.ReleaseCount + "只，材料珍兽" + ctx.MaterialRenameCount + "只");
                    ctx.LogLine("执行去打材料流程");
                    if (materialSimplify)
                    {
                        if (!await RetryMaterialReturnAsync(ctx, th, rw, rh, coordX, coordY, mapIdx).ConfigureAwait(false))
                            return false;
                    }
                    else
                    {
                        if (!await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false))
                            return false;
                    }
                    await ctx.KeyComboAsync("l").ConfigureAwait(false);
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                    return true;
                }
            }

            tiWuOuterAttempt++;
        }
        ctx.LogLine("提悟性阶段未满足继续条件，返回上层重试");
        return false;
    }

    /// <summary>
    /// The candidate list starts at the current value, so only material of equal or higher value is
    /// used. Example: at 7 it tries cailiao7 through cailiao10 in that order, and the first visible
    /// one wins. The return is the hit index, always 0 for a single name; -1 comes back when
    /// nothing is found or the value is outside 4–9.
    /// </summary>
    private static int TryPickCailiao(ZhubaoSession ctx, double th, int savvy, out int findX, out int findY)
    {
        string[] pics = savvy switch
        {
            4 => new[] { "cailiao4.bmp", "cailiao5.bmp", "cailiao6.bmp", "cailiao7.bmp", "cailiao8.bmp", "cailiao9.bmp", "cailiao10.bmp" },
            5 => new[] { "cailiao5.bmp", "cailiao6.bmp", "cailiao7.bmp", "cailiao8.bmp", "cailiao9.bmp", "cailiao10.bmp" },
            6 => new[] { "cailiao6.bmp", "cailiao7.bmp", "cailiao8.bmp", "cailiao9.bmp", "cailiao10.bmp" },
            7 => new[] { "cailiao7.bmp", "cailiao8.bmp", "cailiao9.bmp", "cailiao10.bmp" },
            8 => new[] { "cailiao8.bmp", "cailiao9.bmp", "cailiao10.bmp" },
            9 => new[] { "cailiao9.bmp", "cailiao10.bmp" },
            _ => Array.Empty<string>()
        };
        foreach (string c in pics)
        {
            int rr = ctx.RegionFind(5, c, th, out findX, out findY);
            if (rr != -1 && findX >= 0 && findY >= 0) return rr;
        }
        findY = findX = -1;
        return -1;
    }

    /// <summary>
    /// Up to five attempts, each checking at most three renamed pets (the phase loop). A failed
    /// release reopens the bag and starts another attempt; any other exit ends the cleanup. The
    /// method returns true in every case, including after five failed attempts.
    /// </summary>
    private static async Task<bool> ClearBag78Async(ZhubaoSession ctx, double th)
    {
        int clearRetries = 0;
        while (true)
        {
            if (++clearRetries > 5)
            {
                ctx.LogLine("背包清理连续失败已达5次，跳过本次清理");
                break;
            }

            ctx.Ct.ThrowIfCancellationRequested();
            bool restart = false;
            // A kept pet stays in the list, so the next search starts below it.
            int searchFromY = 0;

            for (int phase = 0; phase < 3; phase++)
            {
                int findX, findY;
                // When the list anchor is missing, one scroll-down is tried before giving up. If
                // the anchor is still missing, the cleanup ends for this attempt.
                if (ctx.RegionFind(5, "zhenshouliebiao.bmp", th, out findX, out findY) == -1 || findX < 0 || findY < 0)
                {
                    if (!await ScrollListDownAsync(ctx, th).ConfigureAwait(false))
                    {
                        ctx.LogLine("珍兽列表未显示，跳过");
                        break;
                    }
                    ctx.LogLine("珍兽列表未显示，滚动翻找");
                    if (ctx.RegionFind(5, "zhenshouliebiao.bmp", th, out findX, out findY) == -1 ||
                        findX < 0 || findY < 0)
                    {
                        ctx.LogLine("珍兽列表仍未显示，跳过");
                        break;
                    }
                }

                int nx, ny;
                // No "啊" entry in view below the kept pets means no renamed pet is left to check, so
                // cleanup finishes.
                if (ctx.Dm.FindStr(findX - 20, Math.Max(findY, searchFromY), findX + 80, findY + 170, "啊", "fffdea-000000", 0.9, out nx, out ny) == -1 ||
                    nx < 0 || ny < 0)
                {
                    ctx.LogLine("未识别已改名珍兽，清理完成");
                    break;
                }

                ctx.LogLine("检测到已改名珍兽，检查根骨");
                int petY = ny;
                ctx.Dm.MoveTo(nx + 25, ny + 10);
                await ctx.DelayMsAsync(50).ConfigureAwait(false);
                ctx.Dm.LeftClick();
                await ctx.DelayMsAsync(500).ConfigureAwait(false);
                // Only root bone 7 or 8 is released here. Any other value gets an esc press, and
                // the next phase looks at the list below that pet.
                if (ctx.RegionFind(5, "gengu7.bmp|gengu8.bmp", th, out nx, out ny) != -1 && nx >= 0 && ny >= 0)
                {
                    ctx.LogLine("根骨7或8，放生");
                    ctx.ReleaseCount++;
                    if (!await ReleaseFlowAsync(ctx, th).ConfigureAwait(false))
                    {
                        restart = true;
                        break;
                    }
                    await ctx.DelayMsAsync(300).ConfigureAwait(false);
                }
                else
                {
                    searchFromY = petY + 1;
                    await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                    await ctx.DelayMsAsync(300).ConfigureAwait(false);
                }
            }

            if (!restart) break;
            ctx.LogLine("放生失败，重新打开背包检测");
            await ctx.KeyComboAsync("esc").ConfigureAwait(false);
            await ctx.KeyComboAsync("x").ConfigureAwait(false);
            await ctx.DelayMsAsync(400).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>
    /// Unlike ClearBag78Async, this method opens the bag itself with x and closes it at the end.
    /// Its inner loop has no three-pet limit and releases renamed pets with root bone 4–6. It
    /// returns true in every case.
    /// </summary>
    private static async Task<bool> Wu7LowBagCleanAsync(ZhubaoSession ctx, double th)
    {
        await ctx.DelayMsAsync(300).ConfigureAwait(false);
        await ctx.KeyComboAsync("x").ConfigureAwait(false);
        await ctx.DelayMsAsync(400).ConfigureAwait(false);

        int wu7Retries = 0;
        while (true)
        {
            if (++wu7Retries > 5)
            {
                ctx.LogLine("悟7背包清理连续失败已达5次，跳过本次清理");
                break;
            }

            ctx.Ct.ThrowIfCancellationRequested();
            bool releaseRestart = false;
            // A kept pet stays in the list, so the next search starts below it.
            int searchFromY = 0;

            while (true)
            {
                int findX, findY;
                // Same list recovery as ClearBag78Async: a single scroll-down retry, then give up
                // on this attempt.
                if (ctx.RegionFind(5, "zhenshouliebiao.bmp", th, out findX, out findY) == -1 || findX < 0 || findY < 0)
                {
                    if (!await ScrollListDownAsync(ctx, th).ConfigureAwait(false))
                    {
                        ctx.LogLine("珍兽列表未显示，跳过");
                        break;
                    }
                    ctx.LogLine("珍兽列表未显示，滚动翻找");
                    if (ctx.RegionFind(5, "zhenshouliebiao.bmp", th, out findX, out findY) == -1 ||
                        findX < 0 || findY < 0)
                    {
                        ctx.LogLine("珍兽列表仍未显示，跳过");
                        break;
                    }
                }

                int nx, ny;
                if (ctx.Dm.FindStr(findX - 20, Math.Max(findY, searchFromY), findX + 80, findY + 170, "啊", "fffdea-000000", 0.9, out nx, out ny) == -1 ||
                    nx < 0 || ny < 0)
                {
                    ctx.LogLine("未识别已改名珍兽，清理完成");
                    break;
                }

                ctx.LogLine("检测到已改名珍兽，检查根骨");
                int petY = ny;
                ctx.Dm.MoveTo(nx + 25, ny + 10);
                await ctx.DelayMsAsync(50).ConfigureAwait(false);
                ctx.Dm.LeftClick();
                await ctx.DelayMsAsync(500).ConfigureAwait(false);
                // 4–6 is released. Any other value gets esc and the loop searches below that pet.
                if (ctx.RegionFind(5, "gengu4.bmp|gengu5.bmp|gengu6.bmp", th, out nx, out ny) != -1 && nx >= 0 && ny >= 0)
                {
                    ctx.LogLine("根骨4-6，放生");
                    ctx.ReleaseCount++;
                    if (!await ReleaseFlowAsync(ctx, th).ConfigureAwait(false))
                    {
                        releaseRestart = true;
                        break;
                    }
                    await ctx.DelayMsAsync(300).ConfigureAwait(false);
                }
                else
                {
                    searchFromY = petY + 1;
                    await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                    await ctx.DelayMsAsync(300).ConfigureAwait(false);
                }
            }

            // Only a failed release leads to another attempt: esc, x to reopen, and 400 ms for the
            // bag to draw.
            if (!releaseRestart) break;
            await ctx.KeyComboAsync("esc").ConfigureAwait(false);
            await ctx.KeyComboAsync("x").ConfigureAwait(false);
            await ctx.DelayMsAsync(400).ConfigureAwait(false);
        }

        ctx.LogLine("悟7低根骨材料背包清理完成");
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        await ctx.DelayMsAsync(300).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// 重发上一条聊天：enter、两次 ↑、enter。
    /// </summary>
    private static async Task PerformCaptureIdleResendLastChatLineAsync(ZhubaoSession ctx)
    {
        // Uses plugin key presses directly, with 80 ms gaps so the chat box can open and recall
        // lines between keys. ExecAutoShoutLoopAsync sends the same four-key sequence.
        ctx.Dm.KeyPress(ZhubaoSession.KeyVk("enter"));
        await ctx.DelayMsAsync(80).ConfigureAwait(false);
        ctx.Dm.KeyPress(ZhubaoSession.KeyVk("up"));
        await ctx.DelayMsAsync(80).ConfigureAwait(false);
        ctx.Dm.KeyPress(ZhubaoSession.KeyVk("up"));
        await ctx.DelayMsAsync(80).ConfigureAwait(false);
        ctx.Dm.KeyPress(ZhubaoSession.KeyVk("enter"));
    }

    /// <summary>
    /// Runs once, right after the initial arrival. Setting LastCaptureIdleShoutUtc arms the
    /// interval timer; TryCaptureIdleShoutIfDueAsync does nothing while that value is null.
    /// </summary>
    private static async Task TryCaptureIdleShoutAfterArrivalIfEnabledAsync(ZhubaoSession ctx)
    {
        if (!ctx.S.CaptureIdleShoutEnabled) return;
        await ctx.WaitWhilePausedAsync().ConfigureAwait(false);
        ctx.Ct.ThrowIfCancellationRequested();
        ctx.LogLine("抓宠空闲喊话：到达后开启自动攻击，首次重发上一条");
        await PerformCaptureIdleResendLastChatLineAsync(ctx).ConfigureAwait(false);
        ctx.LastCaptureIdleShoutUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Sends a repeat only when the capture loop has marked the moment as safe and the feature is
    /// on. The interval setting is clamped to 360–86400 s, then jittered by ±10 %. Example: a
    /// setting of 600 fires once 540–660 s have passed since the last send; a setting of 100 is
    /// raised to 360.
    /// </summary>
    private static async Task TryCaptureIdleShoutIfDueAsync(ZhubaoSession ctx, bool captureIdleShoutSafe)
    {
        if (!captureIdleShoutSafe || !ctx.S.CaptureIdleShoutEnabled) return;
        await ctx.WaitWhilePausedAsync().ConfigureAwait(false);
        ctx.Ct.ThrowIfCancellationRequested();
        int baseSec = ctx.S.CaptureIdleShoutIntervalSec;
        if (baseSec < 360) baseSec = 360;
        if (baseSec > 86400) baseSec = 86400;
        // The null check comes after the pause wait and the clamp. A loop that never armed the
        // timer therefore never shouts here.
        if (ctx.LastCaptureIdleShoutUtc == null) return;
        double gap = (DateTime.UtcNow - ctx.LastCaptureIdleShoutUtc.Value).TotalSeconds;
        double eff = baseSec * (0.9 + new System.Random().NextDouble() * 0.2);
        if (gap < eff) return;
        ctx.LogLine("抓宠空闲喊话：重发上一条（距上次成功约 " + (int)gap + " 秒，间隔 " + baseSec + " 秒）");
        await PerformCaptureIdleResendLastChatLineAsync(ctx).ConfigureAwait(false);
        ctx.LastCaptureIdleShoutUtc = DateTime.UtcNow;
    }

    private static async Task<bool> CaptureLoopAsync(
        ZhubaoSession ctx,
        string templateFile,
        double th,
        int rw,
        int rh,
        int grabOffsetX,
        int grabOffsetY,
        int waitSec,
        int pollMs,
        string coordX,
        string coordY,
        int mapIdx,
        int stuckMinutes,
        int noReadBarN)
    {
        // Reads the client size with GetClientRect and keeps the previous value when a dimension
        // comes back as zero.
        NativeWin.RECT rc = default;
        NativeWin.GetClientRect(ctx.HwndPtr, ref rc);
        int cw = rc.right - rc.left;
        int ch = rc.bottom - rc.top;
        if (cw > 0) ctx.ClientW = cw;
        if (ch > 0) ctx.ClientH = ch;

        // Converts the stuck time into a count of poll passes without a target. Example: 3 minutes
        // at 500 ms gives 3*60*1000/500 = 360 passes. Both divisor and result have a floor of 1.
        int idleMax = Math.Max(1, stuckMinutes * 60 * 1000 / Math.Max(1, pollMs));
        int idleCount = 0;
        int noReadBarCount = 0;

        // Marks that the bag was just closed with nothing else pending. Any grab, death, path or
        // TiWu step clears it, so the idle chat repeat is sent only between grabs.
        bool captureIdleShoutSafe = false;
        ctx.LogLine("进入抓珍兽循环，持续检测成年标识 ...");

        DateTime lastForegroundCheck = DateTime.UtcNow;
        DateTime lastLicenseCheck = DateTime.UtcNow;
        while (true)
        {
            // Rechecks the license every 5 minutes. An expired license ends the loop with false,
            // which RunMainAsync logs as a stop.
            if ((DateTime.UtcNow - lastLicenseCheck).TotalMinutes >= 5)
            {
                lastLicenseCheck = DateTime.UtcNow;
                if (!LicenseManager.IsActivated())
                {
                    ctx.LogLine("卡密已到期，脚本停止");
                    return false;
                }
            }

            ctx.Ct.ThrowIfCancellationRequested();

            // Every 10 s, brings the game window back to the front if it lost focus, so simulated
            // input reaches the game.
            if ((DateTime.UtcNow - lastForegroundCheck).TotalSeconds >= 10)
            {
                lastForegroundCheck = DateTime.UtcNow;
                if (NativeWin.GetForegroundWindow() != ctx.HwndPtr)
                {
                    ctx.LogLine("检测到游戏窗口失去焦点，自动置前");
                    NativeWin.ForceForeground(ctx.HwndPtr);
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                }
            }

            await TryCloseXiuxingAsync(ctx, th).ConfigureAwait(false);

            int findX = 0, findY = 0;
            // An accidental system menu counts as an idle pass, so a menu that keeps popping up
            // still leads to idle recovery.
            if (ctx.RegionFind(1, "xitong.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
            {
                idleCount++;
                ctx.LogLine("检测到误触系统键，按ESC关闭");
                await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                await ctx.DelayMsAsync(pollMs).ConfigureAwait(false);
                continue;
            }
            if (ctx.RegionFind(5, "tongcheng.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
            {
                await ctx.ClickImageCenterAsync("tongcheng.bmp", findX, findY).ConfigureAwait(false);
                await ctx.DelayMsAsync(pollMs).ConfigureAwait(false);
                continue;
            }
            // Death handling. Clicks the leave-body button and waits up to 20 s for the underworld
            // picture. If it appears, runs the full init and stops the loop when init fails.
            // Either way auto attack is turned back on.
            if (ctx.RegionFind(1, "chuqiao.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
            {
                captureIdleShoutSafe = false;
                idleCount = 0;
                ctx.LogLine("检测到死亡，出窍到地府");
                await ctx.ClickImageCenterAsync("chuqiao.bmp", findX, findY).ConfigureAwait(false);
                var (ok, dx, dy) = await WaitDifuAsync(ctx, th).ConfigureAwait(false);
                if (ok)
                {
                    findX = dx;
                    findY = dy;
                    ctx.LogLine("检测到地府界面，执行初始化流程");
                    bool reinit = await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false);
                    if (!reinit) return false;
                    ctx.LogLine("开启自动攻击");
                    await ctx.KeyComboAsync("l").ConfigureAwait(false);
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                }
                else
                {
                    ctx.LogLine("出窍后右上角未检测到地府，跳过初始化");
                    ctx.LogLine("开启自动攻击");
                    await ctx.KeyComboAsync("l").ConfigureAwait(false);
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                }
                await ctx.DelayMsAsync(pollMs).ConfigureAwait(false);
                continue;
            }
            // Map index 1 uses ditu1.bmp, anything else ditu2.bmp. The monster check runs only
            // when the map picture is visible and the coordinates are within tolerance, that is,
            // at the farming spot. A monster timeout skips the rest of the pass, including the
            // poll delay.
            string dituPic = mapIdx == 1 ? "ditu1.bmp" : "ditu2.bmp";
            if (ctx.RegionFind(3, dituPic, th, out findX, out findY) != -1 && findX >= 0 && findY >= 0 &&
                CurrentCoordInTolerance(ctx, coordX, coordY))
            {
                if (!await SmallMonsterAsync(ctx, th).ConfigureAwait(false))
                {
                    ctx.LogLine("小怪兽处理超时，跳过本轮继续");
                    continue;
                }
            }

            await TryCaptureIdleShoutIfDueAsync(ctx, captureIdleShoutSafe).ConfigureAwait(false);

            // An adult template is visible. Its position must settle before a grab is tried,
            // because clicking a moving pet misses.
            if (ctx.RegionFind(5, templateFile, th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
            {
                captureIdleShoutSafe = false;
                idleCount = 0;
                int prevX = findX, prevY = findY;
                bool stillOk = true;
                bool stillPass = false;
                int consecutive = 0;
                int iter = 0;
                // Polls the template every 150 ms, at most 60 times (about 9 s). A move of more
                // than 20 px on either axis resets the count. Two small moves in a row count as
                // stable, so the earliest success comes after about 300 ms. Losing the template
                // ends the check as "moving".
                while (iter < 60)
                {
                    iter++;
                    await ctx.DelayMsAsync(150).ConfigureAwait(false);
                    if (ctx.RegionFind(5, templateFile, th, out findX, out findY) == -1 || findX < 0 || findY < 0)
                    {
                        stillOk = false;
                        break;
                    }
                    if (Math.Abs(findX - prevX) > 20 || Math.Abs(findY - prevY) > 20)
                    {
                        consecutive = 0;
                        prevX = findX;
                        prevY = findY;
                    }
                    else
                    {
                        consecutive++;
                        prevX = findX;
                        prevY = findY;
                        if (consecutive >= 2)
                        {
                            stillPass = true;
                            break;
                        }
                    }
                }
                // A stable result found on the sixtieth poll is discarded too, because the limit
                // test runs after the loop.
                if (iter >= 60) stillPass = false;
                if (!stillOk || !stillPass)
                {
                    ctx.LogLine("珍兽移动中，跳过");
                    await ctx.DelayMsAsync(pollMs).ConfigureAwait(false);
                    continue;
                }

                // Grabs at the last stable position plus the offset passed in by RunMainAsync
                // (40,34).
                findX = prevX;
                findY = prevY;
                ctx.LogLine("【抓珍兽】找到成年珍兽，开始抓捕");
                await ctx.KeyComboAsync("l").ConfigureAwait(false);
                await ctx.DelayMsAsync(156).ConfigureAwait(false);
                ctx.Dm.MoveTo(findX + grabOffsetX, findY + grabOffsetY);
                await ctx.DelayMsAsync(50).ConfigureAwait(false);
                ctx.Dm.LeftClick();
                await ctx.DelayMsAsync(1000).ConfigureAwait(false);

                // The catch bar is looked for after 1 s, then once more 500 ms later, before the
                // grab is counted as missed.
                bool barDetected = ctx.RegionFind(1, "dutiao.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0;
                if (!barDetected)
                {
                    await ctx.DelayMsAsync(500).ConfigureAwait(false);
                    barDetected = ctx.RegionFind(1, "dutiao.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0;
                }
                if (barDetected)
                {
                    noReadBarCount = 0;
                    ctx.LogLine("检测到读条，开启自动攻击并等待读条结束");
                    await ctx.KeyComboAsync("l").ConfigureAwait(false);
                    await ctx.DelayMsAsync(300).ConfigureAwait(false);
                    int wms = 0;
                    // Waits for the bar to disappear for up to the configured seconds plus 10 s,
                    // polling every 200 ms. Example: 15 s gives 25 000 ms. A timeout is logged and
                    // processing goes on as if the catch ended.
                    int maxW = waitSec * 1000 + 10000;
                    bool gone = false;
                    while (wms < maxW)
                    {
                        ctx.Ct.ThrowIfCancellationRequested();
                        if (ctx.RegionFind(1, "dutiao.bmp", th, out findX, out findY) == -1 || findX < 0 || findY < 0)
                        {
                            gone = true;
                            ctx.LogLine("已抓捕完成");
                            break;
                        }
                        await ctx.DelayMsAsync(200).ConfigureAwait(false);
                        wms += 200;
                    }
                    if (!gone) ctx.LogLine("读条等待超时，继续后续流程");
                    await ctx.DelayMsAsync(1000).ConfigureAwait(false);

                    captureIdleShoutSafe = false;
                    // After a catch the bag is opened with x for the sort scan below.
                    await ctx.KeyComboAsync("x").ConfigureAwait(false);
                    await ctx.DelayMsAsync(800).ConfigureAwait(false);
                }
                else
                {
                    // A grab without a bar counts toward noReadBarN (default 5). At the threshold
                    // the pet goes back to the spot and the bag is scanned anyway. Below it the
                    // pet goes back to the spot and the loop continues without opening the bag.
                    if (++noReadBarCount >= noReadBarN)
                    {
                        ctx.LogLine(noReadBarN + "次未检测到读条，归位后检查背包");
                        noReadBarCount = 0;
                        ctx.LogLine("未检测到读条，归位");
                        if (CurrentCoordInTolerance(ctx, coordX, coordY))
                        {
                            ctx.LogLine("当前已在目标坐标，跳过寻路");
                            ctx.LogLine("准备继续攻击");
                            await ctx.KeyComboAsync("l").ConfigureAwait(false);
                            await ctx.DelayMsAsync(300).ConfigureAwait(false);
                        }
                        else
                        {
                            await ctx.DelayMsAsync(800).ConfigureAwait(false);
                            captureIdleShoutSafe = false;
                            var okPath = await PathFillMoveCloseFightAsync(ctx, th, coordX, coordY, "寻路：打开寻路", "归位后继续自动攻击，随后打开背包", rw, rh, mapIdx).ConfigureAwait(false);
                            if (!okPath) return false;
                        }
                        await ctx.KeyComboAsync("x").ConfigureAwait(false);
                        await ctx.DelayMsAsync(800).ConfigureAwait(false);
                    }
                    else
                    {
                        ctx.LogLine("未检测到读条，归位");
                        if (CurrentCoordInTolerance(ctx, coordX, coordY))
                        {
                            ctx.LogLine("当前已在目标坐标，跳过寻路");
                            ctx.LogLine("准备继续攻击");
                            await ctx.KeyComboAsync("l").ConfigureAwait(false);
                            await ctx.DelayMsAsync(300).ConfigureAwait(false);
                        }
                        else
                        {
                            await ctx.DelayMsAsync(800).ConfigureAwait(false);
                            captureIdleShoutSafe = false;
                            var okPath = await PathFillMoveCloseFightAsync(ctx, th, coordX, coordY, "寻路：打开寻路", "准备继续攻击", rw, rh, mapIdx).ConfigureAwait(false);
                            if (!okPath) return false;
                        }
                        await ctx.DelayMsAsync(pollMs).ConfigureAwait(false);
                        continue;
                    }
                }

                // Bag sort. Each outer pass releases variants and babies over two rounds (scroll
                // down after the first, up after the second), then handles adults the same way. It
                // repeats until 10 items are processed or a pass changes nothing.
                var bagGrab = new BagScanState();
                while (true)
                {
                    ctx.Ct.ThrowIfCancellationRequested();
                    int pcBefore = bagGrab.ProcessCount;
                    int rounds = 0;
                    while (rounds < 2)
                    {
                        // Processes entries until the soft cap, until nothing is found (0), or
                        // until a release fails (2). A failure leaves ReleaseRestart set for
                        // BagEscRestartAsync.
                        while (bagGrab.ProcessCount < 10)
                        {
                            int p = await ProcessBianyiAsync(ctx, th, bagGrab).ConfigureAwait(false);
                            if (p == -1) return false;
                            if (p == 2 || p == 0) break;
                        }
                        // A reopened bag breaks out of the rounds. The outer pass then starts
                        // again on the fresh list.
                        int esc = await BagEscRestartAsync(ctx, bagGrab).ConfigureAwait(false);
                        if (esc == -1) return false;
                        if (esc == 1) break;
                        if (rounds == 0)
                            await ScrollListDownAsync(ctx, th).ConfigureAwait(false);
                        else
                            await ScrollListUpAsync(ctx, th).ConfigureAwait(false);
                        await ctx.DelayMsAsync(80).ConfigureAwait(false);
                        rounds++;
                    }
                    await ctx.DelayMsAsync(80).ConfigureAwait(false);
                    rounds = 0;
                    while (rounds < 2)
                    {
                        while (bagGrab.ProcessCount < 10)
                        {
                            // Adult handling also stops after a rename, so each round renames at
                            // most one pet before the list scrolls.
                            int r = await ProcessChengNianAsync(ctx, th, rw, rh, coordX, coordY, mapIdx, bagGrab).ConfigureAwait(false);
                            if (r == -1) return false;
                            if (r == 2 || r == 0 || bagGrab.LastRename) break;
                        }
                        int esc = await BagEscRestartAsync(ctx, bagGrab).ConfigureAwait(false);
                        if (esc == -1) return false;
                        if (esc == 1) break;
                        if (rounds == 0)
                            await ScrollListDownAsync(ctx, th).ConfigureAwait(false);
                        else
                            await ScrollListUpAsync(ctx, th).ConfigureAwait(false);
                        await ctx.DelayMsAsync(80).ConfigureAwait(false);
                        rounds++;
                    }
                    await ctx.DelayMsAsync(80).ConfigureAwait(false);
                    // Stops scanning at the cap of 10 or when a full pass produced nothing new,
                    // checked against the count taken at the start of the pass.
                    if (bagGrab.ProcessCount >= 10)
                    {
                        ctx.LogLine("背包放生/改名已达软上限10次，结束扫描并检测背包是否已满");
                        break;
                    }
                    if (bagGrab.ProcessCount == pcBefore)
                    {
                        ctx.LogLine("无新的处理项，检测背包是否已满");
                        break;
                    }
                }

                // Any of the man6–man10 pictures means the bag is full. The aptitude flow runs
                // with closeFirst and the shorter material return both on.
                if (ctx.RegionFind(5, "man6.bmp|man7.bmp|man8.bmp|man9.bmp|man10.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
                {
                    captureIdleShoutSafe = false;
                    ctx.LogLine("珍兽已抓满，回城提悟性");
                    bool tOk = await TiWuFlowAsync(ctx, true, true, th, rw, rh, coordX, coordY, mapIdx).ConfigureAwait(false);
                    // Savvy 10 stops the loop. Cancellation presses esc and stops. Other TiWu
                    // failures are only logged, unless materials ran out, and catching continues.
                    // The material flag is cleared for the next run.
                    if (ctx.EndBecauseSavvy10) return false;
                    if (ctx.Ct.IsCancellationRequested)
                    {
                        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                        return false;
                    }
                    if (!tOk && !ctx.MaterialExhaustedForTiWu)
                        ctx.LogLine("回城提悟性失败，跳过本次，关闭背包后继续抓宠");
                    ctx.MaterialExhaustedForTiWu = false;
                }
                else
                {
                    // Bag not full: close it, mark idle-shout as safe and reset the idle count. If
                    // no shout was ever recorded, start the timer now so the first repeat waits a
                    // full interval.
                    ctx.LogLine("关闭背包，继续识别成年珍兽");
                    await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                    captureIdleShoutSafe = true;
                    idleCount = 0;
                    if (ctx.LastCaptureIdleShoutUtc == null)
                        ctx.LastCaptureIdleShoutUtc = DateTime.UtcNow;
                }
            }
            else
            {
                // No template this pass: one more step toward idle recovery.
                idleCount++;
            }
            await ctx.DelayMsAsync(pollMs).ConfigureAwait(false);

            // Idle recovery, once idleMax passes go by without a target.
            if (idleCount >= idleMax)
            {
                // On the farming map, if the coordinates match, l is pressed and the
                // auto-attack picture is looked for, with one retry after 2 s. If attack is
                // confirmed, the idle count resets and no path is run. Otherwise the pet walks
                // back to the spot.
                if (ctx.RegionFind(3, dituPic, th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
                {
                    if (CurrentCoordInTolerance(ctx, coordX, coordY))
                    {
                        ctx.Dm.KeyPress(ZhubaoSession.KeyVk("l"));
                        await ctx.DelayMsAsync(300).ConfigureAwait(false);
                        bool hasKz = ctx.RegionFind(5, "kaishizhandou.bmp", th, out int kzX, out int kzY) != -1;
                        if (!hasKz)
                        {
                            ctx.LogLine("未检测到自动攻击，等待2秒再试");
                            await ctx.DelayMsAsync(2000).ConfigureAwait(false);
                            ctx.Dm.KeyPress(ZhubaoSession.KeyVk("l"));
                            await ctx.DelayMsAsync(300).ConfigureAwait(false);
                            hasKz = ctx.RegionFind(5, "kaishizhandou.bmp", th, out kzX, out kzY) != -1;
                        }
                        if (hasKz)
                        {
                            ctx.LogLine("已在目标坐标附近，自动攻击已开启，跳过寻路");
                            idleCount = 0;
                            continue;
                        }
                        ctx.LogLine("两次尝试均未检测到自动攻击，走寻路流程");
                    }
                    idleCount = 0;
                    ctx.LogLine("当前地图已检测到对应角标，重新输入坐标并移动");
                    captureIdleShoutSafe = false;
                    var okPath = await PathFillMoveCloseFightAsync(ctx, th, coordX, coordY, "寻路：打开寻路", "开启自动攻击", rw, rh, mapIdx).ConfigureAwait(false);
                    if (!okPath) return false;
                    continue;
                }

                // Not on the farming map: run the full init. If init fails after its ten tries,
                // wait 5 s and keep looping; this path never ends the capture loop.
                ctx.LogLine("空转计数已达 " + idleCount + "，触发重置");
                ctx.LogLine("超时未识别到可抓目标，重新执行初始化流程");
                captureIdleShoutSafe = false;
                bool reinit = await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false);
                if (!reinit)
                {
                    await ctx.DelayMsAsync(5000).ConfigureAwait(false);
                    idleCount = 0;
                }
                else
                {
                    idleCount = 0;
                    ctx.LogLine("开启自动攻击");
                    await ctx.KeyComboAsync("l").ConfigureAwait(false);
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Falls back to 0.9 when the setting is outside 0.1–1.0. Example: 0 or 1.5 becomes 0.9, while
    /// 0.85 is kept.
    /// </summary>
    private static double GetFindTh(ZhubaoSession ctx)
    {
        double th = ctx.S.FindThreshold;
        return (th >= 0.1 && th <= 1.0) ? th : 0.9;
    }

    // ==================== 日常 / 其他任务 ====================

    private static void SetRichangPath(ZhubaoSession ctx)
    {
        // Normalizes the folder to exactly one trailing separator before handing it to the plugin.
        // Example: "img\richang/" becomes "img\richang\" on Windows.
        string e = ctx.ImgRichang.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        ctx.Dm.SetPath(e);
    }

    /// <summary>
    /// Throws InvalidOperationException naming the first missing file. This happens before any
    /// click of that task, and the exception leaves RunDailyTasksAsync altogether.
    /// </summary>
    private static void RequireDailyBmps(string dir, params string[] names)
    {
        foreach (var name in names)
        {
            var p = Path.Combine(dir, name);
            if (!File.Exists(p))
                throw new InvalidOperationException("缺少日常素材: " + p);
        }
    }

    /// <summary>
    /// Opens the training panel and its daily tab. xiuxing.bmp is polled every 260 ms up to
    /// xiuxingRetryMax times (120 gives about 31 s), with one warning at the xiuxingWarnAt try. A
    /// timeout returns false.
    /// </summary>
    private static async Task<bool> OpenDailyXiuxingPanelAsync(
        ZhubaoSession ctx,
        double th,
        string taskName,
        int x1,
        int y1,
        int x2,
        int y2,
        string? openLog = null,
        int xiuxingRetryMax = 120,
        int xiuxingWarnAt = 30,
        int richangRetryMax = 10)
    {
        int fx = 0, fy = 0;
        int retry = 0;
        if (!string.IsNullOrEmpty(openLog)) ctx.LogLine(openLog);

        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            // Any pending prompt is confirmed before each search, because a dialog can cover the
            // button being looked for.
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "xiuxing.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickImageCenterAsync("xiuxing.bmp", fx, fy).ConfigureAwait(false);
                break;
            }
            if (++retry == xiuxingWarnAt) ctx.LogLine(taskName + "：仍在等待 xiuxing.bmp");
            if (retry > xiuxingRetryMax)
            {
                ctx.LogLine(taskName + "：超时未识别 xiuxing.bmp，结束当前任务");
                return false;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        ctx.Ct.ThrowIfCancellationRequested();
        await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        retry = 0;
        // The daily tab is optional. After richangRetryMax misses the method still returns true,
        // and the caller's own search decides whether the panel is usable.
        while (retry < richangRetryMax)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "richang.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickImageCenterAsync("richang.bmp", fx, fy).ConfigureAwait(false);
                await ctx.DelayMsAsync(220).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
            retry++;
        }
        return true;
    }

    /// <summary>日常任务组：按勾选顺序执行。</summary>
    public static async Task RunDailyTasksAsync(ZhubaoSession ctx)
    {
        // A missing material folder throws instead of logging, because every search in the group
        // depends on it.
        if (!Directory.Exists(ctx.ImgRichang))
            throw new InvalidOperationException("缺少素材目录：\n" + ctx.ImgRichang);

        NativeWin.ForceForeground(ctx.HwndPtr);
        await ctx.DelayMsAsync(200).ConfigureAwait(false);
        // Dictionary 0 is loaded here, before the picture path is switched, so text searches in
        // the daily flows have their dictionary.
        ctx.Dm.SetDict(0, ctx.DictPath);
        SetRichangPath(ctx);
        double th = GetFindTh(ctx);
        ctx.RefreshClientSizeFromWindow();

        await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        // Falls back to 1280×1024 when the window size could not be read.
        int W = ctx.ClientW <= 0 ? 1280 : ctx.ClientW;
        int H = ctx.ClientH <= 0 ? 1024 : ctx.ClientH;

        int fx = 0, fy = 0;
        if (ctx.Dm.FindPic(0, 0, W - 1, H - 1, "tongcheng.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
        {
            await ctx.ClickImageCenterAsync("tongcheng.bmp", fx, fy).ConfigureAwait(false);
            ctx.LogLine("已点击同城按钮，切换聊天为同城");
        }

        await AdjustResolutionAsync(ctx, th).ConfigureAwait(false);

        var s = ctx.S;
        // With no task selected, the group returns here, after the chat switch and resolution
        // adjustment but before any task.
        if (!s.DailyQizhenGe && !s.DailyShimen && !s.DailyKeju && !s.DailyPaoshang
            && !s.DailyXuyuan && !s.DailyJingyanFuben && !s.DailyQingsongFuben)
        {
            ctx.LogLine("未选择可执行任务");
            return;
        }

        // Tasks run in the fixed order written here. A task returning false ends the whole group,
        // skipping later tasks and the closing chest and backpack steps.
        if (s.DailyQizhenGe)
        {
            RequireDailyBmps(ctx.ImgRichang, "gongneng.bmp", "qizhenge.bmp", "qizhenge2.bmp", "dali.bmp",
                "beibao.bmp", "huimenpai.bmp", "dutiao.bmp");
            if (!await ReturnToSectViaBackpackAsync(ctx, th).ConfigureAwait(false)) return;
            if (!await ExecQizhengeAsync(ctx, th).ConfigureAwait(false)) return;
            ctx.LogLine("奇珍阁结束");
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        }
        // The license is rechecked between tasks, so an expiry mid-group stops before the next
        // task starts.
        if (!LicenseManager.IsActivated()) { ctx.LogLine("卡密已到期，脚本停止"); return; }

        if (s.DailyShimen)
        {
            // The side arrow is expanded before each panel task; a false result ends the group.
            if (!await ctx.DailyClickExpandArrowAsync(th).ConfigureAwait(false)) return;
            RequireDailyBmps(ctx.ImgRichang, "xiuxing.bmp", "richang.bmp", "shimen.bmp",
                "quwancheng.bmp", "shimenover.bmp", "tishi.bmp", "queding.bmp");
            if (!await ExecShimenAsync(ctx, th).ConfigureAwait(false)) return;
            ctx.LogLine("师门结束");
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        }
        if (!LicenseManager.IsActivated()) { ctx.LogLine("卡密已到期，脚本停止"); return; }

        if (s.DailyKeju)
        {
            if (!await ctx.DailyClickExpandArrowAsync(th).ConfigureAwait(false)) return;
            RequireDailyBmps(ctx.ImgRichang, "xiuxing.bmp", "richang.bmp", "keju.bmp", "ke.bmp",
                "kejuover1.bmp", "kejuover2.bmp", "queding.bmp");
            if (!await ExecKejuAsync(ctx, th).ConfigureAwait(false)) return;
            ctx.LogLine("科举答题结束");
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        }
        if (!LicenseManager.IsActivated()) { ctx.LogLine("卡密已到期，脚本停止"); return; }

        if (s.DailyPaoshang)
        {
            if (!await ctx.DailyClickExpandArrowAsync(th).ConfigureAwait(false)) return;
            RequireDailyBmps(ctx.ImgRichang, "xiuxing.bmp", "paoshang.bmp", "paoshang2.bmp", "paoshang3.bmp",
                "queding.bmp", "paoshangover.bmp");
            if (!await ExecPaoshangAsync(ctx, th).ConfigureAwait(false)) return;
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        }
        if (!LicenseManager.IsActivated()) { ctx.LogLine("卡密已到期，脚本停止"); return; }

        if (s.DailyXuyuan)
        {
            if (!await ctx.DailyClickExpandArrowAsync(th).ConfigureAwait(false)) return;
            await ctx.DelayMsAsync(220).ConfigureAwait(false);
            if (!await ExecXuyuanAsync(ctx, th).ConfigureAwait(false)) return;
            ctx.LogLine("许愿结束");
        }
        if (!LicenseManager.IsActivated()) { ctx.LogLine("卡密已到期，脚本停止"); return; }

        if (s.DailyJingyanFuben)
        {
            if (!await ctx.DailyClickExpandArrowAsync(th).ConfigureAwait(false)) return;
            RequireDailyBmps(ctx.ImgRichang, "xiaqi.bmp", "jingyantiaozhan.bmp", "zhenlongqiju.bmp",
                "qiyu.bmp", "qiyu2.bmp", "qiyu3.bmp");
            if (!await ExecJingyanFubenAsync(ctx, th).ConfigureAwait(false)) return;
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        }

        if (s.DailyQingsongFuben)
        {
            if (!await ctx.DailyClickExpandArrowAsync(th).ConfigureAwait(false)) return;
            RequireDailyBmps(ctx.ImgRichang, "qingsongben.bmp", "qingsongfuben.bmp", "fuben.bmp",
                "qianwangtiaozhan.bmp", "jingyantiaozhan.bmp", "qiyu.bmp", "qiyu2.bmp", "qiyu3.bmp");
            if (!await ExecQingsongFubenAsync(ctx, th).ConfigureAwait(false)) return;
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        }

        // Closing steps run only when every selected task returned true: hot-pot check, chest
        // collection and backpack tidy-up.
        await CheckQiankunHuAsync(ctx, th).ConfigureAwait(false);
        await CollectBaoxiangAsync(ctx, th).ConfigureAwait(false);
        await OrganizeBackpackAsync(ctx, th).ConfigureAwait(false);

        ctx.LogLine("日常任务组结束");
    }

    /// <summary>其他任务组：按所选模式执行。</summary>
    public static async Task RunOtherTasksAsync(ZhubaoSession ctx)
    {
        // Runs one exclusive mode from settings. Modes 0–3 are court prompt skipping, quick buy,
        // the repeating challenge, and chat repeat; any other value logs and returns.
        if (!Directory.Exists(ctx.ImgRichang))
            throw new InvalidOperationException("缺少素材目录：\n" + ctx.ImgRichang);

        NativeWin.ForceForeground(ctx.HwndPtr);
        await ctx.DelayMsAsync(200).ConfigureAwait(false);
        SetRichangPath(ctx);
        double th = GetFindTh(ctx);
        ctx.RefreshClientSizeFromWindow();
        await AdjustResolutionAsync(ctx, th).ConfigureAwait(false);
        await CheckQiankunHuAsync(ctx, th).ConfigureAwait(false);

        int mode = ctx.S.DailyExclusiveMode;
        switch (mode)
        {
            case 0:
                RequireDailyBmps(ctx.ImgRichang, "chaoting.bmp", "tiaoguo.bmp", "queding.bmp");
                await ExecCourtPromptLoopAsync(ctx, th).ConfigureAwait(false);
                break;
            case 1:
                const string buyTpl = "goumai.bmp";
                RequireDailyBmps(ctx.ImgRichang, buyTpl, "queding.bmp");
                // The purchase target is at least 1. The poll interval falls back to 500 ms when
                // the setting is below 100.
                int targetCount = Math.Max(1, ctx.S.DailyQuickBuyCount);
                int quickPoll = ctx.S.PollMs >= 100 ? ctx.S.PollMs : 500;
                ctx.LogLine("开始快速购买，目标: " + targetCount);
                await ExecQuickBuyLoopAsync(ctx, th, buyTpl, quickPoll, targetCount).ConfigureAwait(false);
                break;
            case 2:
                ctx.LogLine("开始刷煞星 …");
                if (!await ExecShaxingAsync(ctx, th).ConfigureAwait(false))
                    ctx.LogLine("刷煞星已停止");
                break;
            case 3:
                ctx.LogLine("开始自动喊话 …");
                await ExecAutoShoutLoopAsync(ctx).ConfigureAwait(false);
                break;
            default:
                ctx.LogLine("未选择可执行任务");
                return;
        }
    }

    /// <summary>
    /// dali1.bmp is optional. When the file exists and the picture is on screen, the shop task
    /// counts as already done: esc is pressed and true returned, which ends ExecQizhengeAsync
    /// early.
    /// </summary>
    private static async Task<bool> QizhengeTryEndIfDali1Async(ZhubaoSession ctx, double th)
    {
        if (!File.Exists(Path.Combine(ctx.ImgRichang, "dali1.bmp"))) return false;
        if (ctx.FindPicClient("dali1.bmp", th, out int fx, out int fy) == -1 || fx < 0 || fy < 0)
            return false;
        ctx.LogLine("任务已经结束");
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Opens the backpack, right-clicks the return scroll, then waits for the teleport bar. Returns
    /// false when either button or the bar is missing.
    /// </summary>
    private static async Task<bool> ReturnToSectViaBackpackAsync(ZhubaoSession ctx, double th)
    {
        ctx.LogLine("回门派：打开背包");
        const int full = 5;
        if (ctx.RegionFind(full, "beibao.bmp", th, out int bx, out int by) == -1 || bx < 0 || by < 0)
        {
            ctx.LogLine("回门派：未识别到背包按钮");
            return false;
        }
        await ctx.ClickImageCenterAsync("beibao.bmp", bx, by).ConfigureAwait(false);
        await ctx.DelayMsAsync(500).ConfigureAwait(false);

        ctx.LogLine("回门派：使用门派召集令");
        if (ctx.RegionFind(full, "huimenpai.bmp", th, out int hx, out int hy) == -1 || hx < 0 || hy < 0)
        {
            ctx.LogLine("回门派：未识别到回门派卷轴");
            return false;
        }
        await ctx.RightClickImageCenterAsync("huimenpai.bmp", hx, hy).ConfigureAwait(false);
        ctx.LogLine("回门派：传送中");

        // Waits up to 60 × 500 ms = 30 s for the bar to appear. Once it is seen, esc is pressed
        // and the loop waits, with no limit, until the bar disappears. A further 4 s covers scene
        // loading.
        bool foundDu = false;
        for (int i = 0; i < 60; i++)
        {
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
            ctx.Ct.ThrowIfCancellationRequested();
            if (ctx.RegionFind(full, "dutiao.bmp", th, out int dx, out int dy) != -1)
            {
                foundDu = true;
                await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                do
                {
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                    ctx.Ct.ThrowIfCancellationRequested();
                }
                while (ctx.RegionFind(full, "dutiao.bmp", th, out dx, out dy) != -1);
                break;
            }
        }
        if (!foundDu)
        {
            ctx.LogLine("回门派：未检测到传送读条");
            return false;
        }
        ctx.LogLine("回门派：场景加载中");
        await ctx.DelayMsAsync(4000).ConfigureAwait(false);
        ctx.LogLine("回门派：已回到门派");
        return true;
    }

    /// <summary>
    /// Each loop below also checks the done marker, so an already finished shop task exits at any
    /// stage.
    /// </summary>
    private static async Task<bool> ExecQizhengeAsync(ZhubaoSession ctx, double th)
    {
        ctx.RefreshClientSizeFromWindow();
        int x1 = 0, y1 = 0, x2 = Math.Max(0, ctx.ClientW - 1), y2 = Math.Max(0, ctx.ClientH - 1);
        int fx = 0, fy = 0;

        ctx.LogLine("自动寻路至NPC");
        await ctx.KeyComboAsync("`").ConfigureAwait(false);
        await ctx.DelayMsAsync(240).ConfigureAwait(false);
        await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        if (await QizhengeTryEndIfDali1Async(ctx, th).ConfigureAwait(false)) return true;

        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (await QizhengeTryEndIfDali1Async(ctx, th).ConfigureAwait(false)) return true;
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "gongneng.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickImageCenterAsync("gongneng.bmp", fx, fy).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(240).ConfigureAwait(false);
        }

        await ctx.DelayMsAsync(240).ConfigureAwait(false);
        // The cursor is parked 150 px below the function button's center, so the wheel scrolls the
        // list under it while the shop entry is searched.
        if (!ctx.TryGetPicCenter("gongneng.bmp", fx, fy, out int cx, out int cy)) return false;
        ctx.Dm.MoveTo(cx, cy + 150);
        await ctx.DelayMsAsync(60).ConfigureAwait(false);

        int retry = 0;
        bool foundShop = false;
        // Up to 501 tries, each sending three wheel steps. After that the entry counts as not
        // found and the task returns false.
        do
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (await QizhengeTryEndIfDali1Async(ctx, th).ConfigureAwait(false)) return true;

            if (ctx.Dm.FindPic(x1, y1, x2, y2, "qizhenge.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("移动至NPC处");
                await ctx.DoubleClickImageCenterAsync("qizhenge.bmp", fx, fy).ConfigureAwait(false);
                await ctx.DelayMsAsync(160).ConfigureAwait(false);
                await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                foundShop = true;
                break;
            }
            for (int s = 0; s < 3; s++)
            {
                ctx.Dm.WheelDown();
                await ctx.DelayMsAsync(12).ConfigureAwait(false);
            }
            await ctx.DelayMsAsync(35).ConfigureAwait(false);
        }
        while (++retry <= 500);
        if (!foundShop)
        {
            ctx.LogLine("奇珍阁：滚轮过久仍未识别 qizhenge.bmp");
            return false;
        }

        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (await QizhengeTryEndIfDali1Async(ctx, th).ConfigureAwait(false)) return true;
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "qizhenge2.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("打开商店");
                await ctx.ClickImageCenterAsync("qizhenge2.bmp", fx, fy).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(240).ConfigureAwait(false);
        }
        await ctx.DelayMsAsync(240).ConfigureAwait(false);
        await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);

        ctx.LogLine("等待任务完成");
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (await QizhengeTryEndIfDali1Async(ctx, th).ConfigureAwait(false)) return true;
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "dali.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("识别到大礼，点击购买");
                // The center is read before clicking, because the cursor is then moved 100 px
                // above it, off the button, before the confirm dialog is searched.
                if (!ctx.TryGetPicCenter("dali.bmp", fx, fy, out int dcx, out int dcy)) return false;
                await ctx.ClickImageCenterAsync("dali.bmp", fx, fy).ConfigureAwait(false);
                await ctx.DelayMsAsync(240).ConfigureAwait(false);
                ctx.Dm.MoveTo(dcx, dcy - 100);
                await ctx.DelayMsAsync(50).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(240).ConfigureAwait(false);
        }

        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (await QizhengeTryEndIfDali1Async(ctx, th).ConfigureAwait(false)) return true;
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "queding.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickImageCenterAsync("queding.bmp", fx, fy).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(240).ConfigureAwait(false);
        }
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Opens the daily panel, starts the sect task, then waits for its in-progress and completion
    /// markers. Adventure pop-ups are clicked along the way.
    /// </summary>
    private static async Task<bool> ExecShimenAsync(ZhubaoSession ctx, double th)
    {
        ctx.RefreshClientSizeFromWindow();
        int x1 = 0, y1 = 0, x2 = Math.Max(0, ctx.ClientW - 1), y2 = Math.Max(0, ctx.ClientH - 1);
        int fx = 0, fy = 0;

        if (!await OpenDailyXiuxingPanelAsync(ctx, th, "师门", x1, y1, x2, y2, "打开师门任务面板。", 120, 30, 10).ConfigureAwait(false))
            return false;

        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DelayMsAsync(300).ConfigureAwait(false);
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "shimen.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("点击去完成师门任务");
                // The start action is clicked 300 px right and 50 px below the task label, not on
                // the label itself.
                await ctx.ClickScreenAsync(fx + 300, fy + 50).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        ctx.LogLine("等待师门任务完成");
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DelayMsAsync(300).ConfigureAwait(false);
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            // Adventure prompts are clicked whenever seen. The index of the three-name list picks
            // which picture to center on.
            int qr = ctx.Dm.FindPic(x1, y1, x2, y2, "qiyu.bmp|qiyu2.bmp|qiyu3.bmp", "000000", th, 0, out fx, out fy);
            if (qr != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("接到奇遇任务");
                await ctx.ClickImageCenterAsync(qr == 0 ? "qiyu.bmp" : qr == 1 ? "qiyu2.bmp" : "qiyu3.bmp", fx, fy).ConfigureAwait(false);
            }
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "quwancheng.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("师门任务进行中");
                await ctx.ClickImageCenterAsync("quwancheng.bmp", fx, fy).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        // Waits 2 s after the "go complete" click and closes the panel before watching for the
        // finished marker.
        await ctx.DelayMsAsync(2000).ConfigureAwait(false);
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);

        ctx.LogLine("等待师门任务结束");
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DelayMsAsync(300).ConfigureAwait(false);
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            int qr = ctx.Dm.FindPic(x1, y1, x2, y2, "qiyu.bmp|qiyu2.bmp|qiyu3.bmp", "000000", th, 0, out fx, out fy);
            if (qr != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("接到奇遇任务");
                await ctx.ClickImageCenterAsync(qr == 0 ? "qiyu.bmp" : qr == 1 ? "qiyu2.bmp" : "qiyu3.bmp", fx, fy).ConfigureAwait(false);
            }
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "shimenover.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("师门任务已完成");
                await ctx.ClickImageCenterAsync("shimenover.bmp", fx, fy).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The exam flow has no overall time limit. Each wait ends only on its picture or on
    /// cancellation.
    /// </summary>
    private static async Task<bool> ExecKejuAsync(ZhubaoSession ctx, double th)
    {
        ctx.RefreshClientSizeFromWindow();
        int x1 = 0, y1 = 0, x2 = Math.Max(0, ctx.ClientW - 1), y2 = Math.Max(0, ctx.ClientH - 1);
        int fx = 0, fy = 0;

        if (!await OpenDailyXiuxingPanelAsync(ctx, th, "科举", x1, y1, x2, y2, null, 120, 30, 10).ConfigureAwait(false))
            return false;

        ctx.LogLine("准备开始科举");
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "keju.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickScreenAsync(fx + 300, fy + 50).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "ke.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                // The answer control is clicked 200 px right and 88 px below the exam picture.
                await ctx.ClickScreenAsync(fx + 200, fy + 88).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        ctx.LogLine("科举：等待结束标记或继续作答");
        // Each pass checks for either end picture, then after 2 s clicks the answer point again if
        // the exam picture is still shown. This repeats until an end picture appears.
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "kejuover1.bmp|kejuover2.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("科举：已识别结束图，本段作答结束");
                break;
            }
            await ctx.DelayMsAsync(2000).ConfigureAwait(false);
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "ke.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickScreenAsync(fx + 200, fy + 88).ConfigureAwait(false);
            }
        }

        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
        return true;
    }

    private static async Task<bool> ExecPaoshangAsync(ZhubaoSession ctx, double th)
    {
        ctx.RefreshClientSizeFromWindow();
        int x1 = 0, y1 = 0, x2 = Math.Max(0, ctx.ClientW - 1), y2 = Math.Max(0, ctx.ClientH - 1);
        int fx = 0, fy = 0;

        if (!await OpenDailyXiuxingPanelAsync(ctx, th, "跑商", x1, y1, x2, y2, "打开跑商面板。", 120, 30, 10).ConfigureAwait(false))
            return false;

        // The trade task is started 300 px right and 50 px below its label. esc then closes the
        // panel before the NPC dialog steps.
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "paoshang.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickScreenAsync(fx + 300, fy + 50).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        ctx.LogLine("移动到NPC处");
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        await ctx.DelayMsAsync(260).ConfigureAwait(false);
        await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);

        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "paoshang2.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickImageCenterAsync("paoshang2.bmp", fx, fy).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "paoshang3.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickImageCenterAsync("paoshang3.bmp", fx, fy).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        ctx.LogLine("跑商中，等待跑商结束");
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            // A prompt that DailyIfPromptClickConfirmAsync reports as confirmed also ends this
            // wait, so the confirm step is not done twice.
            if (await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false))
                break;
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "queding.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickImageCenterAsync("queding.bmp", fx, fy).ConfigureAwait(false);
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }

        ctx.LogLine("等待跑商结束");
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "paoshangover.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                // The end marker is clicked 100 px below its top-left corner.
                await ctx.ClickScreenAsync(fx, fy + 100).ConfigureAwait(false);
                ctx.LogLine("跑商结束");
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }
        return true;
    }

    private static bool XuyuanIsMingri(ZhubaoSession ctx, double th)
    {
        // The "mingri" picture on screen means today's wish is already done; every wait in
        // ExecXuyuanAsync checks it first.
        return ctx.FindPicClient("mingri.bmp", th, out int x, out int y) != -1 && x >= 0 && y >= 0;
    }

    /// <summary>
    /// Pads each click with 350 ms before and 520 ms after, so the wish panels can redraw. It
    /// always returns true.
    /// </summary>
    private static async Task<bool> XuyuanClickBufferedAsync(ZhubaoSession ctx, string pic, int findX, int findY)
    {
        await ctx.DelayMsAsync(350).ConfigureAwait(false);
        await ctx.ClickImageCenterAsync(pic, findX, findY).ConfigureAwait(false);
        await ctx.DelayMsAsync(520).ConfigureAwait(false);
        return true;
    }

    private static async Task<bool> ExecXuyuanAsync(ZhubaoSession ctx, double th)
    {
        ctx.RefreshClientSizeFromWindow();
        int x1 = 0, y1 = 0, x2 = Math.Max(0, ctx.ClientW - 1), y2 = Math.Max(0, ctx.ClientH - 1);
        int fx = 0, fy = 0;
        // Whether the optional reward picture exists is checked once, at the start. That decides
        // whether its branch can ever match.
        bool lingjiangExists = File.Exists(Path.Combine(ctx.ImgRichang, "lingjiang.bmp"));

        ctx.LogLine("打开许愿面板");
        int retry = 0;
        bool ok = false;
        // Only the first wait is bounded: 120 tries at 280 ms, with a warning at try 30. The later
        // waits run until their picture shows, the done marker shows, or the run is cancelled.
        while (!ok)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (XuyuanIsMingri(ctx, th))
            {
                ctx.LogLine("任务已完成");
                return true;
            }
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "fuli.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                if (!await XuyuanClickBufferedAsync(ctx, "fuli.bmp", fx, fy).ConfigureAwait(false)) return false;
                ok = true;
                break;
            }
            if (++retry == 30) ctx.LogLine("许愿：仍在等待 fuli.bmp");
            if (retry > 120)
            {
                ctx.LogLine("许愿：超时未识别 fuli.bmp，结束当前任务");
                return false;
            }
            await ctx.DelayMsAsync(280).ConfigureAwait(false);
        }

        await ctx.DelayMsAsync(520).ConfigureAwait(false);
        ok = false;
        while (!ok)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (XuyuanIsMingri(ctx, th))
            {
                ctx.LogLine("任务已完成");
                return true;
            }
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "yiqianlingyi.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("许愿：领奖寻路");
                if (!await XuyuanClickBufferedAsync(ctx, "yiqianlingyi.bmp", fx, fy).ConfigureAwait(false)) return false;
                ok = true;
                break;
            }
            await ctx.DelayMsAsync(280).ConfigureAwait(false);
        }

        ok = false;
        while (!ok)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (XuyuanIsMingri(ctx, th))
            {
                ctx.LogLine("任务已完成");
                return true;
            }
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "quxuyuan.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                if (!await XuyuanClickBufferedAsync(ctx, "quxuyuan.bmp", fx, fy).ConfigureAwait(false)) return false;
                await ctx.DelayMsAsync(380).ConfigureAwait(false);
                await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                await ctx.DelayMsAsync(320).ConfigureAwait(false);
                ok = true;
                break;
            }
            // The reward picture is clicked twice at the same position, with buffers, then esc
            // closes the panel.
            if (lingjiangExists && ctx.Dm.FindPic(x1, y1, x2, y2, "lingjiang.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("许愿：领奖寻路");
                if (!await XuyuanClickBufferedAsync(ctx, "lingjiang.bmp", fx, fy).ConfigureAwait(false)) return false;
                await ctx.DelayMsAsync(200).ConfigureAwait(false);
                if (!await XuyuanClickBufferedAsync(ctx, "lingjiang.bmp", fx, fy).ConfigureAwait(false)) return false;
                await ctx.DelayMsAsync(380).ConfigureAwait(false);
                await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                await ctx.DelayMsAsync(320).ConfigureAwait(false);
                ok = true;
                break;
            }
            await ctx.DelayMsAsync(280).ConfigureAwait(false);
        }

        ok = false;
        while (!ok)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (ctx.Dm.FindPic(x1, y1, x2, y2, "yuanlingquan.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("已到位开始许愿");
                ok = true;
                break;
            }
            await ctx.DelayMsAsync(280).ConfigureAwait(false);
        }

        await ctx.DelayMsAsync(2000).ConfigureAwait(false);
        // Clicks a fixed screen point five times. The clickSeq < 7 test holds for all five, so a 6
        // s wait follows every click, including the last.
        for (int clickSeq = 1; clickSeq <= 5; clickSeq++)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            await ctx.ClickScreenAsync(736, 545).ConfigureAwait(false);
            if (clickSeq < 7) await ctx.DelayMsAsync(6000).ConfigureAwait(false);
        }
        return true;
    }

    private static async Task ExecCourtPromptLoopAsync(ZhubaoSession ctx, double th)
    {
        // Runs until cancelled or until the license check fails; there is no other exit.
        ctx.LogLine("进入识别循环，持续检测超额提示...");
        int skipCount = 0;
        DateTime lastLicenseCheck = DateTime.UtcNow;
        try
        {
            while (true)
            {
                ctx.Ct.ThrowIfCancellationRequested();
                if ((DateTime.UtcNow - lastLicenseCheck).TotalMinutes >= 5)
                {
                    lastLicenseCheck = DateTime.UtcNow;
                    if (!LicenseManager.IsActivated()) { ctx.LogLine("卡密已到期，脚本停止"); return; }
                }
                ctx.RefreshClientSizeFromWindow();
                int x1 = 0, y1 = 0, x2 = Math.Max(0, ctx.ClientW - 1), y2 = Math.Max(0, ctx.ClientH - 1);

                int cx, cy;
                if (ctx.Dm.FindPic(x1, y1, x2, y2, "chaoting.bmp", "000000", th, 0, out cx, out cy) != -1 && cx >= 0 && cy >= 0)
                {
                    ctx.LogLine("识别到提示，模板坐标: " + cx + "," + cy);
                    int fx, fy;
                    if (ctx.Dm.FindPic(x1, y1, x2, y2, "tiaoguo.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                    {
                        ctx.LogLine("识别到跳过按钮: " + fx + "," + fy + "，点击中心");
                        await ctx.ClickImageCenterAsync("tiaoguo.bmp", fx, fy).ConfigureAwait(false);
                    }
                    await ctx.DelayMsAsync(180).ConfigureAwait(false);
                    // After skipping, waits up to 15 × 50 ms for the confirm button. Only a
                    // clicked confirm counts as a skip.
                    int confirmWaited = 0;
                    while (confirmWaited < 15)
                    {
                        ctx.Ct.ThrowIfCancellationRequested();
                        if (ctx.Dm.FindPic(x1, y1, x2, y2, "queding.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                        {
                            ctx.LogLine("识别到确定按钮: " + fx + "," + fy + "，点击中心");
                            await ctx.ClickImageCenterAsync("queding.bmp", fx, fy).ConfigureAwait(false);
                            skipCount++;
                            break;
                        }
                        await ctx.DelayMsAsync(50).ConfigureAwait(false);
                        confirmWaited++;
                    }
                    // Waits up to 80 × 40 ms = 3.2 s for the prompt to vanish, so the same prompt
                    // is not handled twice. Then 3 s pass before the next scan.
                    int chaotingWait = 0;
                    while (chaotingWait < 80)
                    {
                        ctx.Ct.ThrowIfCancellationRequested();
                        if (ctx.Dm.FindPic(x1, y1, x2, y2, "chaoting.bmp", "000000", th, 0, out cx, out cy) == -1)
                            break;
                        await ctx.DelayMsAsync(40).ConfigureAwait(false);
                        chaotingWait++;
                    }
                }
                await ctx.DelayMsAsync(3000).ConfigureAwait(false);
            }
        }
        finally
        {
            // The finally block logs the skip total on every exit, including cancellation and
            // license expiry.
            ctx.LogLine("朝廷援助跳过结束，本次共跳过 " + skipCount + " 次");
        }
    }

    private static async Task ExecQuickBuyLoopAsync(ZhubaoSession ctx, double th, string buyTpl, int pollMs, int targetCount)
    {
        ctx.LogLine("进入购买循环…");
        ctx.RefreshClientSizeFromWindow();
        int x1 = 0, y1 = 0, x2 = Math.Max(0, ctx.ClientW - 1), y2 = Math.Max(0, ctx.ClientH - 1);

        // The first click lands 66 px above the buy button's center to select the item. This wait
        // has no limit and ends only when the button appears.
        bool firstOffsetDone = false;
        ctx.LogLine("购买：等待 " + buyTpl + " 以完成首点偏移 …");
        while (!firstOffsetDone)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            ctx.RefreshClientSizeFromWindow();
            x2 = Math.Max(0, ctx.ClientW - 1);
            y2 = Math.Max(0, ctx.ClientH - 1);

            int fx, fy;
            if (ctx.Dm.FindPic(x1, y1, x2, y2, buyTpl, "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                if (ctx.TryGetPicCenter(buyTpl, fx, fy, out int cxPos, out int cyPos))
                    await ctx.ClickScreenAsync(cxPos, cyPos - 66).ConfigureAwait(false);
                firstOffsetDone = true;
                ctx.LogLine("购买：首点偏移已点击");
                break;
            }
            await ctx.DelayMsAsync(pollMs).ConfigureAwait(false);
        }

        await ctx.DelayMsAsync(150).ConfigureAwait(false);
        ctx.LogLine("购买：偏移已点选商品，将循环 " + targetCount + " 次「识别购买图中心 → 确定」");

        int count = 0;
        int quickBuyStallIter = 0;
        while (count < targetCount)
        {
            // Stall guard: up to targetCount × 10 passes without a confirmed purchase. Example: a
            // target of 5 allows 50 empty passes. Each success resets the counter.
            if (++quickBuyStallIter > targetCount * 10)
            {
                ctx.LogLine("快速购买连续无进展，强制退出（已购 " + count + "/" + targetCount + "）");
                break;
            }

            ctx.Ct.ThrowIfCancellationRequested();
            ctx.RefreshClientSizeFromWindow();
            x2 = Math.Max(0, ctx.ClientW - 1);
            y2 = Math.Max(0, ctx.ClientH - 1);
            int fx, fy, cx, cy;

            bool bought = false;
            bool confirmed = false;
            if (ctx.Dm.FindPic(x1, y1, x2, y2, buyTpl, "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.ClickImageCenterAsync(buyTpl, fx, fy).ConfigureAwait(false);
                bought = true;
                await ctx.DelayMsAsync(150).ConfigureAwait(false);
            }

            // A purchase counts only when the buy click is followed by a visible confirm.
            // Successful passes wait 100 ms, others wait the poll interval.
            if (bought && ctx.Dm.FindPic(x1, y1, x2, y2, "queding.bmp", "000000", th, 0, out cx, out cy) != -1 && cx >= 0 && cy >= 0)
            {
                await ctx.ClickImageCenterAsync("queding.bmp", cx, cy).ConfigureAwait(false);
                confirmed = true;
                count++;
                quickBuyStallIter = 0;
                ctx.LogLine("第 " + count + " 次购买完成");
            }
            if (bought && confirmed)
                await ctx.DelayMsAsync(100).ConfigureAwait(false);
            else
                await ctx.DelayMsAsync(pollMs).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Clicks cancel only when both the hint dialog and a cancel button are on screen. It is called
    /// between nearly every step of the challenge loop to clear pop-ups.
    /// </summary>
    private static async Task<bool> ShaxingTryCancelAsync(ZhubaoSession ctx, double th)
    {
        if (ctx.RegionFind(5, "tishi.bmp", th, out int tx, out int ty) == -1 || tx < 0 || ty < 0)
            return false;
        int qr = ctx.RegionFind(5, "quxiao.bmp|quxiao2.bmp", th, out int cx, out int cy);
        if (qr == -1 || cx < 0 || cy < 0) return false;
        ctx.LogLine("刷煞星：点取消");
        await ctx.ClickImageCenterAsync(qr == 0 ? "quxiao.bmp" : "quxiao2.bmp", cx, cy).ConfigureAwait(false);
        return true;
    }

    /// <summary>打开寻路 → 任务 → 枯荣，多次轮滚直到找到 kurong.bmp。</summary>
    private static async Task<bool> ShaxingPathToKurongAsync(ZhubaoSession ctx, double th)
    {
        ctx.LogLine("刷煞星：打开寻路");
        await ctx.KeyComboAsync("`").ConfigureAwait(false);
        await ctx.DelayMsAsync(500).ConfigureAwait(false);

        if (ctx.RegionFind(4, "renwu.bmp", th, out int rx, out int ry) == -1 || rx < 0 || ry < 0)
        {
            ctx.LogLine("刷煞星：未识别 renwu");
            return false;
        }

        ctx.LogLine("刷煞星：点击任务");
        await ctx.ClickImageCenterAsync("renwu.bmp", rx, ry).ConfigureAwait(false);
        await ctx.DelayMsAsync(200).ConfigureAwait(false);

        // The cursor is parked 150 px below the center of the task tab before the wheel scrolls.
        // If the size string does not parse, the cursor stays where the click left it.
        string rSize = ctx.Dm.GetPicSize("renwu.bmp");
        int p = rSize.IndexOf(',');
        if (p > 0 && int.TryParse(rSize.Substring(0, p), out int wr) && int.TryParse(rSize.Substring(p + 1), out int hr))
            ctx.Dm.MoveTo(rx + wr / 2, ry + hr / 2 + 150);

        // Up to 500 passes, each sending three wheel steps, before giving up.
        for (int wheelRetry = 0; wheelRetry < 500; wheelRetry++)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (ctx.RegionFind(5, "kurong.bmp", th, out rx, out ry) != -1 && rx >= 0 && ry >= 0)
            {
                ctx.LogLine("刷煞星：双击枯荣");
                await ctx.DoubleClickImageCenterAsync("kurong.bmp", rx, ry).ConfigureAwait(false);
                await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                await ctx.DelayMsAsync(400).ConfigureAwait(false);
                return true;
            }
            for (int i = 0; i < 3; i++)
            {
                ctx.Dm.WheelDown();
                await ctx.DelayMsAsync(18).ConfigureAwait(false);
            }
        }
        ctx.LogLine("刷煞星：未找到 kurong.bmp");
        return false;
    }

    /// <summary>
    /// Each round must start in the city map, repeats the path, entry and fight, and loops until
    /// something fails or the run is cancelled. Failures return false, which RunOtherTasksAsync
    /// logs.
    /// </summary>
    private static async Task<bool> ExecShaxingAsync(ZhubaoSession ctx, double th)
    {
        DateTime lastLicenseCheck = DateTime.UtcNow;
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();

            if ((DateTime.UtcNow - lastLicenseCheck).TotalMinutes >= 5)
            {
                lastLicenseCheck = DateTime.UtcNow;
                if (!LicenseManager.IsActivated())
                {
                    ctx.LogLine("卡密已到期，脚本停止");
                    return false;
                }
            }

            if (ctx.RegionFind(3, "dalicheng.bmp", th, out int dx0, out int dy0) == -1 || dx0 < 0 || dy0 < 0)
            {
                ctx.LogLine("请到大理城开启任务");
                return false;
            }

            await ShaxingTryCancelAsync(ctx, th).ConfigureAwait(false);
            if (!await ShaxingPathToKurongAsync(ctx, th).ConfigureAwait(false)) return false;
            ctx.Ct.ThrowIfCancellationRequested();
            await ShaxingTryCancelAsync(ctx, th).ConfigureAwait(false);

            ctx.LogLine("刷煞星：等待到达NPC");
            // Waits up to 120 s at 400 ms steps for the NPC challenge button, then checks once
            // more to decide whether it timed out.
            for (int npcWait = 0; npcWait < 120000; npcWait += 400)
            {
                ctx.Ct.ThrowIfCancellationRequested();
                await ShaxingTryCancelAsync(ctx, th).ConfigureAwait(false);
                if (ctx.RegionFind(5, "jingyantiaozhan.bmp", th, out dx0, out dy0) != -1 && dx0 >= 0 && dy0 >= 0) break;
                await ctx.DelayMsAsync(400).ConfigureAwait(false);
            }
            if (ctx.RegionFind(5, "jingyantiaozhan.bmp", th, out dx0, out dy0) == -1 || dx0 < 0 || dy0 < 0)
            {
                ctx.LogLine("刷煞星：等待NPC超时");
                return false;
            }

            ctx.LogLine("刷煞星：进入挑战");
            // The entry is clicked 66 px right and 8 px below the challenge picture. The second
            // click within 1.5 s is optional.
            await ctx.ClickScreenAsync(dx0 + 66, dy0 + 8).ConfigureAwait(false);
            await ctx.DelayMsAsync(400).ConfigureAwait(false);

            ctx.LogLine("刷煞星：识别挑战按钮");
            int tiaozhanWait = 0;
            bool clickedTiaozhan = false;
            while (tiaozhanWait < 1500)
            {
                ctx.Ct.ThrowIfCancellationRequested();
                await ShaxingTryCancelAsync(ctx, th).ConfigureAwait(false);
                if (ctx.RegionFind(5, "jingyantiaozhan.bmp", th, out dx0, out dy0) != -1 && dx0 >= 0 && dy0 >= 0)
                {
                    ctx.LogLine("刷煞星：再次点击进入");
                    await ctx.ClickScreenAsync(dx0 + 66, dy0 + 8).ConfigureAwait(false);
                    clickedTiaozhan = true;
                    break;
                }
                await ctx.DelayMsAsync(400).ConfigureAwait(false);
                tiaozhanWait += 400;
            }
            if (!clickedTiaozhan)
                ctx.LogLine("刷煞星：未识别到挑战，已跳过");

            ctx.LogLine("刷煞星：等待进入副本（每200ms检测）");
            bool sawMap = false;
            // Entering counts only when the instance map shows within 120 s and the city picture
            // is gone. Otherwise the round restarts from the top.
            var (jyfOk, jyfX, jyfY) = await WaitPicAsync(ctx, 3, "qingsongfuben.bmp", th, 120000).ConfigureAwait(false);
            if (jyfOk)
            {
                if (ctx.RegionFind(3, "dalicheng.bmp", th, out _, out _) == -1)
                {
                    ctx.LogLine("刷煞星：识别到地图，已进入副本");
                    dx0 = jyfX;
                    dy0 = jyfY;
                    sawMap = true;
                }
                else
                    ctx.LogLine("刷煞星：仍在大理城，重新开始");
            }
            else
                ctx.LogLine("刷煞星：2分钟未进入副本，重新开始");

            if (sawMap)
            {
                ctx.LogLine("刷煞星：进入副本，确认地图");
                await WaitPicAsync(ctx, 3, "qingsongfuben.bmp", th, 5000).ConfigureAwait(false);
                ctx.Ct.ThrowIfCancellationRequested();
                await ShaxingTryCancelAsync(ctx, th).ConfigureAwait(false);

                ctx.LogLine("刷煞星：自动攻击");
                await ctx.KeyComboAsync("l").ConfigureAwait(false);
                await ctx.DelayMsAsync(400).ConfigureAwait(false);
                await ShaxingTryCancelAsync(ctx, th).ConfigureAwait(false);
                // Waits up to 120 s for the city picture to be absent, which normally holds
                // already inside the instance. It then waits without limit for the city to come
                // back, which marks the end of the fight.
                int leaveWait = 0;
                while (leaveWait < 120000)
                {
                    ctx.Ct.ThrowIfCancellationRequested();
                    await ShaxingTryCancelAsync(ctx, th).ConfigureAwait(false);
                    if (ctx.RegionFind(3, "dalicheng.bmp", th, out dx0, out dy0) == -1 || dx0 < 0 || dy0 < 0) break;
                    await ctx.DelayMsAsync(400).ConfigureAwait(false);
                    leaveWait += 400;
                }
                if (leaveWait >= 120000)
                {
                    ctx.LogLine("刷煞星：超时未离开大理");
                    return false;
                }

                while (true)
                {
                    ctx.Ct.ThrowIfCancellationRequested();
                    await ShaxingTryCancelAsync(ctx, th).ConfigureAwait(false);
                    if (ctx.RegionFind(3, "dalicheng.bmp", th, out dx0, out dy0) != -1 && dx0 >= 0 && dy0 >= 0)
                    {
                        ctx.LogLine("刷煞星：回大理，重开");
                        ctx.LogLine("刷煞星：确认大理地图加载");
                        await WaitPicAsync(ctx, 3, "dalicheng.bmp", th, 5000).ConfigureAwait(false);
                        break;
                    }
                    await ctx.DelayMsAsync(400).ConfigureAwait(false);
                }
            }
        }
    }

    private static async Task CheckQiankunHuAsync(ZhubaoSession ctx, double th)
    {
        ctx.LogLine("检查乾坤壶");
        const int full = 5;
        // Each step waits up to 2–3 s for its picture. A missing month-card button or hot pot ends
        // the check with a log line only.
        var (yokPos, yx, yy) = await WaitPicAsync(ctx, full, "yueka.bmp|yueka2.bmp", th, 3000).ConfigureAwait(false);
        if (!yokPos) { ctx.LogLine("乾坤壶：未识别到月卡按钮"); return; }
        await ctx.ClickImageCenterAsync("yueka.bmp|yueka2.bmp", yx, yy).ConfigureAwait(false);
        await ctx.DelayMsAsync(200).ConfigureAwait(false);

        var (lokPos, lx, ly) = await WaitPicAsync(ctx, full, "lingjiaozi.bmp", th, 2000).ConfigureAwait(false);
        if (lokPos)
        {
            await ctx.ClickImageCenterAsync("lingjiaozi.bmp", lx, ly).ConfigureAwait(false);
            ctx.LogLine("乾坤壶：已领取饺子");
        }

        var (fokPos, fx, fy) = await WaitPicAsync(ctx, full, "qiankunhu.bmp", th, 3000).ConfigureAwait(false);
        if (!fokPos) { ctx.LogLine("乾坤壶：未识别到乾坤壶"); return; }
        await ctx.ClickImageCenterAsync("qiankunhu.bmp", fx, fy).ConfigureAwait(false);
        await ctx.DelayMsAsync(200).ConfigureAwait(false);

        // When the freeze button appears, the confirm button is clicked; otherwise the dialog is
        // closed with cancel.
        var (dongJieOk, _, _) = await WaitPicAsync(ctx, full, "dongjie.bmp", th, 3000).ConfigureAwait(false);
        if (dongJieOk)
        {
            ctx.LogLine("乾坤壶：识别到冻结按钮，点击确定");
            var (qokPos, qx, qy) = await WaitPicAsync(ctx, full, "queding.bmp", th, 3000).ConfigureAwait(false);
            if (qokPos) await ctx.ClickImageCenterAsync("queding.bmp", qx, qy).ConfigureAwait(false);
        }
        else
        {
            ctx.LogLine("乾坤壶：未识别到冻结（已是冻结态），点击取消");
            var (qokPos, qx, qy) = await WaitPicAsync(ctx, full, "quxiao.bmp|quxiao2.bmp", th, 3000).ConfigureAwait(false);
            if (qokPos) await ctx.ClickImageCenterAsync("quxiao.bmp|quxiao2.bmp", qx, qy).ConfigureAwait(false);
            else ctx.LogLine("乾坤壶：未识别到取消按钮，跳过");
        }
        await ctx.DelayMsAsync(200).ConfigureAwait(false);
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
    }

    private static async Task CollectBaoxiangAsync(ZhubaoSession ctx, double th)
    {
        ctx.LogLine("领取宝箱");
        const int full = 5;

        await ctx.DailyClickExpandArrowAsync(th).ConfigureAwait(false);
        ctx.RefreshClientSizeFromWindow();
        int ww = ctx.ClientW <= 0 ? 1280 : ctx.ClientW;
        int wh = ctx.ClientH <= 0 ? 1024 : ctx.ClientH;

        bool found = false;
        int bx = 0, by = 0;
        // Up to 30 tries at 260 ms to open the training panel; if it never opens, the chests are
        // skipped.
        for (int retry = 0; retry < 30; retry++)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (ctx.Dm.FindPic(0, 0, ww - 1, wh - 1, "xiuxing.bmp", "000000", th, 0, out bx, out by) != -1 && bx >= 0 && by >= 0)
            {
                await ctx.ClickImageCenterAsync("xiuxing.bmp", bx, by).ConfigureAwait(false);
                found = true;
                break;
            }
            await ctx.DelayMsAsync(260).ConfigureAwait(false);
        }
        if (!found)
        {
            ctx.LogLine("领取宝箱：未识别到修行按钮");
            return;
        }
        await ctx.DelayMsAsync(500).ConfigureAwait(false);

        int bxCount = 0;
        // Clicks chests until none is found, waiting 500 ms before each search and after each
        // click.
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
            if (ctx.RegionFind(full, "baoxiang.bmp", th, out int cx, out int cy) == -1 || cx < 0 || cy < 0) break;
            await ctx.ClickImageCenterAsync("baoxiang.bmp", cx, cy).ConfigureAwait(false);
            bxCount++;
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
        }
        if (bxCount > 0) ctx.LogLine("领取宝箱：领取完成");
        else ctx.LogLine("领取宝箱：已无可领取宝箱");

        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
    }

    private static async Task OrganizeBackpackAsync(ZhubaoSession ctx, double th)
    {
        ctx.LogLine("整理背包");
        const int full = 5;

        if (ctx.RegionFind(full, "beibao.bmp", th, out int bx, out int by) == -1 || bx < 0 || by < 0)
        {
            ctx.LogLine("整理背包：未识别到背包按钮");
            return;
        }
        await ctx.ClickImageCenterAsync("beibao.bmp", bx, by).ConfigureAwait(false);
        await ctx.DelayMsAsync(500).ConfigureAwait(false);

        bool opened = false;
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            // Right-clicks chest items until none of the three pictures is found. The index picks
            // the matching file, and the log line is written only once.
            int qr = ctx.RegionFind(full, "shimendali.bmp|zhizun.bmp|langhuan.bmp", th, out int x, out int y);
            if (qr == -1 || x < 0 || y < 0) break;
            string pic = qr == 0 ? "shimendali.bmp" : qr == 1 ? "zhizun.bmp" : "langhuan.bmp";
            if (!opened) { ctx.LogLine("整理背包：打开宝箱"); opened = true; }
            await ctx.RightClickImageCenterAsync(pic, x, y).ConfigureAwait(false);
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
        }

        // Both the sell button and the empty-bag button are optional single clicks.
        if (ctx.RegionFind(full, "chushou.bmp", th, out int chushouX, out int chushouY) != -1 && chushouX >= 0 && chushouY >= 0)
        {
            await ctx.ClickImageCenterAsync("chushou.bmp", chushouX, chushouY).ConfigureAwait(false);
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
        }
        if (ctx.RegionFind(full, "kongbeibao.bmp", th, out int kx, out int ky) != -1 && kx >= 0 && ky >= 0)
        {
            await ctx.ClickImageCenterAsync("kongbeibao.bmp", kx, ky).ConfigureAwait(false);
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
        }

        bool sold = false;
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            int qr = ctx.RegionFind(full,
                "jiaozi1.bmp|jiaozi2.bmp|jiaozi3.bmp|jiaozi4.bmp|jiaozi5.bmp|jiaozi6.bmp",
                th, out int x, out int y);
            if (qr == -1 || x < 0 || y < 0) break;
            // Indexes 0–4 map to jiaozi1–5; any other hit index is treated as jiaozi6.
            string pic = qr switch
            {
                0 => "jiaozi1.bmp",
                1 => "jiaozi2.bmp",
                2 => "jiaozi3.bmp",
                3 => "jiaozi4.bmp",
                4 => "jiaozi5.bmp",
                _ => "jiaozi6.bmp"
            };
            if (!sold) { ctx.LogLine("整理背包：出售杂物"); sold = true; }
            await ctx.RightClickImageCenterAsync(pic, x, y).ConfigureAwait(false);
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
        }

        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        await ctx.DelayMsAsync(300).ConfigureAwait(false);
    }

    private static async Task AdjustResolutionAsync(ZhubaoSession ctx, double th)
    {
        ctx.LogLine("调整分辨率");
        const int full = 5;

        (bool ok, int x, int y) hit = default;
        // Presses esc up to twice, each time waiting 3 s for the display setting, because one esc
        // may only close an open panel.
        for (int escTry = 0; escTry < 2; escTry++)
        {
            await ctx.KeyComboAsync("esc").ConfigureAwait(false);
            hit = await WaitPicAsync(ctx, full, "xianshi.bmp", th, 3000).ConfigureAwait(false);
            if (hit.ok) break;
        }
        if (!hit.ok) { ctx.LogLine("调整分辨率：未识别到显示设置"); return; }
        await ctx.ClickImageCenterAsync("xianshi.bmp", hit.x, hit.y).ConfigureAwait(false);

        var (okPos, sx, sy) = await WaitPicAsync(ctx, full, "xiala.bmp", th, 3000).ConfigureAwait(false);
        if (!okPos) { ctx.LogLine("调整分辨率：未识别到下拉框"); return; }
        await ctx.ClickImageCenterAsync("xiala.bmp", sx, sy).ConfigureAwait(false);

        var (okPos2, fx, fy) = await WaitPicAsync(ctx, full, "fenbianlv.bmp", th, 3000).ConfigureAwait(false);
        if (!okPos2) { ctx.LogLine("调整分辨率：未识别到分辨率选项"); return; }
        await ctx.ClickImageCenterAsync("fenbianlv.bmp", fx, fy).ConfigureAwait(false);

        var (okPos3, qx, qy) = await WaitPicAsync(ctx, full, "queding.bmp", th, 3000).ConfigureAwait(false);
        if (!okPos3) { ctx.LogLine("调整分辨率：未识别到确定按钮"); return; }
        await ctx.ClickImageCenterAsync("queding.bmp", qx, qy).ConfigureAwait(false);

        // Waits 2 s after confirming, then rereads the client size, since later searches use it as
        // their region.
        await ctx.DelayMsAsync(2000).ConfigureAwait(false);
        ctx.RefreshClientSizeFromWindow();
    }

    private static async Task ExecAutoShoutLoopAsync(ZhubaoSession ctx)
    {
        DateTime lastLicenseCheck = DateTime.UtcNow;
        while (true)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if ((DateTime.UtcNow - lastLicenseCheck).TotalMinutes >= 5)
            {
                lastLicenseCheck = DateTime.UtcNow;
                if (!LicenseManager.IsActivated()) { ctx.LogLine("卡密已到期，脚本停止"); return; }
            }

            int baseSec = ctx.S.DailyAutoShoutIntervalSec;
            // Clamped to 360–86400 s with no jitter, unlike the capture-loop repeat.
            if (baseSec < 360) baseSec = 360;
            if (baseSec > 86400) baseSec = 86400;
            int baseMs = baseSec * 1000;

            ctx.LogLine("自动喊话：发送上一条，间隔 " + baseSec + " 秒");
            try
            {
                ctx.Dm.KeyPress(ZhubaoSession.KeyVk("enter"));
                await ctx.DelayMsAsync(80).ConfigureAwait(false);
                ctx.Dm.KeyPress(ZhubaoSession.KeyVk("up"));
                await ctx.DelayMsAsync(80).ConfigureAwait(false);
                ctx.Dm.KeyPress(ZhubaoSession.KeyVk("up"));
                await ctx.DelayMsAsync(80).ConfigureAwait(false);
                ctx.Dm.KeyPress(ZhubaoSession.KeyVk("enter"));
            }
            catch
            {
                ctx.LogLine("喊话按键异常，跳过本轮");
            }

            await ctx.DelayMsAsync(baseMs).ConfigureAwait(false);
        }
    }

    private static bool IsInQingsongMap(ZhubaoSession ctx, double th)
    {
        return ctx.RegionFind(3, "qingsongfuben.bmp", th, out int fx, out int fy) != -1 && fx >= 0 && fy >= 0;
    }

    private static async Task<bool> ExecQingsongFubenAsync(ZhubaoSession ctx, double th)
    {
        ctx.RefreshClientSizeFromWindow();
        int x1 = 0, y1 = 0, x2 = Math.Max(0, ctx.ClientW - 1), y2 = Math.Max(0, ctx.ClientH - 1);
        int fx = 0, fy = 0;

        // Each pass opens the panel, enters the light instance and checks the map after 5 s.
        // needRetry sends it round again after a missing team member or a missing map.
        bool needRetry = true;
        while (needRetry)
        {
            needRetry = false;
            ctx.Ct.ThrowIfCancellationRequested();

            if (!await OpenDailyXiuxingPanelAsync(ctx, th, "轻松副本", x1, y1, x2, y2, "打开轻松副本。", 120, 30, 10).ConfigureAwait(false))
                return false;

            ctx.LogLine("轻松副本：准备开始");
            bool found = false;
            // Up to 30 tries to walk the chain from light instance to instance to go-challenge.
            // Every link must be found in the same try, otherwise the try waits 260 ms and starts
            // over.
            for (int retry = 0; retry < 30; retry++)
            {
                ctx.Ct.ThrowIfCancellationRequested();
                await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
                if (ctx.Dm.FindPic(x1, y1, x2, y2, "qingsongben.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                {
                    await ctx.ClickImageCenterAsync("qingsongben.bmp", fx, fy).ConfigureAwait(false);
                    await ctx.DelayMsAsync(300).ConfigureAwait(false);
                    if (ctx.Dm.FindPic(x1, y1, x2, y2, "fuben.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                    {
                        await ctx.ClickImageCenterAsync("fuben.bmp", fx, fy).ConfigureAwait(false);
                        await ctx.DelayMsAsync(300).ConfigureAwait(false);
                        if (ctx.Dm.FindPic(x1, y1, x2, y2, "qianwangtiaozhan.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                        {
                            await ctx.ClickImageCenterAsync("qianwangtiaozhan.bmp", fx, fy).ConfigureAwait(false);
                            await ctx.DelayMsAsync(200).ConfigureAwait(false);
                            await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                            found = true;
                            break;
                        }
                    }
                }
                await ctx.DelayMsAsync(260).ConfigureAwait(false);
            }
            if (!found)
            {
                ctx.LogLine("轻松副本：未识别到轻松本入口");
                return false;
            }

            ctx.LogLine("轻松副本：等待进入副本");
            bool entered = false;
            while (!entered)
            {
                ctx.Ct.ThrowIfCancellationRequested();
                await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);

                if (ctx.Dm.FindPic(x1, y1, x2, y2, "jingyantiaozhan.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                {
                    ctx.LogLine("轻松副本：到达NPC处 点击进入");
                    await ctx.ClickScreenAsync(fx + 66, fy + 8).ConfigureAwait(false);
                    await ctx.DelayMsAsync(500).ConfigureAwait(false);

                    int teamFx, teamFy;
                    // The team-missing notice is looked for only in the left third of the client.
                    // Example: a client 1279 px wide is searched from 0 to 426.
                    if (ctx.Dm.FindPic(x1, y1, (x2 - x1) / 3, y2, "duiyuanweidao.bmp", "000000", 0.9, 0, out teamFx, out teamFy) != -1)
                    {
                        ctx.LogLine("轻松副本：队员未到，拉跟随后等待30秒重新开始");
                        // Clicks 200 px right of the client center and presses i, then waits 30 s
                        // before restarting the entry.
                        int midX = x2 / 2, midY = y2 / 2;
                        await ctx.ClickScreenAsync(midX + 200, midY).ConfigureAwait(false);
                        await ctx.DelayMsAsync(200).ConfigureAwait(false);
                        await ctx.KeyComboAsync("i").ConfigureAwait(false);
                        await ctx.DelayMsAsync(30000).ConfigureAwait(false);
                        needRetry = true;
                        break;
                    }

                    if (ctx.Dm.FindPic(x1, y1, x2, y2, "jingyantiaozhan.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                    {
                        ctx.LogLine("轻松副本：再次点击进入");
                        await ctx.ClickScreenAsync(fx + 66, fy + 8).ConfigureAwait(false);
                        await ctx.DelayMsAsync(500).ConfigureAwait(false);
                    }
                    if (IsInQingsongMap(ctx, th))
                        ctx.LogLine("轻松副本：地图确认已进入");
                    entered = true;
                    break;
                }
                await ctx.DelayMsAsync(260).ConfigureAwait(false);
            }

            if (!needRetry)
            {
                await ctx.DelayMsAsync(5000).ConfigureAwait(false);
                await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
                if (!IsInQingsongMap(ctx, th))
                {
                    ctx.LogLine("轻松副本：未检测到轻松地图，等待5秒后重试");
                    await ctx.DelayMsAsync(5000).ConfigureAwait(false);
                    needRetry = true;
                }
            }
        }

        ctx.LogLine("轻松副本：确认进入，开始自动攻击");
        await ctx.KeyComboAsync("l").ConfigureAwait(false);

        ctx.LogLine("轻松副本：等待副本结束");
        // The loop waits 5 s before its first map check, handles adventure prompts, and ends once
        // the instance map is gone.
        do
        {
            await ctx.DelayMsAsync(5000).ConfigureAwait(false);
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);

            int qr = ctx.RegionFind(5, "qiyu.bmp|qiyu2.bmp|qiyu3.bmp", th, out fx, out fy);
            if (qr != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("轻松副本：识别到奇遇");
                string pic = qr == 0 ? "qiyu.bmp" : qr == 1 ? "qiyu2.bmp" : "qiyu3.bmp";
                await ctx.ClickImageCenterAsync(pic, fx, fy).ConfigureAwait(false);
            }
        }
        while (IsInQingsongMap(ctx, th));
        ctx.LogLine("轻松副本已结束");
        return true;
    }

    private static bool IsInJingyanFubenMap(ZhubaoSession ctx, double th)
    {
        // Either map picture counts as being inside the experience instance.
        return ctx.RegionFind(3, "zhenlongqiju.bmp|xunbaodong.bmp", th, out int fx, out int fy) != -1 && fx >= 0 && fy >= 0;
    }

    private static async Task<bool> ExecJingyanFubenAsync(ZhubaoSession ctx, double th)
    {
        ctx.RefreshClientSizeFromWindow();
        int x1 = 0, y1 = 0, x2 = Math.Max(0, ctx.ClientW - 1), y2 = Math.Max(0, ctx.ClientH - 1);
        int fx = 0, fy = 0;

        bool needRetry = true;
        while (needRetry)
        {
            needRetry = false;
            ctx.Ct.ThrowIfCancellationRequested();

            if (!await OpenDailyXiuxingPanelAsync(ctx, th, "经验副本", x1, y1, x2, y2, "打开经验副本。", 120, 30, 10).ConfigureAwait(false))
                return false;

            ctx.LogLine("经验副本：准备开始");
            bool foundXq = false;
            for (int retry = 0; retry < 30; retry++)
            {
                ctx.Ct.ThrowIfCancellationRequested();
                await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
                if (ctx.Dm.FindPic(x1, y1, x2, y2, "xiaqi.bmp|xiaqi2.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                {
                    await ctx.ClickScreenAsync(fx + 300, fy + 50).ConfigureAwait(false);
                    await ctx.DelayMsAsync(200).ConfigureAwait(false);
                    await ctx.KeyComboAsync("esc").ConfigureAwait(false);
                    foundXq = true;
                    break;
                }
                await ctx.DelayMsAsync(260).ConfigureAwait(false);
            }
            if (!foundXq)
            {
                ctx.LogLine("经验副本：未识别到下棋入口");
                return false;
            }

            ctx.LogLine("经验副本：等待到达NPC处");
            // Waits up to 30 s, polling every 2.5 s, to reach the NPC. A timeout restarts the
            // whole entry, with no limit on restarts.
            DateTime waitStart = DateTime.UtcNow;
            bool arrived = false;
            while ((DateTime.UtcNow - waitStart).TotalSeconds < 30)
            {
                ctx.Ct.ThrowIfCancellationRequested();
                await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);

                int qr = ctx.Dm.FindPic(x1, y1, x2, y2, "qiyu.bmp|qiyu2.bmp|qiyu3.bmp", "000000", th, 0, out fx, out fy);
                if (qr != -1 && fx >= 0 && fy >= 0)
                {
                    ctx.LogLine("经验副本：识别到奇遇");
                    string pic = qr == 0 ? "qiyu.bmp" : qr == 1 ? "qiyu2.bmp" : "qiyu3.bmp";
                    await ctx.ClickImageCenterAsync(pic, fx, fy).ConfigureAwait(false);
                }

                if (ctx.Dm.FindPic(x1, y1, x2, y2, "jingyantiaozhan.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                {
                    ctx.LogLine("经验副本：到达NPC处 点击进入");
                    await ctx.ClickScreenAsync(fx + 66, fy + 8).ConfigureAwait(false);
                    await ctx.DelayMsAsync(500).ConfigureAwait(false);

                    int teamFx, teamFy;
                    if (ctx.Dm.FindPic(x1, y1, (x2 - x1) / 3, y2, "duiyuanweidao.bmp", "000000", 0.9, 0, out teamFx, out teamFy) != -1
                        && teamFx >= 0 && teamFy >= 0)
                    {
                        ctx.LogLine("经验副本：队员未到，拉跟随后等待30秒重新开始");
                        int midX = x2 / 2, midY = y2 / 2;
                        await ctx.ClickScreenAsync(midX + 200, midY).ConfigureAwait(false);
                        await ctx.DelayMsAsync(200).ConfigureAwait(false);
                        await ctx.KeyComboAsync("i").ConfigureAwait(false);
                        await ctx.DelayMsAsync(30000).ConfigureAwait(false);
                        needRetry = true;
                        break;
                    }

                    if (ctx.Dm.FindPic(x1, y1, x2, y2, "jingyantiaozhan.bmp", "000000", th, 0, out fx, out fy) != -1 && fx >= 0 && fy >= 0)
                    {
                        ctx.LogLine("经验副本：再次点击进入");
                        await ctx.ClickScreenAsync(fx + 66, fy + 8).ConfigureAwait(false);
                        await ctx.DelayMsAsync(500).ConfigureAwait(false);
                    }
                    if (IsInJingyanFubenMap(ctx, th))
                        ctx.LogLine("经验副本：地图确认已进入");
                    arrived = true;
                    break;
                }
                await ctx.DelayMsAsync(2500).ConfigureAwait(false);
            }

            if (!arrived)
            {
                // The timeout message is skipped when a team-missing restart already logged its
                // own reason.
                if (!needRetry)
                    ctx.LogLine("经验副本：等待到达NPC超时，重新开始");
                needRetry = true;
                continue;
            }

            await ctx.DelayMsAsync(5000).ConfigureAwait(false);
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);
            if (!IsInJingyanFubenMap(ctx, th))
            {
                ctx.LogLine("经验副本：未检测到珍珑棋局/寻宝洞地图，等待5秒后重试");
                await ctx.DelayMsAsync(5000).ConfigureAwait(false);
                needRetry = true;
            }
        }

        ctx.LogLine("经验副本：确认进入，开始自动攻击");
        await ctx.KeyComboAsync("l").ConfigureAwait(false);

        ctx.LogLine("经验副本：等待副本结束");
        do
        {
            await ctx.DelayMsAsync(5000).ConfigureAwait(false);
            ctx.Ct.ThrowIfCancellationRequested();
            await ctx.DailyIfPromptClickConfirmAsync(th).ConfigureAwait(false);

            int qr = ctx.RegionFind(5, "qiyu.bmp|qiyu2.bmp|qiyu3.bmp", th, out fx, out fy);
            if (qr != -1 && fx >= 0 && fy >= 0)
            {
                ctx.LogLine("经验副本：识别到奇遇");
                string pic = qr == 0 ? "qiyu.bmp" : qr == 1 ? "qiyu2.bmp" : "qiyu3.bmp";
                await ctx.ClickImageCenterAsync(pic, fx, fy).ConfigureAwait(false);
            }
        }
        while (IsInJingyanFubenMap(ctx, th));
        ctx.LogLine("经验副本已结束");
        return true;
    }

    public static async Task<bool> SwitchToNextAccountAsync(ZhubaoSession ctx)
    {
        var accounts = ctx.S.Accounts;
        // An empty list, the last account already done, or a blank username each end the rotation
        // with false.
        if (accounts == null || accounts.Count == 0)
        {
            ctx.LogLine("滚号：账号列表为空");
            return false;
        }

        // CurrentAccountIndex −1 means no account is logged in yet. Example: −1 selects account 0
        // and skips logout, while 2 with three accounts stops the rotation.
        int nextIdx = ctx.S.CurrentAccountIndex + 1;
        if (nextIdx >= accounts.Count)
        {
            ctx.LogLine("滚号：所有账号已完成，停止");
            return false;
        }

        var acc = accounts[nextIdx];
        if (string.IsNullOrEmpty(acc.Username))
        {
            ctx.LogLine($"滚号：账号 {nextIdx + 1} 未配置，停止");
            return false;
        }

        try
        {
            ctx.LogLine($"滚号：切换到账号 {nextIdx + 1}");

            // Switches the plugin to the rotation pictures before any login screen is searched.
            SetGunhaoPath(ctx);

            if (ctx.S.CurrentAccountIndex >= 0)
            {
                if (!await DoLogoutAsync(ctx).ConfigureAwait(false))
                    return false;
            }
            else
            {
                ctx.LogLine("退出：已在选区页，跳过退出");
            }

            if (!await DoSelectServerAsync(ctx, acc).ConfigureAwait(false))
                return false;

            if (!await DoLoginAsync(ctx, acc).ConfigureAwait(false))
                return false;

            if (!await DoSelectCharacterAsync(ctx, acc).ConfigureAwait(false))
                return false;

            if (!await WaitInGameAsync(ctx).ConfigureAwait(false))
                return false;

            // The index moves forward only after the in-game check passes, so a failed switch
            // retries the same account next time.
            ctx.S.CurrentAccountIndex = nextIdx;
            ctx.LogLine($"滚号：已切换到账号 {nextIdx + 1}");
            return true;
        }
        catch (OperationCanceledException)
        {
            ctx.LogLine("滚号：被取消");
            return false;
        }
        catch (Exception ex)
        {
            ctx.LogLine("滚号异常: " + ex.Message);
            return false;
        }
    }

    private static async Task<bool> DoLogoutAsync(ZhubaoSession ctx)
    {
        ctx.LogLine("退出：按 ESC");
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);

        ctx.LogLine("退出：找返回登录");
        // Looks for the return-to-login button for 6 s, then after another esc for 4 s. If it is
        // still missing, a 2 s check for the server page decides whether logout is needed at all.
        bool found = await WaitAndClickPicAsync(ctx, "fanhuidenglu.bmp", 6000, 300).ConfigureAwait(false);

        if (!found)
        {
            await ctx.KeyComboAsync("esc").ConfigureAwait(false);
            found = await WaitAndClickPicAsync(ctx, "fanhuidenglu.bmp", 4000, 300).ConfigureAwait(false);
        }

        if (!found)
        {
            ctx.LogLine("退出：未找到返回登录按钮，检测是否已在选区页…");
            if (await QuickCheckServerPageAsync(ctx).ConfigureAwait(false))
            {
                ctx.LogLine("退出：已在选区页（无需退出）");
                return true;
            }
            ctx.LogLine("退出：未找到返回登录按钮");
            return false;
        }

        await ctx.DelayMsAsync(1500).ConfigureAwait(false);
        ctx.LogLine("退出：点同意确认");
        await ClickPicIfExistsAsync(ctx, "tongyi.bmp").ConfigureAwait(false);

        // A server page that never appears is logged but not treated as failure, and logout still
        // returns true.
        if (await WaitForServerPageAsync(ctx).ConfigureAwait(false))
        {
            ctx.LogLine("退出：完成");
        }
        else
        {
            ctx.LogLine("退出：选区页超时未出现，继续");
        }
        return true;
    }

    private static async Task<bool> DoSelectServerAsync(ZhubaoSession ctx, AccountInfo acc)
    {
        ctx.Dm.SetDict(0, ctx.DictPath);

        if (!string.IsNullOrEmpty(acc.DaQu))
        {
            ctx.LogLine("选区服：找「服务器选择」定位");
            // The region tab is clicked 58 px below the server-selection title, shifted sideways
            // by a fixed offset per region name. Example: the third region clicks at title x +
            // 100; an unknown name clicks straight below the title.
            var fsPos = await WaitForPicAsync(ctx, "fuwuqixuanze.bmp", 6000, 200).ConfigureAwait(false);
            if (fsPos.HasValue)
            {
                var (fsx, fsy) = fsPos.Value;
                int offsetX = acc.DaQu switch
                {
                    "第一大区" => -180,
                    "第二大区" => -3,
                    "第三大区" => 100,
                    "第四大区" => 250,
                    "鸿运专区" => 100,
                    _ => 0,
                };
                int daquClickX = fsx + offsetX;
                int daquClickY = fsy + 58;

                await ctx.ClickScreenAsync(daquClickX, daquClickY).ConfigureAwait(false);
                // The cursor is then moved 300 px lower, away from the tab.
                ctx.Dm.MoveTo(daquClickX, daquClickY + 300);
                await ctx.DelayMsAsync(800).ConfigureAwait(false);
            }
            else
            {
                ctx.LogLine("选区服：未找到「服务器选择」，改用文字识别");
                // Without the title picture, the region name is searched as dictionary text, and
                // the click lands 40 px right and 10 px below it.
                var daquPos = await WaitForTextAsync(ctx, acc.DaQu, "d6a506-000000", 6000, 200).ConfigureAwait(false);
                if (daquPos.HasValue)
                {
                    await ctx.ClickScreenAsync(daquPos.Value.x + 40, daquPos.Value.y + 10).ConfigureAwait(false);
                    ctx.Dm.MoveTo(daquPos.Value.x + 40, daquPos.Value.y + 310);
                    await ctx.DelayMsAsync(800).ConfigureAwait(false);
                }
            }
        }

        if (!string.IsNullOrEmpty(acc.QuFu))
        {
            ctx.LogLine("选区服：找区服「" + acc.QuFu + "」");
            var qufuPos = await WaitForTextAsync(ctx, acc.QuFu, "ff0000-000000", 6000, 200).ConfigureAwait(false);
            if (qufuPos.HasValue)
            {
                await ctx.ClickScreenAsync(qufuPos.Value.x + 40, qufuPos.Value.y + 10).ConfigureAwait(false);
                await ctx.DelayMsAsync(800).ConfigureAwait(false);
            }
            else
            {
                ctx.LogLine("选区服：未找到区服「" + acc.QuFu + "」");
            }
        }

        ctx.LogLine("选区服：点确认选择");
        // The confirm click result is ignored, and this method always returns true after a 3 s
        // wait.
        await WaitAndClickPicAsync(ctx, "querenxuanze.bmp", 5000, 200).ConfigureAwait(false);
        await ctx.DelayMsAsync(3000).ConfigureAwait(false);
        return true;
    }

    private static async Task<bool> DoLoginAsync(ZhubaoSession ctx, AccountInfo acc)
    {
        ctx.Dm.SetDict(0, ctx.DictPath);

        ctx.LogLine("登录：检测通行证按钮");
        var tongPos = await WaitAndClickPicAsync(ctx, "tongxingzheng.bmp", 2000, 200).ConfigureAwait(false);
        if (tongPos)
        {
            ctx.LogLine("登录：已点击通行证");
            await ctx.DelayMsAsync(2000).ConfigureAwait(false);
        }
        else
        {
            ctx.LogLine("登录：已在登录页或未找到通行证");
        }

        // Fields are clicked 66 px right and 33 px below their label picture. A missing label only
        // logs and skips that field.
        await TypeInFieldAsync(ctx, "shuruzhanghao.bmp", 66, 33, acc.Username).ConfigureAwait(false);
        await ctx.DelayMsAsync(500).ConfigureAwait(false);

        if (!string.IsNullOrEmpty(acc.Suffix))
        {
            ctx.LogLine("登录：选后缀「" + acc.Suffix + "」");
            // The suffix is picked from a drop-down by its dictionary text. Dictionary 0 is set
            // again before that search.
            if (await WaitAndClickPicAsync(ctx, "houzhuixiala.bmp", 5000, 200).ConfigureAwait(false))
            {
                await ctx.DelayMsAsync(800).ConfigureAwait(false);
                ctx.Dm.SetDict(0, ctx.DictPath);
                var suffixPos = await WaitForTextAsync(ctx, acc.Suffix, "fffdea-000000", 5000, 200).ConfigureAwait(false);
                if (suffixPos.HasValue)
                {
                    await ctx.ClickScreenAsync(suffixPos.Value.x + 30, suffixPos.Value.y + 8).ConfigureAwait(false);
                    await ctx.DelayMsAsync(500).ConfigureAwait(false);
                }
                else
                {
                    ctx.LogLine("登录：未找到后缀「" + acc.Suffix + "」");
                }
            }
        }

        if (!string.IsNullOrEmpty(acc.Password))
        {
            await TypeInFieldAsync(ctx, "shurumima.bmp", 66, 33, acc.Password).ConfigureAwait(false);
            await ctx.DelayMsAsync(500).ConfigureAwait(false);
        }

        ctx.LogLine("登录：点进入游戏");
        await WaitAndClickPicAsync(ctx, "jinruyouxi.bmp", 5000, 200).ConfigureAwait(false);
        await ctx.DelayMsAsync(3000).ConfigureAwait(false);
        return true;
    }

    private static async Task<bool> DoSelectCharacterAsync(ZhubaoSession ctx, AccountInfo acc)
    {
        ctx.LogLine($"选角：角色 {acc.SelectedChar}");
        ctx.Dm.SetDict(0, ctx.DictPath);

        var jzPos = await WaitForPicAsync(ctx, "xuanzejuese.bmp", 5000, 200).ConfigureAwait(false);
        if (jzPos.HasValue)
        {
            var (jzx, jzy) = jzPos.Value;
            // The character row sits at a fixed distance below the selection anchor: 166 px for
            // character 1 or any other value, 333 for 2, 500 for 3. Example: an anchor at
            // (540,300) with character 2 double-clicks (600,633).
            int rowOffsetY = acc.SelectedChar switch
            {
                2 => 333,
                3 => 500,
                _ => 166,
            };
            var clickX = jzx + 60;
            var clickY = jzy + rowOffsetY;
            ctx.Dm.MoveTo(clickX, clickY);
            await ctx.DelayMsAsync(100).ConfigureAwait(false);
            ctx.Dm.LeftDoubleClick();
        }
        else
        {
            var jzText = await WaitForTextAsync(ctx, "选择角色", "fffdea-000000", 5000, 200).ConfigureAwait(false);
            if (jzText.HasValue)
            {
                var (jzx, jzy) = jzText.Value;
                int rowOffsetY = acc.SelectedChar switch
                {
                    2 => 333,
                    3 => 500,
                    _ => 166,
                };
                var clickX = jzx + 60;
                var clickY = jzy + rowOffsetY;
                ctx.Dm.MoveTo(clickX, clickY);
                await ctx.DelayMsAsync(100).ConfigureAwait(false);
                ctx.Dm.LeftDoubleClick();
            }
            else
            {
                // When neither picture nor text is found, the assumed anchor (540,300) is used
                // with the same row offsets.
                ctx.LogLine("选角：未找到选择角色，使用默认坐标");
                var clickX = 540 + 60;
                var clickY = 300 + (acc.SelectedChar switch { 2 => 333, 3 => 500, _ => 166 });
                ctx.Dm.MoveTo(clickX, clickY);
                await ctx.DelayMsAsync(100).ConfigureAwait(false);
                ctx.Dm.LeftDoubleClick();
            }
        }

        await ctx.DelayMsAsync(1000).ConfigureAwait(false);
        return true;
    }

    private static async Task<bool> WaitInGameAsync(ZhubaoSession ctx)
    {
        ctx.LogLine("等待进入游戏…");
        // Switches back to the daily picture folder, because the month-card picture lives there.
        // The rotation folder stays active until this point.
        SetRichangPath(ctx);
        double th = GetFindTh(ctx);
        await ctx.DelayMsAsync(5000).ConfigureAwait(false);

        // After a fixed 5 s, checks once per second for 25 s in a fixed 1280×1024 area.
        int maxWaitMs = 25000;
        int elapsed = 0;
        while (elapsed < maxWaitMs)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (ctx.Dm.FindPic(0, 0, 1279, 1023, "yueka.bmp|yueka2.bmp", "000000", th, 0,
                    out int yx, out int yy) != -1 && yx >= 0)
            {
                ctx.LogLine("检测到月卡，已进入游戏");
                await ctx.DelayMsAsync(1500).ConfigureAwait(false);
                return true;
            }
            await ctx.DelayMsAsync(1000).ConfigureAwait(false);
            elapsed += 1000;
        }
        ctx.LogLine("进入游戏超时");
        return false;
    }

    private static async Task<bool> WaitForServerPageAsync(ZhubaoSession ctx)
    {
        ctx.LogLine("等待选区页面加载…");
        return await PollServerPageAsync(ctx, timeoutMs: 15000).ConfigureAwait(false);
    }

    private static async Task<bool> QuickCheckServerPageAsync(ZhubaoSession ctx)
    {
        return await PollServerPageAsync(ctx, timeoutMs: 2000).ConfigureAwait(false);
    }

    private static async Task<bool> PollServerPageAsync(ZhubaoSession ctx, int timeoutMs)
    {
        ctx.Dm.SetDict(0, ctx.DictPath);
        int elapsed = 0;
        while (elapsed < timeoutMs)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            // FindStr returns the index of the matched string, so 0 means the single string was
            // found. Similarity 1.0 requires an exact match.
            if (ctx.Dm.FindStr(171, 149, 1096, 863, "大区", "d6a506-000000", 1.0,
                    out int failX, out int failY) == 0 && failX >= 0)
            {
                ctx.LogLine("检测到大区文字");
                return true;
            }
            await ctx.DelayMsAsync(400).ConfigureAwait(false);
            elapsed += 400;
        }
        return false;
    }

    private static void SetGunhaoPath(ZhubaoSession ctx)
    {
        string gunhaoBase = ctx.ImgGunhao.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        ctx.Dm.SetPath(gunhaoBase);
    }

    private static async Task<bool> ClickPicAsync(ZhubaoSession ctx, string picName)
    {
        var pos = await FindPicPosAsync(ctx, picName).ConfigureAwait(false);
        if (!pos.HasValue) return false;
        await ctx.ClickImageCenterAsync(picName, pos.Value.x, pos.Value.y).ConfigureAwait(false);
        return true;
    }

    private static async Task ClickPicIfExistsAsync(ZhubaoSession ctx, string picName)
    {
        var pos = await FindPicPosAsync(ctx, picName).ConfigureAwait(false);
        if (pos.HasValue)
            await ctx.ClickImageCenterAsync(picName, pos.Value.x, pos.Value.y).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls FindPicPosAsync until timeoutMs passes. Example: 5000 ms at 200 ms gives 25 attempts.
    /// Returns null on timeout.
    /// </summary>
    private static async Task<(int x, int y)?> WaitForPicAsync(ZhubaoSession ctx, string picName, int timeoutMs = 5000, int intervalMs = 200)
    {
        int elapsed = 0;
        while (elapsed < timeoutMs)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            var pos = await FindPicPosAsync(ctx, picName).ConfigureAwait(false);
            if (pos.HasValue) return pos;
            await ctx.DelayMsAsync(intervalMs).ConfigureAwait(false);
            elapsed += intervalMs;
        }
        return null;
    }

    /// <summary>
    /// Each poll searches a fixed central rectangle first, then the whole 1280×1024 area. A match
    /// in the center wins even when the same text also appears elsewhere.
    /// </summary>
    private static async Task<(int x, int y)?> WaitForTextAsync(ZhubaoSession ctx, string text, string color, int timeoutMs = 5000, int intervalMs = 200)
    {
        ctx.Dm.SetDict(0, ctx.DictPath);
        int elapsed = 0;
        while (elapsed < timeoutMs)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (ctx.Dm.FindStr(171, 149, 1096, 863, text, color, 0.9, out int x, out int y) == 0 && x >= 0)
                return (x, y);
            if (ctx.Dm.FindStr(0, 0, 1279, 1023, text, color, 0.9, out x, out y) == 0 && x >= 0)
                return (x, y);
            await ctx.DelayMsAsync(intervalMs).ConfigureAwait(false);
            elapsed += intervalMs;
        }
        return null;
    }

    private static async Task<(int x, int y)?> WaitForTextInRectAsync(ZhubaoSession ctx, string text, string color, int x1, int y1, int x2, int y2, int timeoutMs = 5000, int intervalMs = 200)
    {
        ctx.Dm.SetDict(0, ctx.DictPath);
        int elapsed = 0;
        while (elapsed < timeoutMs)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (ctx.Dm.FindStr(x1, y1, x2, y2, text, color, 0.9, out int x, out int y) == 0 && x >= 0)
                return (x, y);
            await ctx.DelayMsAsync(intervalMs).ConfigureAwait(false);
            elapsed += intervalMs;
        }
        return null;
    }

    private static async Task<bool> WaitAndClickPicAsync(ZhubaoSession ctx, string picName, int timeoutMs = 5000, int intervalMs = 200)
    {
        var pos = await WaitForPicAsync(ctx, picName, timeoutMs, intervalMs).ConfigureAwait(false);
        if (!pos.HasValue) return false;
        await ctx.ClickImageCenterAsync(picName, pos.Value.x, pos.Value.y).ConfigureAwait(false);
        return true;
    }

    private static async Task<bool> WaitAndClickTextAsync(ZhubaoSession ctx, string text, string color, int offsetX = 0, int offsetY = 0, int timeoutMs = 5000, int intervalMs = 200)
    {
        var pos = await WaitForTextAsync(ctx, text, color, timeoutMs, intervalMs).ConfigureAwait(false);
        if (!pos.HasValue) return false;
        await ctx.ClickScreenAsync(pos.Value.x + offsetX, pos.Value.y + offsetY).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Runs synchronously and wraps the result in a completed Task. It searches the fixed central
    /// rectangle first, then the whole client, using the current client size with a 1280×1024
    /// fallback.
    /// </summary>
    private static Task<(int x, int y)?> FindPicPosAsync(ZhubaoSession ctx, string picName)
    {
        ctx.RefreshClientSizeFromWindow();
        int W = ctx.ClientW <= 0 ? 1280 : ctx.ClientW;
        int H = ctx.ClientH <= 0 ? 1024 : ctx.ClientH;
        double th = GetFindTh(ctx);
        if (ctx.Dm.FindPic(171, 149, 1096, 863, picName, "000000", th, 0, out int x, out int y) != -1 && x >= 0)
            return Task.FromResult<(int x, int y)?>((x, y));
        if (ctx.Dm.FindPic(0, 0, W - 1, H - 1, picName, "000000", th, 0, out x, out y) != -1 && x >= 0)
            return Task.FromResult<(int x, int y)?>((x, y));
        return Task.FromResult<(int x, int y)?>(null);
    }

    private static async Task TypeInFieldAsync(ZhubaoSession ctx, string labelPic, int offX, int offY, string text)
    {
        // Turns the two known label files into readable field names for the log; any other label
        // logs its file name without ".bmp".
        string fieldName = labelPic switch
        {
            "shuruzhanghao.bmp" => "账号框",
            "shurumima.bmp" => "密码框",
            _ => labelPic.Replace(".bmp", ""),
        };
        ctx.LogLine("输入：" + fieldName);
        var pos = await WaitForPicAsync(ctx, labelPic, 5000, 200).ConfigureAwait(false);
        if (!pos.HasValue)
        {
            ctx.LogLine("输入：未找到 " + labelPic);
            return;
        }
        int clickX = pos.Value.x + offX;
        int clickY = pos.Value.y + offY;
        ctx.Dm.MoveTo(clickX, clickY);
        await ctx.DelayMsAsync(80).ConfigureAwait(false);
        ctx.Dm.LeftClick();
        await ctx.DelayMsAsync(300).ConfigureAwait(false);
        // Select-all first, so typing replaces the field's old text.
        await ctx.KeyComboAsync("ctrl+a").ConfigureAwait(false);
        await ctx.DelayMsAsync(150).ConfigureAwait(false);
        // Tries SendString, then SendStringIme. Only when both return 0 is the text put on the
        // clipboard and pasted, both by ctrl+v and by SendPaste.
        if (ctx.Dm.SendString(ctx.HwndInt, text) == 0 && ctx.Dm.SendStringIme(text) == 0)
        {
            ctx.Dm.SetClipboard(text);
            await ctx.KeyComboAsync("ctrl+v").ConfigureAwait(false);
            await ctx.DelayMsAsync(100).ConfigureAwait(false);
            ctx.Dm.SendPaste(ctx.HwndInt);
        }
        await ctx.DelayMsAsync(300).ConfigureAwait(false);
    }

    public static async Task RunMainAsync(ZhubaoSession ctx)
    {
        // The dictionary file is required up front, because coordinate and name checks in the
        // capture flow read text.
        if (!File.Exists(ctx.DictPath)) throw new InvalidOperationException("缺少 字库.txt（须放在程序根目录）");
        NativeWin.ForceForeground(ctx.HwndPtr);
        await ctx.DelayMsAsync(200).ConfigureAwait(false);
        ctx.Dm.SetDict(0, ctx.DictPath);
        string zhuabbBase = ctx.ImgZhuabb.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        ctx.Dm.SetPath(zhuabbBase);

        // Settings fall back as follows: threshold 0.9, range 1280×1024, wait 15 s, poll 500 ms,
        // stuck time 3 min, no-bar count 5. The range also seeds ClientW/ClientH until a real size
        // is read.
        double th = GetFindTh(ctx);
        int rw = ctx.S.RangeWidth <= 0 ? 1280 : ctx.S.RangeWidth;
        int rh = ctx.S.RangeHeight <= 0 ? 1024 : ctx.S.RangeHeight;
        ctx.ClientW = rw;
        ctx.ClientH = rh;

        await TryCloseXiuxingAsync(ctx, th).ConfigureAwait(false);
        await AdjustResolutionAsync(ctx, th).ConfigureAwait(false);
        await CheckQiankunHuAsync(ctx, th).ConfigureAwait(false);

        int findX = 0, findY = 0;
        if (ctx.RegionFind(5, "tongcheng.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
        {
            await ctx.ClickImageCenterAsync("tongcheng.bmp", findX, findY).ConfigureAwait(false);
            ctx.LogLine("已点击同城按钮，切换聊天为同城");
        }
        else
        {
            ctx.LogLine("未发现同城按钮，跳过切换同城");
        }

        int waitSec = ctx.S.WaitSeconds <= 0 ? 15 : ctx.S.WaitSeconds;
        int pollMs = ctx.S.PollMs <= 0 ? 500 : ctx.S.PollMs;
        int stuckMin = ctx.S.StuckMinutes <= 0 ? 3 : ctx.S.StuckMinutes;
        int noReadN = ctx.S.NoReadBarRecoveryCount <= 0 ? 5 : ctx.S.NoReadBarRecoveryCount;

        await ctx.DelayMsAsync(200).ConfigureAwait(false);

        // Builds a "|" list from chengnian1.bmp and chengnian2.bmp in subfolder "1", using the
        // files that exist. Example: with only file 2 present, just its full path is used. With
        // neither, an exception is thrown.
        string templatePath = Path.Combine(ctx.ImgZhuabb, "1");
        string? templateFile = null;
        for (int idx = 1; idx <= 2; idx++)
        {
            string chPath = Path.Combine(templatePath, "chengnian" + idx + ".bmp");
            if (File.Exists(chPath))
                templateFile = (templateFile == null) ? chPath : (templateFile + "|" + chPath);
        }
        if (string.IsNullOrEmpty(templateFile))
            throw new InvalidOperationException("缺少模板图：img\\zhuabb\\1\\chengnian1~2.bmp");

        string coordX = ctx.S.CoordX?.Trim() ?? "";
        string coordY = ctx.S.CoordY?.Trim() ?? "";
        int mapIdx = ctx.S.MapIndex;
        // Map index is limited to 0 or 1; any other value becomes 0.
        if (mapIdx != 0 && mapIdx != 1) mapIdx = 0;

        ctx.LogLine($"地图: {(mapIdx == 0 ? "玄武岛" : "圣兽山")}，坐标: {coordX},{coordY}");

        // Init already retries ten times, so a false here ends the run without entering the
        // capture loop.
        bool initOk = await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false);
        if (!initOk) { ctx.LogLine("初始化失败，已中止"); return; }

        ctx.LogLine("开启自动攻击");
        await ctx.KeyComboAsync("l").ConfigureAwait(false);
        await ctx.DelayMsAsync(300).ConfigureAwait(false);

        await ctx.DelayMsAsync(200).ConfigureAwait(false);
        // Sends the first chat repeat right after arrival, if enabled, and arms the interval timer
        // for the capture loop.
        await TryCaptureIdleShoutAfterArrivalIfEnabledAsync(ctx).ConfigureAwait(false);

        bool captureOk = await CaptureLoopAsync(
            ctx, templateFile, th, rw, rh, 40, 34, waitSec, pollMs, coordX, coordY, mapIdx,
            stuckMin, noReadN).ConfigureAwait(false);
        if (!captureOk) ctx.LogLine("已停止抓珍兽循环");

        // The savvy-10 flag is cleared after being reported, so the next run starts without it.
        if (ctx.EndBecauseSavvy10)
        {
            ctx.LogLine("悟性已达10，脚本已停止（窗口保持打开）");
            ctx.EndBecauseSavvy10 = false;
        }

        if (ctx.Ct.IsCancellationRequested)
        {
            ctx.LogLine("本次累计放生" + ctx.ReleaseCount + "只，材料珍兽" + ctx.MaterialRenameCount + "只");
        }

        ctx.LogLine("程序回到空闲状态");
    }

    /// <summary>
    /// Polls every 200 ms until timeoutMs. Example: 3000 gives 15 attempts. Returns (false,-1,-1)
    /// on timeout.
    /// </summary>
    private static async Task<(bool ok, int x, int y)> WaitPicAsync(ZhubaoSession ctx, int region, string bmp, double th, int timeoutMs)
    {
        int waited = 0;
        while (waited < timeoutMs)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            int qr = ctx.RegionFind(region, bmp, th, out int x, out int y);
            if (qr != -1 && x >= 0 && y >= 0) return (true, x, y);
            await ctx.DelayMsAsync(200).ConfigureAwait(false);
            waited += 200;
        }
        return (false, -1, -1);
    }

    /// <summary>
    /// Closes an open training panel by clicking 52 px right and 14 px below its picture. The
    /// capture loop calls this every pass.
    /// </summary>
    private static async Task TryCloseXiuxingAsync(ZhubaoSession ctx, double th)
    {
        int xx = 0, yy = 0;
        if (ctx.RegionFind(5, "xiuxing.bmp", th, out xx, out yy) == -1 || xx < 0 || yy < 0) return;
        ctx.Dm.MoveTo(xx + 52, yy + 14);
        await ctx.DelayMsAsync(50).ConfigureAwait(false);
        ctx.Dm.LeftClick();
        ctx.LogLine("检测到活动窗口，尝试关闭");
        await ctx.DelayMsAsync(50).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits up to 20 s at 200 ms steps, then pauses 1 s after a hit so the new scene can finish
    /// loading. On timeout it writes failLog.
    /// </summary>
    private static async Task<(bool ok, int x, int y)> WaitForRegionPicAsync(ZhubaoSession ctx, int region, string bmp, double th, string failLog)
    {
        int waitMs = 0;
        while (waitMs < 20000)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (ctx.RegionFind(region, bmp, th, out int fx, out int fy) != -1 && fx >= 0 && fy >= 0)
            {
                await ctx.DelayMsAsync(1000).ConfigureAwait(false);
                return (true, fx, fy);
            }
            await ctx.DelayMsAsync(200).ConfigureAwait(false);
            waitMs += 200;
        }
        ctx.LogLine(failLog);
        return (false, -1, -1);
    }

    private static Task<(bool sOk, int sX, int sY)> WaitSuzhouAsync(ZhubaoSession ctx, double th)
    {
        return WaitForRegionPicAsync(ctx, 3, "suzhou.bmp", th, "20秒内未检测到苏州");
    }

    /// <summary>
    /// Returns true when there is no death prompt. After handling a death it returns false whether
    /// or not the underworld appeared, so callers abandon the route they were walking.
    /// </summary>
    private static async Task<bool> CheckFieldDeathAsync(ZhubaoSession ctx, double th)
    {
        if (ctx.RegionFind(1, "chuqiao.bmp", th, out int cqX, out int cqY) == -1 || cqX < 0 || cqY < 0)
            return true;
        ctx.LogLine("检测到死亡，出窍到地府");
        await ctx.ClickImageCenterAsync("chuqiao.bmp", cqX, cqY).ConfigureAwait(false);
        ctx.LogLine("等待进入地府...");
        await WaitForRegionPicAsync(ctx, 3, "difu.bmp", th, "出窍后未检测到地府").ConfigureAwait(false);
        return false;
    }

    private static async Task<(bool ok, int x, int y)> WaitDituAsync(ZhubaoSession ctx, double th, int mapIdx)
    {
        // Index 1 maps to ditu1.bmp and anything else to ditu2.bmp, matching the check in
        // CaptureLoopAsync.
        string dituPic = mapIdx == 1 ? "ditu1.bmp" : "ditu2.bmp";
        return await WaitForRegionPicAsync(ctx, 3, dituPic, th, "20秒内未检测到珍兽地图 " + dituPic).ConfigureAwait(false);
    }

    private static Task<(bool ok, int x, int y)> WaitDifuAsync(ZhubaoSession ctx, double th)
    {
        return WaitForRegionPicAsync(ctx, 3, "difu.bmp", th, "20秒内未检测到地府");
    }

    private static async Task<bool> ShengshouShanPathingThroughFirstMoveAsync(
        ZhubaoSession ctx,
        double th,
        string coordX,
        string coordY,
        int mapIdx,
        bool materialReturnFlow)
    {
        const int fullRegion = 5;
        const int findRegion = 4;
        int findX = 0;
        int findY = 0;

        if (ctx.RegionFind(fullRegion, "shengshoushan.bmp", th, out findX, out findY) == -1 || findX < 0 || findY < 0)
        {
            ctx.LogLine("未识别到圣兽山传送图 shengshoushan.bmp");
            return false;
        }
        await ctx.ClickImageCenterAsync("shengshoushan.bmp", findX, findY).ConfigureAwait(false);
        await ctx.DelayMsAsync(1000).ConfigureAwait(false);
        ctx.LogLine("传送至圣兽山");

        // Both routes first arrive on the ditu1 map and check for death.
        var ditu1 = await WaitDituAsync(ctx, th, 1).ConfigureAwait(false);
        if (!ditu1.ok) return false;
        findX = ditu1.x;
        findY = ditu1.y;
        if (!await CheckFieldDeathAsync(ctx, th).ConfigureAwait(false)) return false;

        if (mapIdx == 0)
            ctx.LogLine(materialReturnFlow ? "已抵达圣兽山，移动至传送门" : "已抵达圣兽山区域，准备寻路至玄武岛传送门");
        else
            ctx.LogLine("已到达珍兽地图");

        // f10 and z are pressed before walking; the log lines call them stealth and mount.
        ctx.LogLine("隐身脱离仇恨");
        await ctx.KeyComboAsync("f10").ConfigureAwait(false);
        await ctx.DelayMsAsync(300).ConfigureAwait(false);

        ctx.LogLine("上坐骑");
        await ctx.KeyComboAsync("z").ConfigureAwait(false);
        await ctx.DelayMsAsync(500).ConfigureAwait(false);

        // Map 0 first walks to the fixed portal coordinates 234,229, waits for the ditu2 map, then
        // reopens the route panel for the target coordinates.
        if (mapIdx == 0)
        {
            ctx.LogLine("玄武岛：打开寻路，移动到传送点");
            await ctx.KeyComboAsync("`").ConfigureAwait(false);
            await ctx.DelayMsAsync(400).ConfigureAwait(false);
            if (ctx.RegionFind(findRegion, "zuobiao.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
            {
                await ctx.DelayMsAsync(600).ConfigureAwait(false);
                // The X field sits 55 px and the Y field 105 px right of the coordinate label,
                // both 15 px lower.
                ctx.Dm.MoveTo(findX + 55, findY + 15);
                await ctx.DelayMsAsync(50).ConfigureAwait(false);
                ctx.Dm.LeftClick();
                await ctx.DelayMsAsync(200).ConfigureAwait(false);
                await ctx.FillRouteEditAsync("234").ConfigureAwait(false);
                ctx.Dm.MoveTo(findX + 105, findY + 15);
                await ctx.DelayMsAsync(50).ConfigureAwait(false);
                ctx.Dm.LeftClick();
                await ctx.DelayMsAsync(200).ConfigureAwait(false);
                await ctx.FillRouteEditAsync("229").ConfigureAwait(false);
            }
            var y1 = await WaitPicAsync(ctx, findRegion, "yidong.bmp", th, 3000).ConfigureAwait(false);
            if (y1.ok) await ctx.ClickImageCenterAsync("yidong.bmp", y1.x, y1.y).ConfigureAwait(false);

            ctx.LogLine("传送门移动后等待中...");
            var ditu0 = await WaitDituAsync(ctx, th, 0).ConfigureAwait(false);
            if (!ditu0.ok) return false;
            findX = ditu0.x;
            findY = ditu0.y;
            if (!await CheckFieldDeathAsync(ctx, th).ConfigureAwait(false)) return false;
            if (materialReturnFlow)
            {
                ctx.LogLine("已到达珍兽地图");
                ctx.LogLine("再次打开寻路");
            }
            else
            {
                ctx.LogLine("到达玄武岛，再次打开寻路");
            }
            await ctx.KeyComboAsync("`").ConfigureAwait(false);
            await ctx.DelayMsAsync(600).ConfigureAwait(false);
            ctx.LogLine("输入指定坐标");
        }
        else
        {
            ctx.LogLine("打开寻路，输入指定坐标");
            await ctx.KeyComboAsync("`").ConfigureAwait(false);
            await ctx.DelayMsAsync(400).ConfigureAwait(false);
        }

        if (ctx.RegionFind(findRegion, "zuobiao.bmp", th, out findX, out findY) != -1 && findX >= 0 && findY >= 0)
        {
            await ctx.DelayMsAsync(600).ConfigureAwait(false);
            ctx.Dm.MoveTo(findX + 55, findY + 15);
            await ctx.DelayMsAsync(50).ConfigureAwait(false);
            ctx.Dm.LeftClick();
            await ctx.DelayMsAsync(200).ConfigureAwait(false);
            await ctx.FillRouteEditAsync(coordX).ConfigureAwait(false);
            ctx.Dm.MoveTo(findX + 105, findY + 15);
            await ctx.DelayMsAsync(50).ConfigureAwait(false);
            ctx.Dm.LeftClick();
            await ctx.DelayMsAsync(200).ConfigureAwait(false);
            await ctx.FillRouteEditAsync(coordY).ConfigureAwait(false);
        }
        // The move button is optional, and the method returns true even when it is not seen.
        // Arrival is checked later by ClosePathAndWaitArriveRetryAsync.
        var y2 = await WaitPicAsync(ctx, findRegion, "yidong.bmp", th, 3000).ConfigureAwait(false);
        if (y2.ok)
        {
            ctx.LogLine("点击移动");
            await ctx.ClickImageCenterAsync("yidong.bmp", y2.x, y2.y).ConfigureAwait(false);
        }
        return true;
    }

    private static bool FindCoordInGrid(ZhubaoSession ctx, int rx1, int ry1, int rx2, int ry2,
        int targetX, int targetY, string color, double sim,
        out int findX, out int findY, out string matchedStr)
    {
        // Tries nine strings "x,y" with each axis running from target−2 up to target. Example:
        // target 100,200 tries 98,198 through 100,200, stopping at the first string found;
        // matchedStr reports which one.
        for (int dx = 0; dx < 3; dx++)
        {
            for (int dy = 0; dy < 3; dy++)
            {
                matchedStr = (targetX + dx - 2).ToString() + "," + (targetY + dy - 2).ToString();
                if (ctx.Dm.FindStr(rx1, ry1, rx2, ry2, matchedStr, color, sim, out findX, out findY) != -1
                    && findX >= 0 && findY >= 0)
                    return true;
            }
        }
        findX = findY = -1;
        matchedStr = "";
        return false;
    }

    private static bool Coord9Grid(ZhubaoSession ctx, int rx1, int ry1, int rx2, int ry2,
        int targetX, int targetY, string color, double sim,
        out int findX, out int findY)
    {
        return FindCoordInGrid(ctx, rx1, ry1, rx2, ry2, targetX, targetY, color, sim, out findX, out findY, out _);
    }

    private static bool CurrentCoordInTolerance(ZhubaoSession ctx, string coordX, string coordY)
    {
        // Unparsable coordinates return false. Dictionary 1 holds the coordinate font, and the
        // finally block restores dictionary 0 so later text searches use the main dictionary.
        if (!int.TryParse(coordX, out int tx) || !int.TryParse(coordY, out int ty)) return false;
        ctx.Dm.SetDict(1, ctx.CoordDictPath);
        ctx.Dm.UseDict(1);
        try
        {
            return Coord9Grid(ctx, 942, 4, 1241, 76, tx, ty, "fff88d-000000", 0.9,
                out _, out _);
        }
        finally
        {
            ctx.Dm.UseDict(0);
        }
    }

    /// <summary>
    /// Returns 1 when a coordinate in the grid is read, −1 after a death, and 0 on a 60 s timeout,
    /// on unparsable coordinates, or when the coordinate dictionary file is missing. Polls every
    /// 300 ms with dictionary 1 active.
    /// </summary>
    private static async Task<int> WaitArriveTargetCoordAsync(ZhubaoSession ctx, string coordX, string coordY, double th)
    {
        if (!int.TryParse(coordX, out int targetX) || !int.TryParse(coordY, out int targetY)) return 0;
        if (!File.Exists(ctx.CoordDictPath)) return 0;

        int x1 = 942, y1 = 4, x2 = 1241, y2 = 76;
        int timeoutMs = 60000;
        int elapsed = 0;
        ctx.Dm.SetDict(1, ctx.CoordDictPath);
        ctx.Dm.UseDict(1);
        try
        {
            while (elapsed < timeoutMs)
            {
                ctx.Ct.ThrowIfCancellationRequested();
                if (!await CheckFieldDeathAsync(ctx, th).ConfigureAwait(false)) return -1;
                if (FindCoordInGrid(ctx, x1, y1, x2, y2, targetX, targetY, "fff88d-000000", 0.9,
                        out _, out _, out string matchedStr))
                {
                    ctx.LogLine("识别到指定坐标并开始攻击 " + matchedStr);
                    return 1;
                }
                await ctx.DelayMsAsync(300).ConfigureAwait(false);
                elapsed += 300;
            }
        }
        finally
        {
            ctx.Dm.UseDict(0);
        }
        return 0;
    }

    /// <summary>
    /// Opens the route panel, fills X and Y if the coordinate label is found, and clicks move if it
    /// appears within 3 s. The method always returns true.
    /// </summary>
    private static async Task<bool> PathInputCoordMoveAsync(ZhubaoSession ctx, double th, string coordX, string coordY, string openLog)
    {
        ctx.LogLine(openLog);
        await ctx.WaitWhilePausedAsync().ConfigureAwait(false);
        await ctx.KeyComboAsync("`").ConfigureAwait(false);
        await ctx.DelayMsAsync(300).ConfigureAwait(false);
        if (ctx.RegionFind(4, "zuobiao.bmp", th, out int findX, out int findY) != -1 && findX >= 0 && findY >= 0)
        {
            await ctx.DelayMsAsync(600).ConfigureAwait(false);
            ctx.LogLine("寻路：输入坐标 X=" + coordX + " Y=" + coordY);
            await ctx.WaitWhilePausedAsync().ConfigureAwait(false);
            ctx.Dm.MoveTo(findX + 55, findY + 15);
            await ctx.DelayMsAsync(50).ConfigureAwait(false);
            ctx.Dm.LeftClick();
            await ctx.DelayMsAsync(200).ConfigureAwait(false);
            await ctx.FillRouteEditAsync(coordX).ConfigureAwait(false);
            await ctx.WaitWhilePausedAsync().ConfigureAwait(false);
            ctx.Dm.MoveTo(findX + 105, findY + 15);
            await ctx.DelayMsAsync(50).ConfigureAwait(false);
            ctx.Dm.LeftClick();
            await ctx.DelayMsAsync(200).ConfigureAwait(false);
            await ctx.FillRouteEditAsync(coordY).ConfigureAwait(false);
            await ctx.DelayMsAsync(200).ConfigureAwait(false);
        }
        var move = await WaitPicAsync(ctx, 4, "yidong.bmp", th, 3000).ConfigureAwait(false);
        if (move.ok)
        {
            await ctx.ClickImageCenterAsync("yidong.bmp", move.x, move.y).ConfigureAwait(false);
            await ctx.DelayMsAsync(300).ConfigureAwait(false);
        }
        return true;
    }

    private static async Task<bool> ClosePathAndWaitArriveRetryAsync(ZhubaoSession ctx, double th, string coordX, string coordY, int rw, int rh, int mapIdx)
    {
        const int maxRetry = 3;
        // Up to three re-paths after timeouts, each waiting again for arrival. A death (−1)
        // returns false at once. Still timing out after three re-paths falls back to the full
        // init.
        int arriveResult = await WaitArriveTargetCoordAsync(ctx, coordX, coordY, th).ConfigureAwait(false);
        if (arriveResult == -1) return false;
        int used = 0;
        while (arriveResult == 0 && used < maxRetry)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            ctx.LogLine("等待到达目标坐标超时，重新寻路并重试且待等待 (" + (used + 1) + "/" + maxRetry + ")");
            if (!await PathInputCoordMoveAsync(ctx, th, coordX, coordY, "寻路：打开寻路（重试）").ConfigureAwait(false)) return false;
            await ctx.KeyComboAsync("esc").ConfigureAwait(false);
            ctx.LogLine("关闭寻路（重试后）");
            arriveResult = await WaitArriveTargetCoordAsync(ctx, coordX, coordY, th).ConfigureAwait(false);
            if (arriveResult == -1) return false;
            used++;
        }
        if (arriveResult == 0)
        {
            ctx.LogLine("等待到达目标坐标多次重试仍超时，重新执行初始化流程");
            return await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false);
        }
        return true;
    }

    private static async Task<bool> NavigateFromSuzhouToTargetAsync(
        ZhubaoSession ctx, double th, string coordX, string coordY, int mapIdx, int rw, int rh,
        bool materialReturnFlow)
    {
        const int findRegion = 4;

        ctx.LogLine("点击云思儿");
        // The list is scrolled eight steps after clicking the tab, then the NPC entry is
        // double-clicked when visible.
        await ctx.KeyComboAsync("`").ConfigureAwait(false);
        var gong1 = await WaitPicAsync(ctx, findRegion, "gong.bmp", th, 3000).ConfigureAwait(false);
        if (gong1.ok)
        {
            await ctx.ClickImageCenterAsync("gong.bmp", gong1.x, gong1.y).ConfigureAwait(false);
            string s1 = ctx.Dm.GetPicSize("gong.bmp");
            int p1 = s1.IndexOf(',');
            if (p1 > 0 && int.TryParse(s1.Substring(0, p1), out int wg) && int.TryParse(s1.Substring(p1 + 1), out int hg))
                ctx.Dm.MoveTo(gong1.x + wg / 2, gong1.y + hg / 2 + 150);
        }
        for (int i = 0; i < 8; i++)
        {
            ctx.Dm.WheelDown();
            await ctx.DelayMsAsync(50).ConfigureAwait(false);
        }
        var y1 = await WaitPicAsync(ctx, findRegion, "yunsier.bmp", th, 3000).ConfigureAwait(false);
        if (y1.ok) await ctx.DoubleClickImageCenterAsync("yunsier.bmp", y1.x, y1.y).ConfigureAwait(false);

        await ctx.DelayMsAsync(500).ConfigureAwait(false);
        // The material return adds a 2 s wait after the NPC dialog before going on.
        if (materialReturnFlow)
        {
            ctx.LogLine("云思儿对话后等待");
            await ctx.DelayMsAsync(2000).ConfigureAwait(false);
        }

        if (!await ShengshouShanPathingThroughFirstMoveAsync(ctx, th, coordX, coordY, mapIdx, materialReturnFlow).ConfigureAwait(false))
            return false;
        // esc closes the route panel before the arrival wait, which reads coordinates from the
        // screen.
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        ctx.LogLine("关闭寻路界面");
        ctx.LogLine("等待移动到目的地");
        return await ClosePathAndWaitArriveRetryAsync(ctx, th, coordX, coordY, rw, rh, mapIdx).ConfigureAwait(false);
    }

    private static async Task<bool> PathFillMoveCloseFightAsync(ZhubaoSession ctx, double th, string coordX, string coordY, string openLog, string afterCloseLog, int rw, int rh, int mapIdx)
    {
        if (!await PathInputCoordMoveAsync(ctx, th, coordX, coordY, openLog).ConfigureAwait(false)) return false;
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        ctx.LogLine("关闭寻路");
        ctx.LogLine(afterCloseLog);
        if (!await ClosePathAndWaitArriveRetryAsync(ctx, th, coordX, coordY, rw, rh, mapIdx).ConfigureAwait(false)) return false;
        // Auto attack is turned back on only after arrival is confirmed or recovered by init.
        await ctx.KeyComboAsync("l").ConfigureAwait(false);
        await ctx.DelayMsAsync(300).ConfigureAwait(false);
        return true;
    }

    private static async Task<bool> ExecInitFlowAsync(ZhubaoSession ctx, int rw, int rh, double th, string coordX, string coordY, int mapIdx)
    {
        const int fullRegion = 5;

        ctx.RefreshClientSizeFromWindow();

        ctx.LogLine("打开培养界面");
        await ctx.KeyComboAsync("g").ConfigureAwait(false);
        // Each click in the opening sequence is optional; only the Suzhou wait decides whether
        // init failed.
        var peiyang = await WaitPicAsync(ctx, 1, "zhenshoupeiyang.bmp", th, 3000).ConfigureAwait(false);
        if (peiyang.ok)
            await ctx.ClickImageCenterAsync("zhenshoupeiyang.bmp", peiyang.x, peiyang.y).ConfigureAwait(false);
        await ctx.DelayMsAsync(400).ConfigureAwait(false);
        await ctx.KeyComboAsync("f10").ConfigureAwait(false);
        var xuanxing = await WaitPicAsync(ctx, 1, "tishenglingxing.bmp", th, 3000).ConfigureAwait(false);
        if (xuanxing.ok)
        {
            ctx.Dm.MoveTo(xuanxing.x + 155, xuanxing.y + 7);
            await ctx.DelayMsAsync(50).ConfigureAwait(false);
            ctx.Dm.LeftClick();
        }
        await ctx.DelayMsAsync(400).ConfigureAwait(false);
        var chuan = await WaitPicAsync(ctx, fullRegion, "chuansong.bmp", th, 3000).ConfigureAwait(false);
        if (chuan.ok)
            await ctx.ClickImageCenterAsync("chuansong.bmp", chuan.x, chuan.y).ConfigureAwait(false);
        await ctx.DelayMsAsync(100).ConfigureAwait(false);
        await ctx.KeyComboAsync("esc").ConfigureAwait(false);
        await ctx.DelayMsAsync(200).ConfigureAwait(false);

        ctx.LogLine("传送等待中，持续检测苏州地图...");
        var sz = await WaitSuzhouAsync(ctx, th).ConfigureAwait(false);
        if (!sz.sOk) return false;
        ctx.LogLine("已到达苏州");
        await ctx.DelayMsAsync(500).ConfigureAwait(false);

        if (!await NavigateFromSuzhouToTargetAsync(ctx, th, coordX, coordY, mapIdx, rw, rh, false).ConfigureAwait(false))
            return false;
        ctx.LogLine("初始化完成");
        return true;
    }

    private static async Task<bool> RetryInitAsync(ZhubaoSession ctx, int rw, int rh, double th, string coordX, string coordY, int mapIdx)
    {
        // Up to 10 tries with 3 s between them. Cancellation is checked before each try.
        for (int i = 1; i <= 10; i++)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (await ExecInitFlowAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false))
                return true;
            ctx.LogLine("初始化失败，3秒后重试 (" + i + "/10)");
            await ctx.DelayMsAsync(3000).ConfigureAwait(false);
        }
        return false;
    }

    private static async Task<bool> MaterialRunOutReturnAsync(ZhubaoSession ctx, double th, int rw, int rh, string coordX, string coordY, int mapIdx)
    {
        ctx.LogLine("材料用完，继续去打材料");
        return await NavigateFromSuzhouToTargetAsync(ctx, th, coordX, coordY, mapIdx, rw, rh, true).ConfigureAwait(false);
    }

    private static async Task<bool> RetryMaterialReturnAsync(ZhubaoSession ctx, double th, int rw, int rh, string coordX, string coordY, int mapIdx)
    {
        // Three tries of the shorter route from Suzhou, 3 s apart, then the full init as a last
        // resort.
        for (int i = 1; i <= 3; i++)
        {
            ctx.Ct.ThrowIfCancellationRequested();
            if (await MaterialRunOutReturnAsync(ctx, th, rw, rh, coordX, coordY, mapIdx).ConfigureAwait(false))
                return true;
            ctx.LogLine("简化回图失败，3秒后重试 (" + i + "/3)");
            await ctx.DelayMsAsync(3000).ConfigureAwait(false);
        }
        ctx.LogLine("简化回图连续失败，执行完整重新初始化");
        return await RetryInitAsync(ctx, rw, rh, th, coordX, coordY, mapIdx).ConfigureAwait(false);
    }

    /// <summary>
    /// Per-scan state shared by the bag helpers. ProcessCount counts releases and renames toward
    /// the soft cap of 10. LastRename marks that the last adult handled was renamed. ReleaseRestart
    /// marks a failed release that BagEscRestartAsync must recover from.
    /// </summary>
    private sealed class BagScanState
    {
        public int ProcessCount;
        public bool LastRename;
        public bool ReleaseRestart;
    }
}
