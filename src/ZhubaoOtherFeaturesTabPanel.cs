/*
 * The 其他功能 tab: four radio buttons choose the one mode RunOtherTasksAsync runs (0 朝廷援助跳过,
 * 1 快速购买, 2 刷煞星, 3 自动喊话; none checked is stored as -1), with a purchase-count box beside
 * 快速购买 and an interval box (seconds) beside 自动喊话. Each box is enabled only while idle and
 * its mode is chosen. LoadFromSettings fills the controls while _suppressChange is set, so only
 * user edits reach the owner's change callback. PersistToSlot parses the boxes with silent
 * normalisation (count at least 1, interval clamped to 360–86400, unparsable text keeps the slot's
 * value), and ApplyNormalizedFields writes the normalised numbers back into the boxes.
 */
namespace ZhuBaoTool;

/// <summary>Zhubao 第三子 Tab：其他功能（单选模式 + 购买数量 / 喊话间隔）。</summary>
internal sealed class ZhubaoOtherFeaturesTabPanel : UserControl
{
    /// <summary>Same bounds the engine applies in ExecAutoShoutLoopAsync.</summary>
    private const int AutoShoutMin = 360;
    private const int AutoShoutMax = 86400;
    private const int QuickBuyMin = 1;
    /// <summary>Mode value stored when no radio button is checked.</summary>
    private const int NoMode = -1;
    private const int ModeQuickBuy = 1;
    private const int ModeAutoShout = 3;
    private const int RowHeight = 27;

    private readonly Action _onChanged;

    /// <summary>Set while LoadFromSettings assigns controls, so their events do not notify the owner.</summary>
    private bool _suppressChange;
    /// <summary>Last value given to SetRunning; mode changes refresh the boxes with it.</summary>
    private bool _running;

    private readonly RadioButton _courtSkip = new() { Text = "朝廷援助跳过" };
    private readonly RadioButton _quickBuy = new() { Text = "快速购买" };
    private readonly RadioButton _shaxing = new() { Text = "刷煞星" };
    private readonly RadioButton _autoShout = new() { Text = "自动喊话" };
    private readonly TextBox _quickBuyCount = new() { MaxLength = 6 };
    private readonly TextBox _autoShoutInterval = new() { MaxLength = 5 };

    /// <summary>Index in this array equals the mode value stored in DailyExclusiveMode.</summary>
    private readonly RadioButton[] _modeRadios;

    public ZhubaoOtherFeaturesTabPanel(Action onChanged)
    {
        _onChanged = onChanged;
        _modeRadios = new[] { _courtSkip, _quickBuy, _shaxing, _autoShout };
        BackColor = ZhubaoUiTheme.Bg;
        Dock = DockStyle.Fill;
        Font = ZhubaoUiTheme.UiFont(9f, FontStyle.Regular);
        BuildUi();
    }

