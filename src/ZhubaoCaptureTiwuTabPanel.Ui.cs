/*
 * Builds a Windows Forms tab with map and fixed-point dropdowns, X/Y coordinate boxes, two
 * mutually exclusive insight checkboxes, and an idle-shout toggle with an interval box, laid out
 * in a five-row grid by ZhubaoSlotUiLayout. LoadFromSettings fills the controls from a
 * ZhubaoSlotSettings while _suppressChange is set, so those programmatic edits do not reach the
 * owner's callback. PersistToSlot writes the controls back with clamping. User edits go through
 * NotifySettingsChanged to the callback. Picking a map rebuilds the point list from
 * ZhubaoFixedPoints and clears the coordinates, picking a point fills them, and SetRunning locks
 * the fields during a run.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZhuBaoTool;

/// <summary>Zhubao 第一子 Tab：抓捕地图、固定点位、抓捕坐标。</summary>
internal sealed class ZhubaoCaptureTiwuTabPanel : UserControl
{
    /// <summary>
    /// Bounds in seconds for the idle-shout interval. LoadFromSettings and
    /// ParseCaptureIdleShoutInterval both clamp into this range, so 100 becomes 360 and 100000
    /// becomes 86400.
    /// </summary>
    private const int CaptureIdleShoutMin = 360;
    private const int CaptureIdleShoutMax = 86400;

    // 地图/固定点 ComboBox 最大宽度常量
    private const int ZhubaoTiWuComboMaxMapW = 148;
    private const int ZhubaoTiWuComboMaxPointW = 150;
    /// <summary>
    /// Always item 0 of the point list. RebuildPointCombo re-adds it first, and selecting index 0
    /// clears the coordinate boxes instead of filling them.
    /// </summary>
    private const string ZhubaoTiWuCustomPointLabel = "自定义";

    /// <summary>
    /// Pixels added to measured text width to leave room for the dropdown arrow and borders when
    /// sizing combos.
    /// </summary>
    private const int ZhubaoTiWuComboChromeWidth = 32;
    /// <summary>
    /// Both adjustments are zero, so ZhubaoTiWuMapPointComboHeight returns 26.
    /// </summary>
    private const int ZhubaoTiWuMapPointComboHeightShrink = 0;
    private const int ZhubaoTiWuMapPointComboHeightExtra = 0;

    /// <summary>
    /// Invoked with ?. so a null callback is tolerated.
    /// </summary>
    private readonly Action _onSettingsChanged;
    private readonly ToolTip _toolTip;

    /// <summary>
    /// Set while LoadFromSettings assigns controls, so their change events neither notify the owner
    /// nor let OnMapChanged clear the coordinates.
    /// </summary>
    private bool _suppressChange;

    private readonly ComboBox _mapCombo = new ComboBox(){ DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _pointCombo = new ComboBox(){ DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _coordX = new TextBox();
    private readonly TextBox _coordY = new TextBox();
    private readonly CheckBox _savvy9 = new CheckBox();
    private readonly CheckBox _savvy4 = new CheckBox();
    /// <summary>
    /// Shows text only while _savvy9 is checked and is emptied otherwise.
    /// </summary>
    private readonly Label _savvy9Hint = new Label();
    private readonly CheckBox _captureIdleShout = new CheckBox();
    private readonly TextBox _captureIdleShoutInterval = new TextBox();

    /// <summary>
    /// Theme and font are set before BuildUi because combo widths are measured with this control's
    /// Font.
    /// </summary>
    public ZhubaoCaptureTiwuTabPanel(Action onSettingsChanged, ToolTip toolTip)
    {
        _onSettingsChanged = onSettingsChanged;
        _toolTip = toolTip;
        BackColor = ZhubaoUiTheme.Bg;
        Dock = DockStyle.Fill;
        Font = ZhubaoUiTheme.UiFont(9f, FontStyle.Regular);
        BuildUi();
    }

    private void BuildUi()
    {
        var root = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = ZhubaoUiTheme.Bg };

        // Five rows, matching rows 0 to 4 filled below.
        var grid = ZhubaoSlotUiLayout.CreateCaptureTiwuFormGrid(5, 30f);

        _mapCombo.Items.Add("玄武岛");
        _mapCombo.Items.Add("圣兽山");
        ConfigureZhubaoTiwuFormCombo(_mapCombo, MeasureZhubaoTiwuComboMinWidth(
            _mapCombo, 60, ZhubaoTiWuComboMaxMapW));
        _mapCombo.SelectedIndexChanged += (_, _) => OnMapChanged();

        // Until a map is chosen, only the custom entry exists. RebuildPointCombo, called from
        // LoadFromSettings or OnMapChanged, adds the map's fixed points.
        _pointCombo.Items.Add(ZhubaoTiWuCustomPointLabel);
        ConfigureZhubaoTiwuFormCombo(_pointCombo, MeasureZhubaoTiwuComboMinWidth(
            _pointCombo, 90, ZhubaoTiWuComboMaxPointW));
        // Choosing a point rewrites the coordinate boxes. Their TextChanged handlers also notify,
        // so one selection can raise the callback more than once.
        _pointCombo.SelectedIndexChanged += (_, _) =>
        {
            ApplyFixedPointCoords();
            NotifySettingsChanged();
        };

        var xLbl = new Label { Text = "X" };
        var yLbl = new Label { Text = "Y" };
        var coordRow = ZhubaoSlotUiLayout.CreateCaptureCoordRow(Font, 26, xLbl, _coordX, yLbl, _coordY);

        _coordX.TextChanged += (_, _) => NotifySettingsChanged();
        _coordY.TextChanged += (_, _) => NotifySettingsChanged();

        var savvy4Host = ZhubaoSlotUiLayout.CreateZhubaoTiwuInlineCheckWithLabel(_savvy4, "已悟4", 26, 48, Font);
        // Both checkboxes share one handler that unchecks the other, so at most one of them stays
        // checked.
        _savvy4.CheckedChanged += SyncSavvyCheckboxes;

        var savvy9Host = ZhubaoSlotUiLayout.CreateZhubaoTiwuInlineCheckWithLabel(_savvy9, "已悟9", 26, 48, Font);
        _savvy9.CheckedChanged += SyncSavvyCheckboxes;
        _toolTip?.SetToolTip(_savvy9, "勾选后流程按「悟性已满 9」处理（与仅改勾选一致，多见于已顶满情形）。");

        _savvy9Hint.Font = ZhubaoUiTheme.UiFont(9f, FontStyle.Regular);
        _savvy9Hint.BackColor = Color.Transparent;
        ZhubaoUiTheme.StyleLabel(_savvy9Hint, large: false);
        _savvy9Hint.TextAlign = ContentAlignment.MiddleLeft;
        _savvy9Hint.ForeColor = Color.FromArgb(204, 0, 0);
        var savvy9HintHost = ZhubaoSlotUiLayout.CreateSavvy9HintHost(_savvy9Hint, 26);

        var savvyInlineRow = ZhubaoSlotUiLayout.CreateZhubaoTiwuInlineTable(26,
            new Control[] { savvy4Host, savvy9Host, savvy9HintHost },
            new[] { 0, 0, savvy9HintHost.Width });

        var idleShoutLineHost = ZhubaoSlotUiLayout.CreateZhubaoTiwuInlineCheckWithLabel(_captureIdleShout, "间隔秒", 26, 48, Font);
        _captureIdleShout.CheckedChanged += OnCaptureIdleShoutFieldChanged;
        _toolTip?.SetToolTip(_captureIdleShout, "勾选后：到达并开启自动攻击后立即重发聊天栏上一条；\r\n关背包继续等成年珍兽期间按间隔再发；\r\n不勾选则不喊话。");
        // Also puts the tooltip on the host's second child when one exists. The count check keeps
        // a single-child host from being indexed out of range.
        if (idleShoutLineHost.Controls.Count > 1)
        {
            _toolTip?.SetToolTip(idleShoutLineHost.Controls[1], "勾选后：到达并开启自动攻击后立即重发聊天栏上一条；\r\n关背包继续等成年珍兽期间按间隔再发；\r\n不勾选则不喊话。");
        }

        _captureIdleShoutInterval.TextChanged += OnCaptureIdleShoutFieldChanged;
        var idleShoutIntervalRow = ZhubaoSlotUiLayout.CreateCaptureShoutIntervalRow(idleShoutLineHost,
            _captureIdleShoutInterval, Font, 26);

        // 行0：已悟4 + 已悟9 + 提示（全宽，一行）
        ZhubaoSlotUiLayout.AddFormGridCell(grid, savvyInlineRow, 0, 0);
        // Spans both columns so the inline row is not confined to the label column.
        grid.SetColumnSpan(savvyInlineRow, 2);

        // 行1：抓捕地图
        ZhubaoSlotUiLayout.AddFormGridCell(grid, ZhubaoSlotUiLayout.CreateCaptureTiwuFormRowLabel("抓捕地图:", Font, false), 0, 1);
        _mapCombo.Margin = new Padding(0, 2, 0, 0);
        _mapCombo.Anchor = AnchorStyles.Left;
        grid.Controls.Add(_mapCombo, 1, 1);

        // 行2：固定点位（和地图下拉类似）
        ZhubaoSlotUiLayout.AddFormGridCell(grid, ZhubaoSlotUiLayout.CreateCaptureTiwuFormRowLabel("固定点位:", Font, false), 0, 2);
        _pointCombo.Margin = new Padding(0, 2, 0, 0);
        _pointCombo.Anchor = AnchorStyles.Left;
        grid.Controls.Add(_pointCombo, 1, 2);

        // 行3：抓捕坐标
        ZhubaoSlotUiLayout.AddFormGridCell(grid, ZhubaoSlotUiLayout.CreateCaptureTiwuFormRowLabel("抓捕坐标:", Font, false), 0, 3);
        coordRow.Margin = new Padding(0, 2, 0, 0);
        coordRow.Anchor = AnchorStyles.Left;
        grid.Controls.Add(coordRow, 1, 3);

        // 行4：空闲喊话
        ZhubaoSlotUiLayout.AddFormGridCell(grid, ZhubaoSlotUiLayout.CreateCaptureTiwuFormRowLabel("空闲喊话", Font, false), 0, 4);
        idleShoutIntervalRow.Margin = new Padding(0, 2, 0, 0);
        idleShoutIntervalRow.Anchor = AnchorStyles.Left;
        grid.Controls.Add(idleShoutIntervalRow, 1, 4);

        // Tab order runs map, point, coordinates, then checkboxes, which differs from the visual
        // order where the insight row is on top.
        _mapCombo.TabIndex = 0;
        _pointCombo.TabIndex = 1;
        _coordX.TabIndex = 2;
        _coordY.TabIndex = 3;
        _savvy4.TabIndex = 4;
        _savvy9.TabIndex = 5;
        _captureIdleShout.TabIndex = 6;
        _captureIdleShoutInterval.TabIndex = 7;

        root.Controls.Add(grid);
        Controls.Add(root);
    }

    public void LoadFromSettings(ZhubaoSlotSettings slot)
    {
        _suppressChange = true;
        try
        {
            // _mapCombo holds only indices 0 and 1, so anything else falls back to 0.
            var mapIndex = slot.MapIndex >= 0 && slot.MapIndex <= 1 ? slot.MapIndex : 0;
            // With _suppressChange set, OnMapChanged returns early here, so the point list is
            // rebuilt explicitly next and the saved coordinates are not cleared.
            _mapCombo.SelectedIndex = mapIndex;
            RebuildPointCombo();
            // Largest accepted point index for each map. Out-of-range values fall back to 0, the
            // custom entry.
            var maxPoint = ZhubaoFixedPoints.GetSlotCount(mapIndex);
            var pi = slot.FixedPointIndex;
            if (pi < 0 || pi > maxPoint)
            {
                pi = 0;
            }

            // This fires the point handler, which fills coordinates from the fixed point. The
            // saved values assigned next then overwrite them.
            _pointCombo.SelectedIndex = pi;

            if (!string.IsNullOrWhiteSpace(slot.CoordX))
            {
                _coordX.Text = slot.CoordX.Trim();
            }
            else
            {
                _coordX.Text = "";
            }

            if (!string.IsNullOrWhiteSpace(slot.CoordY))
            {
                _coordY.Text = slot.CoordY.Trim();
            }
            else
            {
                _coordY.Text = "";
            }
            // Each assignment can raise SyncSavvyCheckboxes. If both are true in the slot, setting
            // _savvy4 second unchecks _savvy9.
            _savvy9.Checked = slot.Savvy9;
            _savvy4.Checked = slot.Savvy4;
            // Refreshed explicitly because CheckedChanged does not fire when a value is unchanged.
            RefreshSavvy9Hint();
            _captureIdleShout.Checked = slot.CaptureIdleShoutEnabled;
            var si = slot.CaptureIdleShoutIntervalSec;
            // A non-positive stored interval becomes 333, which the minimum check then raises to
            // 360. For example, 0 becomes 333 then 360, 500 stays 500, and 90000 becomes 86400.
            if (si <= 0)
            {
                si = 333;
            }
            if (si < CaptureIdleShoutMin)
            {
                si = CaptureIdleShoutMin;
            }
            if (si > CaptureIdleShoutMax)
            {
                si = CaptureIdleShoutMax;
            }
            _captureIdleShoutInterval.Text = si.ToString();
            // Always uses running: false, so the box follows the checkbox until SetRunning is
            // applied again.
            RefreshIdleShoutIntervalState(running: false);
        }
        finally
        {
            _suppressChange = false;
        }
    }

    public void PersistToSlot(ZhubaoSlotSettings slot)
    {
        // Same 0 to 1 range as LoadFromSettings, so no selection is stored as map 0.
        slot.MapIndex = _mapCombo.SelectedIndex >= 0 && _mapCombo.SelectedIndex <= 1 ? _mapCombo.SelectedIndex : 0;
        slot.FixedPointIndex = _pointCombo.SelectedIndex >= 0 ? _pointCombo.SelectedIndex : 0;
        slot.CoordX = _coordX.Text.Trim();
        slot.CoordY = _coordY.Text.Trim();
        slot.Savvy9 = _savvy9.Checked;
        slot.Savvy4 = _savvy4.Checked;
        slot.CaptureIdleShoutEnabled = _captureIdleShout.Checked;
        // The slot's previous interval is the fallback for unparseable text, replaced by 333 when
        // below 1.
        var fallback = slot.CaptureIdleShoutIntervalSec;
        if (fallback < 1)
        {
            fallback = 333;
        }
        // A parsed value under the minimum shows a message and rewrites the box to 360 before
        // parsing. That TextChanged raises the settings callback again.
        if (int.TryParse(_captureIdleShoutInterval.Text.Trim(), out var intervalRaw) && intervalRaw < CaptureIdleShoutMin)
        {
            MessageBox.Show($"抓宠空闲喊话间隔不能低于{CaptureIdleShoutMin}秒（{CaptureIdleShoutMin / 60}分钟），已自动调整为{CaptureIdleShoutMin}秒。", "Toolkit");
            _captureIdleShoutInterval.Text = CaptureIdleShoutMin.ToString();
        }
        // Values above the maximum are clamped without a message, so 100000 becomes 86400. Text
        // that is not an integer yields the fallback, clamped the same way (333 becomes 360).
        slot.CaptureIdleShoutIntervalSec = ParseCaptureIdleShoutInterval(_captureIdleShoutInterval.Text, fallback);
    }

    /// <summary>校验后写回框内规范化文本。</summary>
    public void ApplyNormalizedFields(ZhubaoSlotSettings slot)
    {
        // Writes only when different, so an already-normalized box raises no TextChanged and no
        // further callback.
        var si = slot.CaptureIdleShoutIntervalSec.ToString();
        if (_captureIdleShoutInterval.Text != si)
        {
            _captureIdleShoutInterval.Text = si;
        }
    }

    /// <summary>以 <see cref="ZhubaoSlotSettings"/> 为准更新「已悟4」「已悟9」双选项。</summary>
    public void SyncSavvyFromSlot(ZhubaoSlotSettings slot)
    {
        // Runs without _suppressChange, so changed values raise the settings callback through
        // SyncSavvyCheckboxes.
        _savvy9.Checked = slot.Savvy9;
        _savvy4.Checked = slot.Savvy4;
        RefreshSavvy9Hint();
    }

    /// <summary>运行中只读控件。</summary>
    public void SetRunning(bool running)
    {
        _mapCombo.Enabled = !running;
        _pointCombo.Enabled = !running;
        _coordX.ReadOnly = running;
        _coordY.ReadOnly = running;
        _savvy9.Enabled = !running;
        _savvy4.Enabled = !running;
        _captureIdleShout.Enabled = !running;
        RefreshIdleShoutIntervalState(running);
        // The hint is refreshed only when leaving the running state.
        if (!running)
        {
            RefreshSavvy9Hint();
        }
    }

    private void NotifySettingsChanged()
    {
        if (_suppressChange)
        {
            return;
        }

        _onSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Shared by the checkbox and the interval box. Toggling the checkbox switches the box between
    /// editable and read-only.
    /// </summary>
    private void OnCaptureIdleShoutFieldChanged(object? sender, EventArgs e)
    {
        RefreshIdleShoutIntervalState(running: false);
        NotifySettingsChanged();
    }

    private void RefreshIdleShoutIntervalState(bool running)
    {
        // During a run the box stays enabled but read-only, whatever the checkbox state.
        if (running)
        {
            _captureIdleShoutInterval.ReadOnly = true;
            _captureIdleShoutInterval.Enabled = true;
            return;
        }

        // 间隔输入框始终启用，仅按勾选切换只读
        _captureIdleShoutInterval.Enabled = true;
        _captureIdleShoutInterval.ReadOnly = !_captureIdleShout.Checked;
    }

    private void OnMapChanged()
    {
        if (_suppressChange)
        {
            return;
        }

        RebuildPointCombo();
        // Items always holds at least the custom entry. Selecting index 0 after the rebuild reset
        // fires ApplyFixedPointCoords, which clears the coordinates.
        if (_pointCombo.Items.Count > 0)
        {
            _pointCombo.SelectedIndex = 0;
        }

        _coordX.Text = "";
        _coordY.Text = "";
        NotifySettingsChanged();
    }

    /// <summary>
    /// The sender decides which box wins. Unchecking the other box runs this handler again for it,
    /// so the callback can fire twice.
    /// </summary>
    private void SyncSavvyCheckboxes(object? sender, EventArgs e)
    {
        if (sender == _savvy9 && _savvy9.Checked)
        {
            _savvy4.Checked = false;
        }

        if (sender == _savvy4 && _savvy4.Checked)
        {
            _savvy9.Checked = false;
        }

        RefreshSavvy9Hint();
        NotifySettingsChanged();
    }

    private void RefreshSavvy9Hint()
    {
        _savvy9Hint.Text = _savvy9.Checked ? "恭喜！" : "";
    }

    private void RebuildPointCombo()
    {
        // Clearing resets SelectedIndex to -1, so callers set the selection afterwards.
        _pointCombo.Items.Clear();
        _pointCombo.Items.Add(ZhubaoTiWuCustomPointLabel);

        // No selection is treated as map 0.
        var mapIdx = _mapCombo.SelectedIndex < 0 ? 0 : _mapCombo.SelectedIndex;
        var count = ZhubaoFixedPoints.GetSlotCount(mapIdx);
        // Fixed points start at 1, so a combo index equals the slot number passed to
        // ZhubaoFixedPoints, with 0 left for the custom entry.
        for (var i = 1; i <= count; i++)
        {
            _pointCombo.Items.Add(ZhubaoFixedPoints.GetDisplayName(mapIdx, i));
        }

        var minMap = MeasureZhubaoTiwuComboMinWidth(_mapCombo, 60, ZhubaoTiWuComboMaxMapW);
        var minPt = MeasureZhubaoTiwuComboMinWidth(_pointCombo, 58, ZhubaoTiWuComboMaxPointW);
        var dropW = minPt;
        foreach (var obj in _pointCombo.Items)
        {
            var t = obj as string ?? "";
            // Each item's need is its text width plus chrome plus 12 px.
            var w = TextRenderer.MeasureText(t, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width + ZhubaoTiWuComboChromeWidth + 12;
            if (w > dropW)
            {
                dropW = w;
            }
        }

        // The open list is at least the map combo's width and at most 178 (the larger maximum,
        // 150, plus 28). A 200 px need is cut to 178, while the closed combos keep their capped
        // widths.
        dropW = Math.Max(minMap, Math.Min(dropW, Math.Max(ZhubaoTiWuComboMaxMapW, ZhubaoTiWuComboMaxPointW) + 28));
        _mapCombo.Size = new Size(minMap, _mapCombo.Height);
        _pointCombo.Size = new Size(minPt, _pointCombo.Height);
        _pointCombo.DropDownWidth = dropW;
    }

    private void ApplyFixedPointCoords()
    {
        if (_pointCombo.SelectedIndex < 0 || _mapCombo.SelectedIndex < 0)
        {
            return;
        }

        if (_pointCombo.SelectedIndex == 0)
        {
            _coordX.Text = "";
            _coordY.Text = "";
            return;
        }

        var mapIdx = _mapCombo.SelectedIndex;
        var slot = _pointCombo.SelectedIndex;
        // Expected as "x,y". For example, " 120 , 45 " gives X "120" and Y "45".
        var raw = ZhubaoFixedPoints.GetCoordString(mapIdx, slot);
        if (string.IsNullOrEmpty(raw))
        {
            return;
        }

        var comma = raw.IndexOf(',');
        // A missing comma, or one at either end, leaves the boxes unchanged.
        if (comma <= 0 || comma >= raw.Length - 1)
        {
            return;
        }

        _coordX.Text = raw[..comma].Trim();
        _coordY.Text = raw[(comma + 1)..].Trim();
    }

    private static int ZhubaoTiWuMapPointComboHeight()
    {
        // Never below 12. With both adjustments at zero, it returns 26.
        return Math.Max(12, 26 - ZhubaoTiWuMapPointComboHeightShrink + ZhubaoTiWuMapPointComboHeightExtra);
    }

    private int MeasureZhubaoTiwuComboMinWidth(ComboBox combo, int minDisplayW, int maxDisplayW)
    {
        var maxItem = 0;
        foreach (var obj in combo.Items)
        {
            // Null or empty items are skipped and do not affect the width.
            var t = obj?.ToString() ?? "";
            if (t.Length == 0)
            {
                continue;
            }

            var w = TextRenderer.MeasureText(t, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
            if (w > maxItem)
            {
                maxItem = w;
            }
        }

        // Text width plus 32 chrome, kept between the minimum and maximum. With minimum 60 and
        // maximum 148, 80 px text gives 112, and 130 px text gives 162, capped to 148.
        return Math.Min(maxDisplayW, Math.Max(minDisplayW, maxItem + ZhubaoTiWuComboChromeWidth));
    }

    private void ConfigureZhubaoTiwuFormCombo(ComboBox c, int width)
    {
        var h = ZhubaoTiWuMapPointComboHeight();
        c.Font = Font;
        c.DropDownStyle = ComboBoxStyle.DropDownList;
        c.FlatStyle = FlatStyle.Flat;
        c.IntegralHeight = false;
        c.Size = new Size(width, h);
        c.Margin = Padding.Empty;
        c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        ZhubaoSlotUiLayout.StyleTiwuMapPointCombo(c);

        // Owner drawing paints item text with TextRenderer in the combo's ForeColor. ItemHeight is
        // derived from the font because OwnerDrawFixed gives every item the same height.
        c.DrawMode = DrawMode.OwnerDrawFixed;
        c.ItemHeight = c.Font.Height + 2;
        c.DrawItem += (_, e) =>
        {
            e.DrawBackground();
            // Index -1 occurs when nothing is selected, so only the background is painted.
            if (e.Index < 0)
            {
                return;
            }

            var text = c.Items[e.Index]?.ToString() ?? "";
            TextRenderer.DrawText(e.Graphics, text, c.Font, e.Bounds, c.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus)
            {
                e.DrawFocusRectangle();
            }
        };
    }

    private static int ParseCaptureIdleShoutInterval(string text, int fallback)
    {
        // Text that is not an integer uses the fallback. Either value is clamped into 360 to
        // 86400, so "10" becomes 360.
        if (!int.TryParse(text.Trim(), out var v))
        {
            v = fallback;
        }

        if (v < CaptureIdleShoutMin)
        {
            v = CaptureIdleShoutMin;
        }
        if (v > CaptureIdleShoutMax)
        {
            v = CaptureIdleShoutMax;
        }

        return v;
    }
}
