/*
 * The 日常任务 tab: seven task check boxes in the order the engine runs them (奇珍阁, 师门, 科举答题,
 * 跑商, 许愿, 经验副本, 轻松副本), a 滚号 check box and a 账号管理 button, laid out two per row in a
 * 2 × 5 grid that fits the slot panel's minimum tab page. LoadFromSettings fills the boxes while
 * _suppressChange is set, so only user edits reach the owner's change callback; PersistToSlot
 * copies them back. SetRunning locks every control during a run.
 */
namespace ZhuBaoTool;

/// <summary>Zhubao 第二子 Tab：日常任务勾选 + 滚号/账号管理。</summary>
internal sealed class ZhubaoDailyTasksTabPanel : UserControl
{
    private const int RowHeight = 27;
    private const int RowCount = 5;

    private readonly Action _onChanged;
    private readonly Action _onAccountMgmt;

    /// <summary>Set while LoadFromSettings assigns the boxes, so their events do not notify the owner.</summary>
    private bool _suppressChange;

    private readonly CheckBox _qizhenGe = new() { Text = "奇珍阁" };
    private readonly CheckBox _shimen = new() { Text = "师门" };
    private readonly CheckBox _keju = new() { Text = "科举答题" };
    private readonly CheckBox _paoshang = new() { Text = "跑商" };
    private readonly CheckBox _xuyuan = new() { Text = "许愿" };
    private readonly CheckBox _jingyanFuben = new() { Text = "经验副本" };
    private readonly CheckBox _qingsongFuben = new() { Text = "轻松副本" };
    private readonly CheckBox _autoRoll = new() { Text = "滚号" };
    private readonly Button _accountMgmtBtn = new() { Text = "账号管理" };

    public ZhubaoDailyTasksTabPanel(Action onChanged, Action onAccountMgmt)
    {
        _onChanged = onChanged;
        _onAccountMgmt = onAccountMgmt;
        BackColor = ZhubaoUiTheme.Bg;
        Dock = DockStyle.Fill;
        Font = ZhubaoUiTheme.UiFont(9f, FontStyle.Regular);
        BuildUi();
    }

    /// <summary>科举答题是否勾选（周日禁止开始）。</summary>
    public bool IsDailyKejuChecked => _keju.Checked;

    /// <summary>许愿是否勾选（8 点前禁止开始）。</summary>
    public bool IsDailyXuyuanChecked => _xuyuan.Checked;

    private void BuildUi()
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = RowHeight * RowCount + 2,
            ColumnCount = 2,
            RowCount = RowCount,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            BackColor = ZhubaoUiTheme.Bg,
            Margin = Padding.Empty,
            Padding = new Padding(6, 2, 2, 0),
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        for (var i = 0; i < RowCount; i++)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));

        // Engine order, read left to right, top to bottom.
        var tasks = new[] { _qizhenGe, _shimen, _keju, _paoshang, _xuyuan, _jingyanFuben, _qingsongFuben };
        for (var i = 0; i < tasks.Length; i++)
        {
            StyleCheck(tasks[i]);
            tasks[i].TabIndex = i;
            grid.Controls.Add(tasks[i], i % 2, i / 2);
        }

        StyleCheck(_autoRoll);
        _autoRoll.ForeColor = ZhubaoUiTheme.Success;
        _autoRoll.TabIndex = tasks.Length;
        grid.Controls.Add(_autoRoll, 0, RowCount - 1);

        _accountMgmtBtn.AutoSize = false;
        // 26 px: with shorter buttons Mono drops the caption of a 9 pt CJK font.
        _accountMgmtBtn.Size = new Size(76, 26);
        _accountMgmtBtn.Margin = Padding.Empty;
        _accountMgmtBtn.Anchor = AnchorStyles.Left;
        _accountMgmtBtn.Font = ZhubaoUiTheme.UiFont(9f);
        _accountMgmtBtn.Cursor = Cursors.Hand;
        _accountMgmtBtn.TabIndex = tasks.Length + 1;
        ZhubaoUiTheme.StyleSecondaryButton(_accountMgmtBtn);
        _accountMgmtBtn.Click += (_, _) => _onAccountMgmt();
        grid.Controls.Add(_accountMgmtBtn, 1, RowCount - 1);

        Controls.Add(grid);
    }

    /// <summary>Shared look and change hook for every check box on this tab.</summary>
    private void StyleCheck(CheckBox c)
    {
        c.AutoSize = true;
        c.Anchor = AnchorStyles.Left;
        c.Margin = Padding.Empty;
        c.Font = Font;
        c.ForeColor = ZhubaoUiTheme.TextPrimary;
        c.BackColor = Color.Transparent;
        c.Cursor = Cursors.Hand;
        c.CheckedChanged += (_, _) =>
        {
            if (!_suppressChange)
                _onChanged();
        };
    }

    /// <summary>从 Slot 载入勾选（不触发变更回调）。</summary>
    public void LoadFromSettings(ZhubaoSlotSettings slot)
    {
        _suppressChange = true;
        try
        {
            _qizhenGe.Checked = slot.DailyQizhenGe;
            _shimen.Checked = slot.DailyShimen;
            _keju.Checked = slot.DailyKeju;
            _paoshang.Checked = slot.DailyPaoshang;
            _xuyuan.Checked = slot.DailyXuyuan;
            _jingyanFuben.Checked = slot.DailyJingyanFuben;
            _qingsongFuben.Checked = slot.DailyQingsongFuben;
            _autoRoll.Checked = slot.AutoRollEnabled;
        }
        finally
        {
            _suppressChange = false;
        }
    }

    /// <summary>把勾选写回 Slot。</summary>
    public void PersistToSlot(ZhubaoSlotSettings slot)
    {
        slot.DailyQizhenGe = _qizhenGe.Checked;
        slot.DailyShimen = _shimen.Checked;
        slot.DailyKeju = _keju.Checked;
        slot.DailyPaoshang = _paoshang.Checked;
        slot.DailyXuyuan = _xuyuan.Checked;
        slot.DailyJingyanFuben = _jingyanFuben.Checked;
        slot.DailyQingsongFuben = _qingsongFuben.Checked;
        slot.AutoRollEnabled = _autoRoll.Checked;
    }

    /// <summary>运行中锁定所有勾选与账号管理按钮。</summary>
    public void SetRunning(bool running)
    {
        foreach (var c in new[] { _qizhenGe, _shimen, _keju, _paoshang, _xuyuan, _jingyanFuben, _qingsongFuben, _autoRoll })
            c.Enabled = !running;
        _accountMgmtBtn.Enabled = !running;
    }
}