    private void BuildUi()
    {
        // One row per mode.
        var rows = _modeRadios.Length;
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = RowHeight * rows + 2,
            ColumnCount = 3,
            RowCount = rows,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            BackColor = ZhubaoUiTheme.Bg,
            Margin = Padding.Empty,
            Padding = new Padding(6, 2, 2, 0),
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var i = 0; i < rows; i++)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));

        for (var i = 0; i < _modeRadios.Length; i++)
        {
            var r = _modeRadios[i];
            r.AutoSize = true;
            r.Anchor = AnchorStyles.Left;
            r.Margin = Padding.Empty;
            r.Font = Font;
            r.ForeColor = ZhubaoUiTheme.TextPrimary;
            r.BackColor = Color.Transparent;
            r.Cursor = Cursors.Hand;
            r.TabIndex = i * 2;
            r.CheckedChanged += OnModeCheckedChanged;
            grid.Controls.Add(r, 0, i);
        }
        // The longest caption may run past the radio column; nothing sits to its right.
        grid.SetColumnSpan(_courtSkip, 3);

        AddNumberField(grid, "数量", _quickBuyCount, ModeQuickBuy);
        AddNumberField(grid, "间隔秒", _autoShoutInterval, ModeAutoShout);

        Controls.Add(grid);
    }

    /// <summary>Adds a caption in column 1 and a themed number box in column 2 of the mode's row.</summary>
    private void AddNumberField(TableLayoutPanel grid, string caption, TextBox box, int row)
    {
        var label = new Label
        {
            Text = caption,
            AutoSize = false,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.MiddleRight,
            BackColor = Color.Transparent,
        };
        ZhubaoUiTheme.StyleLabel(label, large: false);
        label.Font = Font;
        grid.Controls.Add(label, 1, row);

        box.Font = Font;
        ZhubaoUiTheme.StyleTextBox(box);
        box.Width = 46;
        box.Margin = new Padding(2, 0, 0, 0);
        box.Anchor = AnchorStyles.Left;
        box.TabIndex = row * 2 + 1;
        box.TextChanged += (_, _) => NotifyChanged();
        grid.Controls.Add(box, 2, row);
    }

    /// <summary>从 Slot 载入模式与数值（不触发变更回调）。</summary>
    public void LoadFromSettings(ZhubaoSlotSettings slot)
    {
        _suppressChange = true;
        try
        {
            var mode = slot.DailyExclusiveMode;
            for (var i = 0; i < _modeRadios.Length; i++)
                _modeRadios[i].Checked = i == mode;
            _quickBuyCount.Text = Math.Max(QuickBuyMin, slot.DailyQuickBuyCount).ToString();
            _autoShoutInterval.Text = ClampInterval(slot.DailyAutoShoutIntervalSec).ToString();
        }
        finally
        {
            _suppressChange = false;
        }
    }

    /// <summary>把模式与数值写回 Slot（数量至少 1，间隔限制在 360–86400 秒）。</summary>
    public void PersistToSlot(ZhubaoSlotSettings slot)
    {
        slot.DailyExclusiveMode = SelectedMode();

        // Unparsable text keeps the slot's previous count, raised to 1 when it is below 1.
        slot.DailyQuickBuyCount = int.TryParse(_quickBuyCount.Text.Trim(), out var count)
            ? Math.Max(QuickBuyMin, count)
            : Math.Max(QuickBuyMin, slot.DailyQuickBuyCount);

        // Unparsable text keeps the previous interval; a number is clamped, so "10" becomes 360.
        if (int.TryParse(_autoShoutInterval.Text.Trim(), out var sec))
            slot.DailyAutoShoutIntervalSec = ClampInterval(sec);
    }

    /// <summary>校验后写回框内规范化文本（相同则不写，避免多余的变更通知）。</summary>
    public void ApplyNormalizedFields(ZhubaoSlotSettings slot)
    {
        var count = slot.DailyQuickBuyCount.ToString();
        if (_quickBuyCount.Text != count)
            _quickBuyCount.Text = count;

        var sec = slot.DailyAutoShoutIntervalSec.ToString();
        if (_autoShoutInterval.Text != sec)
            _autoShoutInterval.Text = sec;
    }

    /// <summary>运行中锁定模式单选与输入框。</summary>
    public void SetRunning(bool running)
    {
        _running = running;
        foreach (var r in _modeRadios)
            r.Enabled = !running;
        RefreshAuxiliaryEnabled(!running);
    }

    /// <summary>数量框仅在空闲且选「快速购买」时可用；间隔框仅在空闲且选「自动喊话」时可用。</summary>
    public void RefreshAuxiliaryEnabled(bool idle)
    {
        _quickBuyCount.Enabled = idle && _quickBuy.Checked;
        _autoShoutInterval.Enabled = idle && _autoShout.Checked;
    }

    /// <summary>
    /// Switching modes raises this for the radio that is cleared and the one that is checked; only
    /// the checked one acts, so one switch notifies the owner once.
    /// </summary>
    private void OnModeCheckedChanged(object? sender, EventArgs e)
    {
        if (sender is not RadioButton { Checked: true })
            return;
        RefreshAuxiliaryEnabled(!_running);
        NotifyChanged();
    }

    private void NotifyChanged()
    {
        if (!_suppressChange)
            _onChanged();
    }

    private int SelectedMode()
    {
        for (var i = 0; i < _modeRadios.Length; i++)
        {
            if (_modeRadios[i].Checked)
                return i;
        }

        return NoMode;
    }

    private static int ClampInterval(int sec) => Math.Min(AutoShoutMax, Math.Max(AutoShoutMin, sec));
}
