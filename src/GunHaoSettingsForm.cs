/*
 * Edits a caller-owned list of AccountInfo in a modal dialog, one table row per account, with
 * choices for the DaQu, QuFu and suffix combos read once from gunhao_data.json in the app
 * directory. The constructor loads that data, builds a RowTag of controls for each existing
 * account, then calls FullRebuild to lay every row out in a scrolling TableLayoutPanel. Adding or
 * deleting a row edits _rowTags and rebuilds the whole table. The controls live in the RowTag
 * objects, so typed values survive every rebuild. Only Save writes back, clearing the caller's
 * list and refilling it from the rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace ZhuBaoTool;

internal sealed class GunHaoSettingsForm : Form
{
    private static readonly Color BgColor = ZhubaoUiTheme.Bg;
    private static readonly Color SurfaceColor = ZhubaoUiTheme.Surface;
    private static readonly Color TextColor = ZhubaoUiTheme.TextPrimary;

    /// <summary>
    /// The caller's own list instance. SaveData clears and refills it in place, and Cancel leaves
    /// it untouched.
    /// </summary>
    private readonly List<AccountInfo> _accounts;
    private readonly TableLayoutPanel _rowsTable;
    private readonly Button _addBtn;
    /// <summary>
    /// One entry per visible account row, in display order; FullRebuild lays the rows out from this
    /// list.
    /// </summary>
    private readonly List<RowTag> _rowTags = new();
    private readonly List<string> _daQuList = new();
    /// <summary>
    /// Maps each DaQu name from the data file to its QuFu choices; GetQuFuList falls back to an
    /// empty list.
    /// </summary>
    private readonly Dictionary<string, List<string>> _quFuMap = new();
    private readonly List<string> _suffixList = new();

    /// <summary>
    /// Holds one row's controls so they can be detached and reattached by FullRebuild without
    /// losing their values.
    /// </summary>
    private sealed class RowTag
    {
        public ComboBox DaQu = null!;
        public ComboBox QuFu = null!;
        public TextBox Username = null!;
        public ComboBox Suffix = null!;
        public TextBox Password = null!;
        public ComboBox CharSlot = null!;
        public Button DeleteBtn = null!;
    }

    /// <summary>
    /// JSON shape of gunhao_data.json; property names are matched case-insensitively in
    /// LoadDataFiles.
    /// </summary>
    private sealed class GunhaoData
    {
        public List<DaQuEntry>? Regions { get; set; }
        public List<string>? Suffixes { get; set; }
    }

    private sealed class DaQuEntry
    {
        public string Name { get; set; } = "";
        public List<string>? Servers { get; set; }
    }

    public GunHaoSettingsForm(List<AccountInfo> accounts, string appDir)
    {
        _accounts = accounts;

        Text            = "滚号设置";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = false;
        MinimizeBox     = false;
        StartPosition   = FormStartPosition.CenterParent;
        ClientSize      = new Size(640, 400);
        BackColor       = BgColor;
        Font            = ZhubaoUiTheme.UiFont(9.5f);

        // Must run before any CreateTag call, since the combos copy _daQuList, _quFuMap and
        // _suffixList when they are built.
        LoadDataFiles(appDir);

        // ── 内容区域（可滚动，确保按钮可见）──
        var outer = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = Padding.Empty,
            BackColor = BgColor
        };

        // ── 内容区域 ──
        _rowsTable = new TableLayoutPanel
        {
            ColumnCount = 8,
            RowCount    = 1,
            Dock        = DockStyle.Top,
            Height      = 60,
            BackColor   = Color.Transparent,
            Padding     = new Padding(12, 6, 12, 4)
        };
        // Fixed widths for the six input columns and the delete button, with column 7 absorbing
        // leftover width. The delete column has no header label.
        _rowsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
        _rowsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
        _rowsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        _rowsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        _rowsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        _rowsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
        _rowsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
        _rowsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _rowsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));

        AddHeaderLabel("大区", 0);
        AddHeaderLabel("区服", 1);
        AddHeaderLabel("账号", 2);
        AddHeaderLabel("后缀", 3);
        AddHeaderLabel("密码", 4);
        AddHeaderLabel("角色", 5);

        // 创建已有行 + 添加按钮（先构建，再一次性挂载）
        foreach (var acc in accounts)
            _rowTags.Add(CreateTag(acc));

        _addBtn = new Button
        {
            Text      = "+ 添加账号",
            AutoSize  = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = SurfaceColor,
            ForeColor = TextColor,
            Cursor    = Cursors.Hand,
            Font      = ZhubaoUiTheme.UiFont(9f),
            Margin    = new Padding(0, 4, 0, 0),
        };
        _addBtn.FlatAppearance.BorderColor = ZhubaoUiTheme.Border;
        _addBtn.FlatAppearance.BorderSize  = 1;
        _addBtn.Click += (_, _) =>
        {
            _rowTags.Add(CreateTag(null));
            FullRebuild();   // 整体重建（含头部）
        };

        // 一次性挂载整张表（避免中间状态触发布局跳位）
        FullRebuild();

        // Inside outer, the table docks to the top and the warning label to the bottom.
        outer.Controls.Add(_rowsTable);

        // 警示文字
        var warningLabel = new Label
        {
            Text = "※ 使用滚号请将游戏客户端保持在大区选择页面（未登录）",
            ForeColor = Color.FromArgb(0xEE, 0x33, 0x33),
            BackColor = Color.Transparent,
            Font = ZhubaoUiTheme.UiFont(9f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Bottom,
            Height = 28
        };
        outer.Controls.Add(warningLabel);

        // outer is added before btnBar. Docking handles the last-added control first, so the bar
        // takes the bottom strip and outer fills what remains.
        Controls.Add(outer);

        // ── 按钮栏 ──
        var btnBar = new Panel { Height = 44, Dock = DockStyle.Bottom, BackColor = SurfaceColor, Padding = new Padding(8) };

        // Before docking, btnBar still has its default width. These x offsets therefore become
        // fixed gaps from its right edge, and the right anchor keeps them once the bar is docked.
        var okBtn = new Button
        {
            Text      = "保存",
            Size      = new Size(80, 30),
            Location  = new Point(btnBar.Width - 180, 7),
            Anchor    = AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0x10, 0x7C, 0x10),
            ForeColor = Color.White,
            Cursor    = Cursors.Hand
        };
        // Writes rows back to _accounts before closing, so the caller sees the new list only when
        // the result is OK.
        okBtn.Click += (_, _) => { SaveData(); DialogResult = DialogResult.OK; Close(); };

        var cancelBtn = new Button
        {
            Text      = "取消",
            Size      = new Size(80, 30),
            Location  = new Point(btnBar.Width - 90, 7),
            Anchor    = AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0x5C, 0x5C, 0x5C),
            ForeColor = Color.White,
            Cursor    = Cursors.Hand
        };
        cancelBtn.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        btnBar.Controls.Add(okBtn);
        btnBar.Controls.Add(cancelBtn);
        Controls.Add(btnBar);
    }

    private void AddHeaderLabel(string text, int col)
    {
        _rowsTable.Controls.Add(new Label
        {
            Text      = text,
            AutoSize  = false,
            Height    = 24,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = ZhubaoUiTheme.TextSecondary,
            BackColor = Color.Transparent,
            Font      = ZhubaoUiTheme.UiFont(9f),
            Margin    = new Padding(1, 0, 1, 0)
        }, col, 0);
    }

    private RowTag CreateTag(AccountInfo? acc)
    {
        var tag = new RowTag();

        // DropDownList combos only accept listed items, so a saved value missing from the data
        // file is added to its combo; it then shows as selected and Save writes it back.
        var daQuCombo = MakeCombo();
        daQuCombo.Items.AddRange(_daQuList.Cast<object>().ToArray());
        if (acc != null) SelectSaved(daQuCombo, acc.DaQu);
        tag.DaQu = daQuCombo;

        var quFuCombo = MakeCombo();
        var quFuList = GetQuFuList(acc?.DaQu ?? "");
        quFuCombo.Items.AddRange(quFuList.Cast<object>().ToArray());
        if (acc != null) SelectSaved(quFuCombo, acc.QuFu);

        // 大区变化时更新区服
        daQuCombo.SelectedIndexChanged += (_, _) =>
        {
            quFuCombo.Items.Clear();
            quFuCombo.Items.AddRange(GetQuFuList(daQuCombo.Text).Cast<object>().ToArray());
            // Clears the selection so a server from the previous DaQu is not kept with the new
            // one.
            quFuCombo.Text = "";
        };
        tag.QuFu = quFuCombo;

        var userBox = MakeTextBox();
        if (acc != null) userBox.Text = acc.Username;
        tag.Username = userBox;

        var suffixCombo = MakeCombo();
        suffixCombo.Items.AddRange(_suffixList.Cast<object>().ToArray());
        if (acc != null) SelectSaved(suffixCombo, acc.Suffix);
        tag.Suffix = suffixCombo;

        var pwBox = MakeTextBox();
        if (acc != null) pwBox.Text = acc.Password;
        tag.Password = pwBox;

        var charCombo = MakeCombo();
        charCombo.Items.AddRange(new[] { "1号", "2号", "3号" });
        // Maps the 1-based slot to an index, e.g. SelectedChar 2 selects "2号" (index 1). Values of
        // 0 or below clamp to the first slot.
        charCombo.SelectedIndex = acc != null ? Math.Max(0, acc.SelectedChar - 1) : 0;
        tag.CharSlot = charCombo;

        var delBtn = new Button
        {
            Text      = "×",
            Size      = new Size(24, 24),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(0xEE, 0xEE, 0xEE),
            ForeColor = Color.FromArgb(0xBB, 0x33, 0x33),
            Cursor    = Cursors.Hand,
            Font      = ZhubaoUiTheme.UiFont(11f, FontStyle.Bold),
            Margin    = new Padding(2, 0, 0, 0)
        };
        delBtn.FlatAppearance.BorderSize = 0;
        // The lambda captures this row's tag, so the click removes exactly its own row from
        // _rowTags before relayout.
        delBtn.Click += (_, _) => { _rowTags.Remove(tag); FullRebuild(); };
        tag.DeleteBtn = delBtn;

        return tag;
    }

    /// <summary>清表重建：保留行数据，重排控件</summary>
    private void FullRebuild()
    {
        // Clearing detaches the controls, but each row's controls stay referenced by its RowTag
        // and are reattached below. Header labels, filler panels and deleted rows' controls are
        // disposed first, so their window handles are released.
        var kept = _rowTags.SelectMany(t => new Control[] { t.DaQu, t.QuFu, t.Username, t.Suffix, t.Password, t.CharSlot, t.DeleteBtn });
        foreach (var c in _rowsTable.Controls.Cast<Control>().Except(kept).Where(c => c != _addBtn).ToList())
            c.Dispose();
        _rowsTable.Controls.Clear();
        _rowsTable.RowStyles.Clear();
        // Setting the count to 0 and then back to 1 leaves only the header row before the rows are
        // appended.
        _rowsTable.RowCount = 0;
        _rowsTable.RowCount = 1;
        _rowsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));

        AddHeaderLabel("大区", 0);
        AddHeaderLabel("区服", 1);
        AddHeaderLabel("账号", 2);
        AddHeaderLabel("后缀", 3);
        AddHeaderLabel("密码", 4);
        AddHeaderLabel("角色", 5);

        foreach (var tag in _rowTags)
            AttachRow(tag);

        // The add button goes in the row after the last account and spans all 8 columns.
        var baseRows = _rowsTable.RowCount;
        _rowsTable.RowCount++;
        _rowsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        _rowsTable.Controls.Add(_addBtn, 0, baseRows);
        _rowsTable.SetColumnSpan(_addBtn, 8);

        // The height is the 24 px header, plus 28 px per account row, plus the 28 px add row, plus
        // the table's 6+4 px vertical padding. For 3 accounts that is 24+84+28+10 = 146. Because
        // the height is set by hand, outer can scroll once rows exceed the client area.
        _rowsTable.Height = 24 + _rowTags.Count * 28 + 28 + 10;
    }

    /// <summary>把一行 tag 追加进 _rowsTable（不清空）</summary>
    private void AttachRow(RowTag tag)
    {
        int row = _rowsTable.RowCount;
        _rowsTable.RowCount++;
        _rowsTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        _rowsTable.Controls.Add(tag.DaQu, 0, row);
        _rowsTable.Controls.Add(tag.QuFu, 1, row);
        _rowsTable.Controls.Add(tag.Username, 2, row);
        _rowsTable.Controls.Add(tag.Suffix, 3, row);
        _rowsTable.Controls.Add(tag.Password, 4, row);
        _rowsTable.Controls.Add(tag.CharSlot, 5, row);
        _rowsTable.Controls.Add(tag.DeleteBtn, 6, row);
        // Fills the stretch column so every row has a control in all 8 cells.
        _rowsTable.Controls.Add(new Panel { BackColor = Color.Transparent }, 7, row);
    }

    private void LoadDataFiles(string appDir)
    {
        var dataPath = Path.Combine(appDir, "gunhao_data.json");
        // A missing file, or any read or parse error below, leaves the choice lists empty or
        // partly filled. The dialog still opens with blank combos.
        if (!File.Exists(dataPath)) return;
        try
        {
            var json = File.ReadAllText(dataPath);
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var data = JsonSerializer.Deserialize<GunhaoData>(json, opts);
            if (data == null) return;
            if (data.Regions != null)
            {
                foreach (var r in data.Regions)
                {
                    // A repeated region name is listed twice in _daQuList, while _quFuMap keeps
                    // the later entry's servers.
                    _daQuList.Add(r.Name);
                    _quFuMap[r.Name] = r.Servers ?? new();
                }
            }
            if (data.Suffixes != null)
                _suffixList.AddRange(data.Suffixes);
        }
        catch (Exception) { /* ignore */ }
    }

    private void SaveData()
    {
        // The caller's list is rebuilt entirely from the rows in display order, so deletions and
        // reordering from rebuilds take effect here.
        _accounts.Clear();
        foreach (var tag in _rowTags)
        {
            var acc = new AccountInfo
            {
                DaQu      = tag.DaQu.Text.Trim(),
                QuFu      = tag.QuFu.Text.Trim(),
                Username  = tag.Username.Text.Trim(),
                Suffix    = tag.Suffix.Text.Trim(),
                Password  = tag.Password.Text,
                SelectedChar = tag.CharSlot.SelectedIndex + 1
            };
            // The check runs after trimming, so a row whose account name is only spaces is
            // dropped.
            if (!string.IsNullOrEmpty(acc.Username))
                _accounts.Add(acc);
        }
    }

    private List<string> GetQuFuList(string daQu)
    {
        // Returns the stored list itself. Callers only copy its items into combo Items, so the map
        // is never changed through it.
        return _quFuMap.TryGetValue(daQu, out var list) ? list : new();
    }

    private static void SelectSaved(ComboBox combo, string value)
    {
        if (!string.IsNullOrEmpty(value) && !combo.Items.Contains(value)) combo.Items.Add(value);
        combo.Text = value;
    }

    private static ComboBox MakeCombo() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font          = ZhubaoUiTheme.UiFont(9f),
        Height        = 22,
        ForeColor     = TextColor,
        BackColor     = SurfaceColor,
        FlatStyle     = FlatStyle.Flat,
        Margin        = new Padding(1, 0, 1, 0)
    };

    private static TextBox MakeTextBox() => new()
    {
        Height      = 22,
        Font        = ZhubaoUiTheme.UiFont(9f),
        ForeColor   = TextColor,
        BackColor   = SurfaceColor,
        BorderStyle = BorderStyle.FixedSingle,
        Margin      = new Padding(1, 0, 1, 0)
    };
}
