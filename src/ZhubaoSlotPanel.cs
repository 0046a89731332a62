/*
 * Hosts one slot's controls: a 2×2 toolbar (activate, bind, start/stop, pause/resume) above three
 * owner-drawn task tabs, whose sub-panels load from and write into one shared ZhubaoSlotSettings
 * object. Binding records the foreground window handle after the host form is minimised. Starting
 * checks the licence, asset files, day and time rules and the handle, then runs RunEngineCoreAsync
 * through ZhubaoEngineStaRunner. A non-null _cts is the "running" flag that every button and save
 * path checks. The engine thread reaches back through UiLog, RunOnUi and the pause and savvy
 * callbacks, which marshal onto the UI thread. Saves go through caller-supplied schedule and flush
 * delegates and are suppressed while _uiLoading is set.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZhuBaoTool;

/// <summary>抓珍兽：工具栏 + 功能/日常/其他 子页（独立页签内统一仅用一个「开始」）。</summary>
internal sealed class ZhubaoSlotPanel : UserControl
{
    /// <summary>
    /// The single settings object that all three sub-panels and the engine session read and write;
    /// the constructor rejects null.
    /// </summary>
    private readonly ZhubaoSlotSettings _slot;
    private readonly ZhubaoCaptureTiwuTabPanel _captureTab;
    private readonly ZhubaoDailyTasksTabPanel _dailyTab;
    private readonly ZhubaoOtherFeaturesTabPanel _otherTab;
    /// <summary>
    /// Base folder for img/zhuabb, img/richang and 字库.txt, checked in StartAsync; also the target
    /// of the direct _slot.Save fallback.
    /// </summary>
    private readonly string _contentRoot;
    private readonly Action<string> _log;
    /// <summary>
    /// Optional host delegates: scheduling queues a save, flushing writes at once; either may be
    /// absent.
    /// </summary>
    private readonly Action? _schedulePersistSettings;
    private readonly Action? _flushPersistSettings;

    /// <summary>
    /// One tooltip shared with the capture tab; the 20000 ms pop delay keeps long hints such as
    /// BindHintLong readable.
    /// </summary>
    private readonly ToolTip _toolTip = new()
    {
        ShowAlways = true,
        AutoPopDelay = 20000,
    };
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so its handler can touch the activate button
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _activationTimer = new();
    private static string BindHintLong => "最小化本窗口，在约 2 秒内切换到游戏客户端并让其成为前台窗口，\r\n系统将记录游戏句柄。";
    /// <summary>
    /// True only inside LoadFromSettings; change handlers return early while it is set, so pushing
    /// stored values into controls never writes half-loaded state back.
    /// </summary>
    private bool _uiLoading;

    /// <summary>
    /// Seconds TearDownDmIfAny waits for the engine before it gives up and leaves the dm object
    /// alone.
    /// </summary>
    private const int EngineShutdownWaitSeconds = 3;

    /// <summary>
    /// Set only after a successful bind in RunEngineCoreAsync and cleared in its finally; pause,
    /// resume and teardown act on it.
    /// </summary>
    private dmsoft? _dm;

    private readonly TableLayoutPanel _rootLayout = new();
    private readonly Panel _toolBarHost = new();
    private readonly TabControl _slotTabs = new();
    private readonly TabPage _tabZhubao = new("抓宝提悟");
    private readonly TabPage _tabDaily = new("日常任务");
    private readonly TabPage _tabOther = new("其他功能");

    private readonly Button _activateBtn = new();
    private readonly Button _bindBtn = new();
    private readonly Button _startBtn = new();
    private readonly Button _pauseBtn = new();

    /// <summary>
    /// Non-null exactly while a run is in progress: StartAsync creates it before the engine starts
    /// and disposes and nulls it in its finally.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _engineTask;
    /// <summary>
    /// Zero when nothing is bound; RefreshBindButtonState resets it to zero once the window no
    /// longer exists.
    /// </summary>
    private IntPtr _gameHwnd = IntPtr.Zero;
    /// <summary>
    /// Volatile because the UI thread writes it on pause clicks, while the engine thread reads it
    /// through the session's pause delegate and writes it in EngineLeavePause.
    /// </summary>
    private volatile bool _runPaused;
    /// <summary>上次选中的「功能」页签索引（用于达标底色重绘范围）。</summary>
    private int _lastFunctionTabIndex = -1;
    /// <summary>
    /// Captured when the panel is constructed, so it is the UI context only if the constructor runs
    /// on the UI thread; it is handed to the session as UiContext.
    /// </summary>
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

    public ZhubaoSlotPanel(ZhubaoSlotSettings slotSettings, string contentRoot, Action<string> log, Action? schedulePersistSettings = null, Action? flushPersistSettings = null)
    {
        _slot = slotSettings ?? throw new ArgumentNullException(nameof(slotSettings));
        _contentRoot = contentRoot ?? throw new ArgumentNullException(nameof(contentRoot));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _schedulePersistSettings = schedulePersistSettings;
        // When no flush delegate is given, the schedule delegate stands in, so the save after a
        // run still happens, only deferred.
        _flushPersistSettings = flushPersistSettings ?? schedulePersistSettings;
        // Each sub-panel gets PersistZhubaoUiIfIdle as its change callback, so any edit copies the
        // whole UI into _slot and queues a save.
        _captureTab = new ZhubaoCaptureTiwuTabPanel(PersistZhubaoUiIfIdle, _toolTip);
        _dailyTab = new ZhubaoDailyTasksTabPanel(PersistZhubaoUiIfIdle, OnAccountMgmtClick);
        _otherTab = new ZhubaoOtherFeaturesTabPanel(PersistZhubaoUiIfIdle);

        // 页面自身性能优化
        DoubleBuffered = true;

        MinimumSize = new System.Drawing.Size(196, 266);
        Size = MinimumSize;
        Padding = new Padding(4, 4, 4, 3);
        BackColor = ZhubaoUiTheme.Bg;
        Font = ZhubaoUiTheme.UiFont(10f);

        _rootLayout.Dock = DockStyle.Fill;
        _rootLayout.ColumnCount = 1;
        _rootLayout.RowCount = 2;
        _rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The toolbar row has a fixed height of 86 px; the tab control takes the rest of the
        // height.
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
        _rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _rootLayout.BackColor = ZhubaoUiTheme.Bg;

        // The toolbar and tab contents are built before the pages are added and before the styling
        // below runs.
        BuildToolBar();
        MountFunctionTabs();

        _slotTabs.TabPages.Add(_tabZhubao);
        _slotTabs.TabPages.Add(_tabDaily);
        _slotTabs.TabPages.Add(_tabOther);
        _slotTabs.SelectedIndexChanged += OnTaskTabSelectedIndexChanged;

        _slotTabs.Dock = DockStyle.Fill;
        _slotTabs.Padding = new System.Drawing.Point(3, 2);
        _slotTabs.Appearance = TabAppearance.Normal;
        // 统一深色样式
        _slotTabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        _slotTabs.ItemSize = new System.Drawing.Size(64, 22);
        _slotTabs.Font = ZhubaoUiTheme.UiFont(9f);
        _slotTabs.SizeMode = TabSizeMode.Fixed;
        _slotTabs.BackColor = ZhubaoUiTheme.TabBar;
        _slotTabs.DrawItem += OnSlotTabsDrawItem;

        // 优化直绘重绘性能（去闪烁/卡顿）
        typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(_slotTabs, true);

        _rootLayout.Controls.Add(_toolBarHost, 0, 0);
        _rootLayout.Controls.Add(_slotTabs, 0, 1);
        Controls.Add(_rootLayout);

        ZhubaoUiTheme.StyleSecondaryButton(_activateBtn);
        _toolTip.SetToolTip(_activateBtn, "点击输入卡密激活");
        _toolTip.SetToolTip(_bindBtn, BindHintLong);

        ZhubaoUiTheme.StyleSecondaryButton(_bindBtn);
        ZhubaoUiTheme.StylePrimaryButton(_startBtn);
        ZhubaoUiTheme.StyleSecondaryButton(_pauseBtn);

        // _gameHwnd is still zero here, so the bind button starts in its unbound text and tooltip.
        RefreshBindButtonState();

        RefreshActivationButtonState();

        // Stored values are applied on Load rather than in the constructor; LoadFromSettings is
        // public and can be called again later.
        Load += (_, _) => LoadFromSettings();

        // 每 5 秒刷新激活按钮倒计时
        _activationTimer.Interval = 5000;
        // Ticks every 5 s so the remaining-time text stays current; the IsDisposed check avoids
        // touching a disposed button.
        _activationTimer.Tick += (_, _) =>
        {
            if (!IsDisposed)
                RefreshActivationButtonState();
        };
        _activationTimer.Start();
    }

    private void MountFunctionTabs()
    {
        // Static local helper: docks each content panel to fill its page with no padding and the
        // theme background.
        static void mount(TabPage page, UserControl tab)
        {
            page.BackColor = ZhubaoUiTheme.Bg;
            page.Padding = Padding.Empty;
            tab.Dock = DockStyle.Fill;
            page.Controls.Add(tab);
        }
        mount(_tabZhubao, _captureTab);
        mount(_tabDaily, _dailyTab);
        mount(_tabOther, _otherTab);
    }

    private void OnSlotTabsDrawItem(object? sender, DrawItemEventArgs e)
    {
        // Ignores draw requests whose index is outside the page list.
        if (sender is not TabControl tc || e.Index < 0 || e.Index >= tc.TabPages.Count)
            return;
        var page = tc.TabPages[e.Index];
        bool selected = tc.SelectedIndex == e.Index;
        var rect = e.Bounds;
        Color tabColor, textColor;
        if (selected)
        {
            tabColor = ZhubaoUiTheme.TabSelected;
            textColor = Color.White;
        }
        else
        {
            tabColor = ZhubaoUiTheme.TabInactive;
            textColor = ZhubaoUiTheme.TextSecondary;
        }
        using (var bg = new SolidBrush(tabColor))
            e.Graphics.FillRectangle(bg, rect);
        // The border rectangle is one pixel narrower and shorter, so its right and bottom edges
        // fall inside the tab bounds.
        using (var pen = new Pen(ZhubaoUiTheme.Border))
            e.Graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
        TextRenderer.DrawText(e.Graphics, page.Text, tc.Font, rect, textColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private void BuildToolBar()
    {
        _toolBarHost.Dock = DockStyle.Fill;
        _toolBarHost.Margin = new Padding(0, 0, 0, 3);
        _toolBarHost.BackColor = ZhubaoUiTheme.Surface;
        _toolBarHost.Padding = new Padding(6, 4, 6, 4);

        // 2×2 按钮居中放在工具栏高条内
        var btnGrid = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Color.Transparent,
            CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        btnGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        btnGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        for (var i = 0; i < 2; i++)
            btnGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

        _activateBtn.Text = "激活";
        PrepToolBarButton(_activateBtn);
        _activateBtn.Click += (_, _) => OnActivateClick();
        AddLayoutCell(btnGrid, _activateBtn, 0, 0);

        _bindBtn.Text = "绑定";
        PrepToolBarButton(_bindBtn);
        // Async lambda: the await returns control to the message loop during the 2 s bind delay.
        _bindBtn.Click += async (_, _) => await BindGameWindowAsync();
        AddLayoutCell(btnGrid, _bindBtn, 1, 0);

        _startBtn.Text = "开始";
        PrepToolBarButton(_startBtn);
        // The start button also acts as stop: with a run active it only cancels; otherwise it
        // starts a run and discards the returned task.
        _startBtn.Click += (_, _) =>
        {
            if (_cts != null) { Stop(); return; }
            _ = StartAsync();
        };
        AddLayoutCell(btnGrid, _startBtn, 0, 1);

        _pauseBtn.Text = "暂停";
        PrepToolBarButton(_pauseBtn);
        _pauseBtn.Enabled = false;
        _pauseBtn.Click += (_, _) =>
        {
            OnPauseResumeClick();
        };
        AddLayoutCell(btnGrid, _pauseBtn, 1, 1);

        _activateBtn.TabIndex = 0;
        _bindBtn.TabIndex = 1;
        _startBtn.TabIndex = 2;
        _pauseBtn.TabIndex = 3;

        _toolBarHost.Controls.Add(btnGrid);

        // Centers the grid inside the toolbar host, e.g. a client width of 184 and a grid width of
        // 140 give Left = 22; Math.Max keeps it at 0 when the host is narrower.
        void centerBtnGrid()
        {
            btnGrid.Left = Math.Max(0, (_toolBarHost.ClientSize.Width - btnGrid.Width) / 2);
            btnGrid.Top = Math.Max(0, (_toolBarHost.ClientSize.Height - btnGrid.Height) / 2);
        }

        // Re-centers whenever the grid resizes, the host resizes or its handle is created, plus
        // once now.
        btnGrid.SizeChanged += (_, _) => centerBtnGrid();
        _toolBarHost.Resize += (_, _) => centerBtnGrid();
        _toolBarHost.HandleCreated += (_, _) => centerBtnGrid();
        centerBtnGrid();
    }

    /// <summary>
    /// Sets fill docking, no margin and small horizontal padding, so each button covers its wrapper
    /// cell.
    /// </summary>
    private static void PrepToolBarButton(Button b)
    {
        b.AutoSize = false;
        b.Dock = DockStyle.Fill;
        b.Margin = Padding.Empty;
        b.Padding = new Padding(4, 0, 4, 0);
        b.TextAlign = ContentAlignment.MiddleCenter;
        b.UseVisualStyleBackColor = false;
        b.Font = ZhubaoUiTheme.UiFont(9.5f);
        b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Wraps each button in a panel with a 2 px margin, so buttons keep a gap between them while
    /// filling their cell.
    /// </summary>
    private static void AddLayoutCell(TableLayoutPanel layout, Button b, int col, int row)
    {
        var cell = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(2),
            BackColor = Color.Transparent,
            Padding = Padding.Empty,
        };
        cell.Controls.Add(b);
        layout.Controls.Add(cell, col, row);
    }

    /// <summary>仅写入 JSON，不刷新 UI。</summary>
    private void PersistZhubaoUiIfIdle()
    {
        // Skipped during loading; otherwise it copies the whole UI into _slot, then asks the host
        // to queue a write, logging and not rethrowing any failure.
        if (_uiLoading)
            return;
        PersistUiToSlot();
        try
        {
            _schedulePersistSettings?.Invoke();
        }
        catch (Exception ex)
        {
            Logger.Write("[ZhubaoSlotPanel] 延迟保存配置失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the flush delegate, or the schedule fallback, synchronously and logs failures instead
    /// of propagating them.
    /// </summary>
    private void FlushPersistSettings()
    {
        try
        {
            _flushPersistSettings?.Invoke();
        }
        catch (Exception ex)
        {
            Logger.Write("[ZhubaoSlotPanel] 立即保存配置失败: " + ex.Message);
        }
    }

    private void OnTaskTabSelectedIndexChanged(object? sender, EventArgs e)
    {
        // Header repaint and the external notification happen on every change, even while loading
        // or running.
        InvalidateFunctionTabHeadersOnly();
        OnFunctionTabChanged?.Invoke(_slotTabs.SelectedIndex);

        if (_uiLoading)
            return;
        // While a run is active, the new tab index is not written to _slot or saved.
        if (_cts != null)
            return;
        PersistUiToSlot();
        try
        {
            _schedulePersistSettings?.Invoke();
        }
        catch (Exception ex)
        {
            Logger.Write("[ZhubaoSlotPanel] 任务子页切换后排队保存失败: " + ex.Message);
        }
    }

    /// <summary>仅重绘页签头矩形，避免 Invalidate 整个 TabControl。</summary>
    private void InvalidateFunctionTabHeadersOnly()
    {
        // Only the old and new headers are invalidated, e.g. switching 0 → 2 repaints headers 0
        // and 2; at first the stored index is -1, so only the current one repaints.
        var idx = _slotTabs.SelectedIndex;
        if (_lastFunctionTabIndex >= 0 && _lastFunctionTabIndex < _slotTabs.TabCount)
            _slotTabs.Invalidate(_slotTabs.GetTabRect(_lastFunctionTabIndex));
        if (idx >= 0 && idx < _slotTabs.TabCount)
            _slotTabs.Invalidate(_slotTabs.GetTabRect(idx));
        _lastFunctionTabIndex = idx;
    }

    public void LoadFromSettings()
    {
        // Set before the sub-panels load so their change callbacks return early; the finally
        // clears it even if a load throws.
        _uiLoading = true;
        try
        {
            _captureTab.LoadFromSettings(_slot);
            _dailyTab.LoadFromSettings(_slot);
            _otherTab.LoadFromSettings(_slot);

            var idx = _slot.TaskTabIndex;
            // A stored index outside the tab range falls back to 0, e.g. 5 with three tabs gives
            // 0.
            if (idx < 0 || idx >= _slotTabs.TabCount)
                idx = 0;
            // This raises OnTaskTabSelectedIndexChanged, which sees _uiLoading and skips
            // persisting.
            _slotTabs.SelectedIndex = idx;
            // Auxiliary controls on the other-features tab are enabled only when no run is active.
            _otherTab.RefreshAuxiliaryEnabled(_cts == null);
        }
        finally
        {
            _uiLoading = false;
        }
    }

    /// <summary>
    /// 仅采集界面状态并写入 Slot。
    /// </summary>
    public void PersistUiToSlot()
    {
        var ti = _slotTabs.SelectedIndex;
        // Same clamp as loading: an index of -1 or one past the last tab is stored as 0.
        if (ti < 0 || ti > _slotTabs.TabCount - 1)
            ti = 0;
        _slot.TaskTabIndex = ti;

        // Each sub-panel writes its own fields into the shared slot.
        _captureTab.PersistToSlot(_slot);
        _dailyTab.PersistToSlot(_slot);
        _otherTab.PersistToSlot(_slot);
    }

    /// <summary>把子页中可能归一化过的字段再回写到 Slot。</summary>
    private void ApplyNormalizedUiFields()
    {
        // Only the capture and other-features panels write normalized values back; the daily panel
        // is not asked.
        _captureTab.ApplyNormalizedFields(_slot);
        _otherTab.ApplyNormalizedFields(_slot);
    }

    public void SaveUiToSettings()
    {
        // Raw UI values go in first, and normalized fields overwrite them; nothing is written to
        // disk here.
        PersistUiToSlot();
        ApplyNormalizedUiFields();
    }

    private void RunOnUi(Action action)
    {
        // After disposal the action is dropped; off the UI thread it is run synchronously via
        // Invoke, and a disposal race is swallowed.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try
            {
                Invoke(action);
            }
            catch (ObjectDisposedException)
            {
                // 窗口销毁与 Invoke 竞态时忽略
            }

            return;
        }

        action();
    }

    private void UiLog(string msg)
    {
        // The timestamp is taken on the calling thread, e.g. "14:05:09 已停止".
        var line = DateTime.Now.ToString("HH:mm:ss") + " " + msg;
        if (IsDisposed)
            return;
        // BeginInvoke queues the log call without blocking the engine thread on the UI.
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(() => _log(line)));
            }
            catch (ObjectDisposedException)
            {
                // 窗口销毁与 BeginInvoke 竞态时忽略
            }

            return;
        }

        _log(line);
    }

    /// <summary>引擎线程检测到悟性标志变化后：在 UI 线程把选区页复选框同步为 Slot，并保存配置。</summary>
    private void EngineNotifySavvyFlagsChanged()
    {
        // Called from the engine thread, it queues the UI update asynchronously; a failure to
        // queue is only logged.
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(ApplySavvyFromSlotToUiAndPersistCore));
            }
            catch (Exception ex)
            {
                Logger.Write("[ZhubaoSlotPanel] BeginInvoke(悟性同步)失败: " + ex.Message);
            }

            return;
        }

        ApplySavvyFromSlotToUiAndPersistCore();
    }

    private void ApplySavvyFromSlotToUiAndPersistCore()
    {
        // Skipped during loading; otherwise it refreshes the capture tab's checkboxes from _slot,
        // then queues a save, or saves _slot straight to _contentRoot when no schedule delegate
        // exists.
        if (_uiLoading)
            return;

        _captureTab.SyncSavvyFromSlot(_slot);

        try
        {
            if (_schedulePersistSettings != null)
                _schedulePersistSettings();
            else
                _slot.Save(_contentRoot);
        }
        catch (Exception ex)
        {
            Logger.Write("[ZhubaoSlotPanel] 悟性标志回写配置失败: " + ex.Message);
        }
    }

    private void SetCaptureRunningUi(bool running)
    {
        // Binding is locked during a run, and the start button becomes a stop button with the stop
        // style.
        _bindBtn.Enabled = !running;
        _captureTab.SetRunning(running);
        _dailyTab.SetRunning(running);
        _otherTab.SetRunning(running);
        if (running)
        {
            _startBtn.Text = "停止";
            _startBtn.Enabled = true;
            ZhubaoUiTheme.StyleStopButton(_startBtn);
        }
        else
        {
            _startBtn.Text = "开始";
            _startBtn.Enabled = true;
            ZhubaoUiTheme.StylePrimaryButton(_startBtn);
        }

        // Runs last so the pause button reflects whether _cts is set at this moment.
        RefreshPauseUi();
    }

    private void RefreshPauseUi()
    {
        // With no run, the pause button is disabled and reset, and _runPaused is forced false, so
        // a paused state never carries into the next run.
        if (_cts == null)
        {
            _pauseBtn.Enabled = false;
            _pauseBtn.Text = "暂停";
            ZhubaoUiTheme.StyleSecondaryButton(_pauseBtn);
            _runPaused = false;
            return;
        }

        if (_runPaused)
        {
            _pauseBtn.Text = "继续";
            _pauseBtn.Enabled = true;
            ZhubaoUiTheme.StyleSuccessButton(_pauseBtn);
        }
        else
        {
            _pauseBtn.Text = "暂停";
            _pauseBtn.Enabled = true;
            ZhubaoUiTheme.StyleWarningButton(_pauseBtn);
        }
    }

    private void OnPauseResumeClick()
    {
        if (_cts == null)
            return;
        // Only flips the flag and restyles the button; the session sees the change through the ()
        // => _runPaused delegate passed at construction.
        if (_runPaused)
        {
            _runPaused = false;
            RunOnUi(RefreshPauseUi);
        }
        else
        {
            _runPaused = true;
            RunOnUi(RefreshPauseUi);
        }
    }

    private async Task BindGameWindowAsync()
    {
        // Ignored while a run is active; a panel not yet placed on a form cannot bind.
        if (_cts != null)
            return;

        var owner = FindForm();
        if (owner == null)
            return;
        _bindBtn.Enabled = false;
        try
        {
            // Minimising the owner lets the user bring another window to the front; after 2 s the
            // foreground handle is read and the form restored.
            owner.WindowState = FormWindowState.Minimized;
            // ConfigureAwait(true) resumes on the UI thread, which the following form and button
            // calls require.
            await Task.Delay(2000).ConfigureAwait(true);
            var h = NativeWin.GetForegroundWindow();
            owner.WindowState = FormWindowState.Normal;
            owner.Activate();

            // Rejects a zero handle or the tool's own form, e.g. when the user did not switch
            // windows in time.
            if (h == IntPtr.Zero || h == owner.Handle)
            {
                MessageBox.Show(
                    owner,
                    "未能绑定：2 秒后前台仍不是游戏。请重试。",
                    "绑定失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            _gameHwnd = h;
            RefreshBindButtonState();
            UiLog("已记录目标窗口句柄");
        }
        finally
        {
            // The button is re-enabled only if no run started in the meantime.
            if (_cts == null)
                _bindBtn.Enabled = true;
        }
    }

    /// <summary>仅发起取消引擎，不等待线程结束（主窗口关闭时优先使用，避免 Task.Wait 崩溃）。</summary>
    public void CancelRunIfAny()
    {
        // Non-blocking: it only signals the token, and the engine's own finally releases dm.
        _cts?.Cancel();
    }

    /// <summary>
    /// 向引擎发出取消并短暂等待其结束后再 Unbind/Release；超时则不碰 DM（由进程退出兜底）。
    /// </summary>
    public bool TearDownDmIfAny()
    {
        // Returns true when the engine has ended (or never ran) and dm was released; on timeout it
        // returns false and leaves dm untouched.
        CancelRunIfAny();
        var finished = WaitForEngineTaskExit(TimeSpan.FromSeconds(EngineShutdownWaitSeconds));
        if (finished)
            ReleaseDmIfAny();
        return finished;
    }

    /// <summary>
    /// 等待引擎线程结束。Task.Wait 会包装异常为 AggregateException（非 catch TimeoutException），曾导致关程序崩溃。
    /// </summary>
    private bool WaitForEngineTaskExit(TimeSpan timeout)
    {
        // A local copy, because StartAsync's finally may null _engineTask concurrently.
        var t = _engineTask;
        if (t == null || t.IsCompleted)
            return true;
        try
        {
            // Wait throws AggregateException when the task faulted or was canceled; that still
            // counts as finished if the task is completed.
            if (t.Wait(timeout))
                return true;
        }
        catch (AggregateException ex)
        {
            Logger.Write("[ZhubaoSlotPanel] 等待引擎线程结束: " + ex.InnerException?.Message);
            if (t.IsCompleted)
                return true;
        }

        if (t.IsCompleted)
            return true;
        // With the 3 s wait this logs "…未在 3 秒内结束…".
        UiLog($"警告：引擎未在 {(int)timeout.TotalSeconds} 秒内结束；若已关程序，请稍候再开游戏或重启本工具。");
        return false;
    }

    private void ReleaseDmIfAny()
    {
        // The field is cleared before any call, so a second call finds null and does nothing;
        // release is still attempted when unbinding throws.
        var d = _dm;
        if (d == null)
            return;
        _dm = null;
        try
        {
            d.UnBindWindow();
        }
        catch (Exception ex)
        {
            Logger.Write("[ZhubaoSlotPanel] UnBindWindow 异常: " + ex.Message);
        }

        try
        {
            d.ReleaseObj();
        }
        catch (Exception ex)
        {
            Logger.Write("[ZhubaoSlotPanel] ReleaseObj 异常: " + ex.Message);
        }
    }

    private void EngineEnterPause()
    {
        // Unbinds so the user can operate the game while paused; the dm object itself stays in _dm
        // for the rebind.
        try
        {
            _dm?.UnBindWindow();
        }
        catch (Exception ex)
        {
            Logger.Write("[ZhubaoSlotPanel] 暂停时 UnBindWindow 异常: " + ex.Message);
        }

        UiLog("已暂停并已解绑，可操作游戏；点【继续】将按绑定行自动重绑");
    }

    private void EngineLeavePause()
    {
        // Rebinds to the stored handle; on failure it forces _runPaused back to true and restyles
        // the button on the UI thread, so the user can press 继续 again.
        if (_dm == null)
            return;
        var r = BindWindowToStoredHwnd(_dm, _gameHwnd);
        if (r != 1)
        {
            UiLog("重新绑定失败，仍保持暂停，请检查绑定行 hwnd 后重试【继续】");
            _runPaused = true;
            RunOnUi(RefreshPauseUi);
            return;
        }

        UiLog("已继续并已重新绑定");
    }

    private static int BindWindowToStoredHwnd(dmsoft dm, IntPtr gameHwnd)
    {
        // BindWindowEx takes an int handle, so the pointer is narrowed; callers treat a return of
        // 1 as success.
        return dm.BindWindowEx((int)gameHwnd.ToInt64(), "gdi", "normal", "normal", "", 0);
    }

    private async Task StartAsync()
    {
        // Checks run in order: owner form, licence, assets for the chosen tab, daily-tab day and
        // time rules, then the window handle; any failure shows a message and returns without
        // starting.
        var owner = FindForm();
        if (owner == null)
            return;

        if (!LicenseManager.IsActivated())
        {
            MessageBox.Show(owner, "请先激活卡密后再使用。", "未激活", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var taskTab = _slotTabs.SelectedIndex < 0 ? 0 : _slotTabs.SelectedIndex;
        // Tab 0 needs img/zhuabb and 字库.txt; tabs 1 and 2 both need only img/richang.
        if (taskTab == 0)
        {
            var zhuabb = Path.Combine(_contentRoot, "img", "zhuabb");
            if (!Directory.Exists(zhuabb))
            {
                MessageBox.Show(owner, "缺少素材目录：\n" + zhuabb, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var wordFile = Path.Combine(_contentRoot, "字库.txt");
            if (!File.Exists(wordFile))
            {
                MessageBox.Show(owner, "缺少「字库.txt」（须在程序目录）。\n" + wordFile, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }
        else
        {
            var richang = Path.Combine(_contentRoot, "img", "richang");
            if (!Directory.Exists(richang))
            {
                MessageBox.Show(owner, "缺少日常素材目录：\n" + richang, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        // 科举答题：周日不可开启
        if (taskTab == 1 && DateTime.Now.DayOfWeek == DayOfWeek.Sunday && _dailyTab.IsDailyKejuChecked)
        {
            MessageBox.Show(owner,
                "周日请勿勾选科举答题，取消勾选后重新点击「开始」。",
                "温馨提示",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // 许愿：早上 8 点之前不可开启
        if (taskTab == 1 && DateTime.Now.Hour < 8 && _dailyTab.IsDailyXuyuanChecked)
        {
            MessageBox.Show(owner,
                "许愿功能需要早上 8 点之后才能使用，请 8 点后再开启。",
                "温馨提示",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // IsWindow also catches a game window that was closed after binding.
        if (!NativeWin.IsWindow(_gameHwnd))
        {
            MessageBox.Show(owner, "请先绑定窗口。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // UI state is copied into _slot before the engine, which reads _slot, starts.
        SaveUiToSettings();

        _runPaused = false;
        // _cts is assigned before SetCaptureRunningUi so that RefreshPauseUi enables the pause
        // button.
        _cts = new CancellationTokenSource();
        SetCaptureRunningUi(true);
        var token = _cts.Token;

        try
        {
            // The task is stored so WaitForEngineTaskExit can wait on it; the same token goes to
            // the runner and the engine core.
            _engineTask = ZhubaoEngineStaRunner.RunAsync(() => RunEngineCoreAsync(taskTab, token), token);
            await _engineTask.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as 已停止; other exceptions are unwrapped, logged and shown in
            // a dialog.
            UiLog("已停止");
        }
        catch (Exception ex)
        {
            var msg = UnwrapExceptionMessage(ex);
            UiLog("异常: " + msg);
            MessageBox.Show(owner, msg, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Cleanup order: clear run state, reset buttons, sync savvy flags and snapshot the UI
            // into _slot on the UI thread, then flush on a pool thread so the disk write does not
            // block the UI.
            _runPaused = false;
            _engineTask = null;
            _cts?.Dispose();
            _cts = null;
            RunOnUi(() => SetCaptureRunningUi(false));
            RunOnUi(() =>
            {
                try
                {
                    // 任务完全结束后，将整组选区/任务/系统设置写入落盘，刷新保留设置时使用（原只存悟性，导致不同任务勾选丢失）
                    _captureTab.SyncSavvyFromSlot(_slot);
                    SaveUiToSettings();
                }
                catch (Exception ex)
                {
                    Logger.Write("[ZhubaoSlotPanel] 停止后同步界面失败: " + ex.Message);
                }

            });
            // The delegate is copied to a local so the pool-thread closure captures a fixed
            // reference.
            var flush = _flushPersistSettings;
            if (flush != null)
                _ = Task.Run(() =>
                {
                    try
                    {
                        flush();
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("[ZhubaoSlotPanel] 停止后保存配置失败: " + ex.Message);
                    }
                });
        }
    }

    /// <summary>
    /// 先直接创建大漠对象；失败时若数据目录下有 dm.dll，则以管理员 regsvr32 注册后再试。
    /// </summary>
    private static dmsoft? CreateDmWithAutoRegister()
    {
        // First tries to create the COM object; if that fails and dm.dll exists in
        // AppPaths.DataRoot, it runs regsvr32 /s elevated via "runas", waits up to 10 s, and tries
        // once more, returning null instead of throwing.
        try
        {
            return new dmsoft();
        }
        catch (Exception)
        {
            try
            {
                var dllPath = Path.Combine(AppPaths.DataRoot, "dm.dll");
                if (File.Exists(dllPath))
                {
                    var psi = new ProcessStartInfo("regsvr32.exe")
                    {
                        Arguments = $"/s \"{dllPath}\"",
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden,
                    };
                    using var p = Process.Start(psi);
                    p?.WaitForExit(10000);
                }
            }
            catch
            {
                // admin may be required; continue anyway
            }

            try
            {
                return new dmsoft();
            }
            catch
            {
                return null;
            }
        }
    }

    private async Task RunEngineCoreAsync(int taskTab, CancellationToken token)
    {
        // Runs on the thread supplied by ZhubaoEngineStaRunner: create, register, bind, publish
        // _dm, build the session, then dispatch by task tab.
        dmsoft? dm = null;

        try
        {
            dm = CreateDmWithAutoRegister();
            if (dm == null)
                throw new InvalidOperationException("无法创建大漠对象。请确认已 regsvr32 注册 dm.dll，且本程序为 32 位 (x86)。");

            UiLog("插件加载成功");

            var regRet = dm.Reg("YOUR_DM_REG_CODE", "YOUR_DM_VER_CODE");
            // A registration result other than 1 is only logged; the run continues.
            if (regRet != 1)
            {
                UiLog("大漠注册返回 " + regRet + "（若异常请检查注册码）");
            }

            var bindRet = BindWindowToStoredHwnd(dm, _gameHwnd);
            // A bind failure throws, so StartAsync shows the message and resets the UI.
            if (bindRet != 1)
            {
                UiLog("绑定窗口失败（BindWindowEx）返回 " + bindRet);
                throw new InvalidOperationException("绑定窗口失败（BindWindowEx），返回值: " + bindRet);
            }

            // Published only after a successful bind, so the pause callbacks and teardown see a
            // bound object.
            _dm = dm;
            UiLog(taskTab == 0 ? "绑定成功，进入抓珍兽流程" : "绑定成功，进入日常/其它任务流程");

            // The log delegate mirrors UiLog but adds no timestamp.
            var ctx = new ZhubaoSession(
                dm,
                _gameHwnd,
                token,
                line =>
                {
                    if (IsDisposed)
                        return;
                    if (InvokeRequired)
                    {
                        try
                        {
                            BeginInvoke(new Action(() => _log(line)));
                        }
                        catch (ObjectDisposedException)
                        {
                            // ignore
                        }

                        return;
                    }

                    _log(line);
                },
                _contentRoot,
                _slot,
                () => _runPaused)
            {
                EnterPause = EngineEnterPause,
                LeavePause = EngineLeavePause,
                SavvyFlagsChanged = EngineNotifySavvyFlagsChanged,
                UiContext = _uiContext,
            };

            LicenseManager.EnsureActivated();

            if (taskTab == 0)
            {
                await ZhubaoEngine.RunMainAsync(ctx).ConfigureAwait(false);
            }
            else if (taskTab == 1)
            {
                // 滚号模式：循环执行 日常 → 切换账号 → 日常，直到取消
                if (ctx.S.AutoRollEnabled)
                    ctx.S.CurrentAccountIndex = -1;

                bool firstRun = true;
                // The first pass logs into the first account only when rolling is on and accounts
                // exist; the loop ends on cancellation, a failed switch, or after one pass when
                // rolling is off or the list is empty.
                while (!token.IsCancellationRequested)
                {
                    // 首次运行：先登录第一个账号（从选区页开始）
                    if (firstRun && ctx.S.AutoRollEnabled && ctx.S.Accounts.Count > 0)
                    {
                        UiLog("滚号：首次运行，从选区页登录第一个账号…");
                        if (!await ZhubaoEngine.SwitchToNextAccountAsync(ctx).ConfigureAwait(false))
                        {
                            ctx.LogLine("滚号：首次登录失败，停止");
                            break;
                        }
                    }
                    else if (!firstRun)
                    {
                        UiLog("滚号：继续下一轮日常任务");
                    }
                    firstRun = false;

                    await ZhubaoEngine.RunDailyTasksAsync(ctx).ConfigureAwait(false);

                    if (!ctx.S.AutoRollEnabled || ctx.S.Accounts.Count == 0)
                        break;

                    ctx.LogLine("日常完成，准备滚号切换…");
                    if (!await ZhubaoEngine.SwitchToNextAccountAsync(ctx).ConfigureAwait(false))
                    {
                        ctx.LogLine("滚号切换失败，停止");
                        break;
                    }
                    ctx.LogLine("滚号完成，开始下一轮日常");
                }
            }
            else
            {
                await ZhubaoEngine.RunOtherTasksAsync(ctx).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown untouched so StartAsync reports 已停止; other errors are
            // logged here and rethrown for the dialog.
            throw;
        }
        catch (Exception ex)
        {
            UiLog("异常: " + UnwrapExceptionMessage(ex));
            throw;
        }
        finally
        {
            // Always unbinds and releases the local dm and clears _dm, so a later ReleaseDmIfAny
            // finds nothing to do.
            if (dm != null)
            {
                try
                {
                    dm.UnBindWindow();
                }
                catch (Exception ex)
                {
                    Logger.Write("[ZhubaoSlotPanel] 引擎结束 UnBindWindow: " + ex.Message);
                }

                try
                {
                    dm.ReleaseObj();
                }
                catch (Exception ex)
                {
                    Logger.Write("[ZhubaoSlotPanel] 引擎结束 ReleaseObj: " + ex.Message);
                }
            }

            _dm = null;
        }
    }

    private void Stop()
    {
        // Only cancels; the UI reset and saving happen in StartAsync's finally once the engine
        // task ends.
        _cts?.Cancel();
    }

    /// <summary>
    /// 用于显示的异常文案。注意：<see cref="AccessViolationException"/> 不是 AggregateException，
    /// 若不在此拆包，线程顶层常见为 TargetInvocationException 包 AccessViolation。
    /// </summary>
    private static string UnwrapExceptionMessage(Exception ex)
    {
        // Peels every TargetInvocationException layer, e.g. one wrapping an
        // AccessViolationException yields the access-violation text; COM errors show ErrorCode,
        // and anything else shows its own Message.
        while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
            ex = ex.InnerException;
        return ex switch
        {
            AccessViolationException =>
                "内存访问冲突（AccessViolationException），请尝试以管理员身份运行本程序，或重新绑定窗口、重启游戏。",
            NullReferenceException =>
                "空引用异常（NullReferenceException），某对象未正确初始化。",
            COMException c =>
                $"COM 组件异常，错误码: {c.ErrorCode}",
            _ => ex.Message
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    // 页签切换事件
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 【功能】页切换时触发，值 = 0 抓取提悟 / 值 = 1 日常任务 / 值 = 2 其他功能。
    /// </summary>
    public Action<int>? OnFunctionTabChanged { get; set; }
    /// <summary>引擎是否正在运行（供外部页签锁定判断使用）。</summary>
    public bool IsRunning => _cts != null;
    /// <summary>当前选中的功能页签索引（暴露给主窗口读取）。</summary>
    public int FunctionTabIndex => _slotTabs.SelectedIndex >= 0 ? _slotTabs.SelectedIndex : 0;

    private void OnActivateClick()
    {
        using var dlg = new ActivationForm();
        // The button is refreshed only when the dialog returns OK; the 5 s timer refreshes it
        // anyway.
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            RefreshActivationButtonState();
        }
    }

    /// <summary>账号管理按钮点击，弹出设置窗口</summary>
    private void OnAccountMgmtClick()
    {
        // The dialog works on the _slot.Accounts list passed to it; on OK only a save is queued,
        // without copying other UI state into _slot.
        using var settingsForm = new GunHaoSettingsForm(_slot.Accounts, _contentRoot);

        if (settingsForm.ShowDialog() == DialogResult.OK)
        {
            // 保存账号列表到配置文件
            _schedulePersistSettings?.Invoke();
        }
    }

    /// <summary>刷新「已绑定/绑定」按钮文本与提示（未绑定时窄宽能完整显示「绑定」）。</summary>
    private void RefreshBindButtonState()
    {
        // A zero or closed handle resets _gameHwnd to zero and restores the unbound text;
        // otherwise the handle value appears in the tooltip.
        if (!NativeWin.IsWindow(_gameHwnd))
        {
            _gameHwnd = IntPtr.Zero;
            _bindBtn.Text = "绑定";
            ZhubaoUiTheme.StyleSecondaryButton(_bindBtn);
            _bindBtn.ForeColor = ZhubaoUiTheme.TextPrimary;
            _toolTip.SetToolTip(_bindBtn, BindHintLong);
        }
        else
        {
            _bindBtn.Text = "已绑定";
            ZhubaoUiTheme.StyleSecondaryButton(_bindBtn);
            _bindBtn.ForeColor = ZhubaoUiTheme.Success;
            _toolTip.SetToolTip(_bindBtn, $"当前 HWND {_gameHwnd.ToInt64()}。再次点击「绑定」可重新捕获前台窗口。");
        }
    }

    /// <summary>刷新标题栏激活按钮：紧凑文案；附带悬浮提示完整信息。</summary>
    private void RefreshActivationButtonState()
    {
        var expiryInfo = LicenseManager.GetExpiryDisplay();
        // Shortens the expiry text for the narrow button; any other value drops the "剩余 " prefix,
        // so "剩余 X" shows as "X".
        _activateBtn.Text = expiryInfo switch
        {
            "未激活" => "激活",
            "永久" => "永久",
            "已过期" => "过期",
            _ => expiryInfo.Replace("剩余 ", ""),
        };

        // Text colour and tooltip follow IsActivated, independently of the text chosen above.
        if (LicenseManager.IsActivated())
        {
            _activateBtn.ForeColor = ZhubaoUiTheme.Success;
            _toolTip.SetToolTip(_activateBtn, "已激活，点击可管理／延长");
        }
        else
        {
            _activateBtn.ForeColor = ZhubaoUiTheme.TextPrimary;
            _toolTip.SetToolTip(_activateBtn, "点击输入卡密激活");
        }
    }
}
