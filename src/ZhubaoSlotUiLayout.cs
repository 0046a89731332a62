/*
 * Layout builders for the 抓宝提悟 tab: a two-column form grid (labels left, fields right) of fixed
 * row heights, row labels, the "X [ ] Y [ ]" coordinate row, a check box with a clickable caption,
 * the fixed-width hint host, a one-row inline table, and the idle-shout row. Everything is sized in
 * absolute pixels so the five 30 px rows fit the slot panel's minimum tab page (about 184 × 150):
 * the label column is 62 px and the field column gets the remaining ~113–122 px. When the page is
 * shorter than rows × rowHeight, the form rows shrink evenly (not below 24 px) to stay visible.
 */
namespace ZhuBaoTool;

/// <summary>抓宝提悟子页的表格与行内布局工具。</summary>
internal static class ZhubaoSlotUiLayout
{
    /// <summary>Width of the form grid's label column; "抓捕地图:" at 9 pt fits in it.</summary>
    private const int FormLabelColumnWidth = 62;
    /// <summary>Room a caption-less check box needs for its glyph.</summary>
    private const int CheckGlyphWidth = 18;
    private const int CoordLabelWidth = 12;
    private const int CoordBoxWidth = 40;
    private const int InlineGap = 3;
    /// <summary>Five digits (86400) still fit; the whole shout row is 66 + 3 + 44 = 113 px.</summary>
    private const int ShoutIntervalBoxWidth = 44;
    /// <summary>Enough for the three-character hint 「恭喜！」 next to two 66 px check hosts.</summary>
    private const int Savvy9HintWidth = 42;
    /// <summary>Rows never shrink below this when the page is shorter than the requested grid.</summary>
    private const float MinFormRowHeight = 24f;

    /// <summary>两列表单（标签列 + 字段列），rows 行固定行高。</summary>
    public static TableLayoutPanel CreateCaptureTiwuFormGrid(int rows, float rowHeight)
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = rows,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
            BackColor = ZhubaoUiTheme.Bg,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            Height = (int)Math.Ceiling(rows * rowHeight),
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FormLabelColumnWidth));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var i = 0; i < rows; i++)
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));

        // Rows keep rowHeight while the page is tall enough; on a shorter page (Mono draws thicker
        // tab borders, e.g. 140 px instead of 150) they shrink evenly so the last row stays visible.
        Control? watched = null;
        void fitToParent(object? sender, EventArgs e) => FitFormRows(grid, rowHeight);
        grid.ParentChanged += (_, _) =>
        {
            if (watched != null)
                watched.Resize -= fitToParent;
            watched = grid.Parent;
            if (watched != null)
            {
                watched.Resize += fitToParent;
                FitFormRows(grid, rowHeight);
            }
        };
        return grid;
    }

    /// <summary>表单左列的行标题（填满单元格、左对齐居中）。</summary>
    public static Control CreateCaptureTiwuFormRowLabel(string text, Font font, bool large)
    {
        var label = new Label
        {
            Text = text,
            AutoSize = false,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
        };
        ZhubaoUiTheme.StyleLabel(label, large);
        // The caller's font wins over the theme default so the label matches its row's fields.
        label.Font = font;
        return label;
    }

    /// <summary>「X [框] Y [框]」一行。</summary>
    public static Control CreateCaptureCoordRow(Font font, int height, Label xLbl, TextBox x, Label yLbl, TextBox y)
    {
        var row = CreateRowHost(height);
        var left = 0;
        left = PlaceCoordLabel(row, xLbl, font, height, left);
        left = PlaceBox(row, x, font, height, left, CoordBoxWidth) + InlineGap;
        left = PlaceCoordLabel(row, yLbl, font, height, left);
        left = PlaceBox(row, y, font, height, left, CoordBoxWidth);
        row.Width = left;
        return row;
    }

    /// <summary>
    /// 复选框 + 可点击说明文字：Controls[0] 为复选框，Controls[1] 为标签；点标签即切换勾选。
    /// </summary>
    public static Control CreateZhubaoTiwuInlineCheckWithLabel(CheckBox check, string text, int height, int labelWidth, Font font)
    {
        var host = CreateRowHost(height);
        host.Width = CheckGlyphWidth + labelWidth;

        check.Text = "";
        check.AutoSize = false;
        check.CheckAlign = ContentAlignment.MiddleLeft;
        check.BackColor = Color.Transparent;
        check.ForeColor = ZhubaoUiTheme.TextPrimary;
        check.Margin = Padding.Empty;
        check.Bounds = new Rectangle(0, 0, CheckGlyphWidth, height);

        var label = new Label
        {
            Text = text,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            Cursor = Cursors.Hand,
            Bounds = new Rectangle(CheckGlyphWidth, 0, labelWidth, height),
        };
        ZhubaoUiTheme.StyleLabel(label, large: false);
        label.Font = font;
        label.ForeColor = ZhubaoUiTheme.TextPrimary;
        // A disabled check box (e.g. while running) must not be toggled through its caption.
        label.Click += (_, _) =>
        {
            if (check.Enabled)
            {
                check.Checked = !check.Checked;
                check.Focus();
            }
        };

        host.Controls.Add(check);
        host.Controls.Add(label);
        return host;
    }

    /// <summary>「已悟9」提示的固定宽度容器（调用方读取 Width 作为列宽）。</summary>
    public static Control CreateSavvy9HintHost(Label hint, int height)
    {
        var host = CreateRowHost(height);
        host.Width = Savvy9HintWidth;
        hint.AutoSize = false;
        hint.Margin = Padding.Empty;
        hint.Dock = DockStyle.Fill;
        host.Controls.Add(hint);
        return host;
    }

    /// <summary>单行表格：widths 为 0 的列自动宽度，其余为固定像素。</summary>
    public static TableLayoutPanel CreateZhubaoTiwuInlineTable(int height, Control[] cells, int[] widths)
    {
        var table = new TableLayoutPanel
        {
            ColumnCount = cells.Length,
            RowCount = 1,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        var totalWidth = 0;
        for (var i = 0; i < cells.Length; i++)
        {
            var w = widths[i];
            table.ColumnStyles.Add(w > 0
                ? new ColumnStyle(SizeType.Absolute, w)
                : new ColumnStyle(SizeType.AutoSize));
            cells[i].Margin = Padding.Empty;
            table.Controls.Add(cells[i], i, 0);
            // An auto-size column takes its (non-auto-sized) control's own width.
            totalWidth += w > 0 ? w : cells[i].Width;
        }

        table.Size = new Size(totalWidth, height);
        return table;
    }

    /// <summary>「空闲喊话」行：勾选容器 + 间隔秒输入框。</summary>
    public static Control CreateCaptureShoutIntervalRow(Control checkHost, TextBox interval, Font font, int height)
    {
        var row = CreateRowHost(height);
        checkHost.Margin = Padding.Empty;
        checkHost.Location = new Point(0, Math.Max(0, (height - checkHost.Height) / 2));
        row.Controls.Add(checkHost);
        // 86400 has five digits, the largest accepted interval.
        interval.MaxLength = 5;
        row.Width = PlaceBox(row, interval, font, height, checkHost.Width + InlineGap, ShoutIntervalBoxWidth);
        return row;
    }

    /// <summary>放入表单单元格；未停靠的控件在行内垂直居中、左对齐。</summary>
    public static void AddFormGridCell(TableLayoutPanel grid, Control c, int col, int row)
    {
        // Setting Anchor would clear Dock, so docked controls (the row labels) are left as they are.
        if (c.Dock == DockStyle.None)
            c.Anchor = AnchorStyles.Left;
        grid.Controls.Add(c, col, row);
    }

    /// <summary>地图/固定点下拉框的深色配色。</summary>
    public static void StyleTiwuMapPointCombo(ComboBox c)
    {
        c.BackColor = ZhubaoUiTheme.Surface;
        c.ForeColor = ZhubaoUiTheme.TextPrimary;
    }

    /// <summary>
    /// Sets every row to min(rowHeight, parent height / rows), not below MinFormRowHeight, and the
    /// grid's height to match; e.g. 5 rows of 30 in a 140 px page become 28 px rows.
    /// </summary>
    private static void FitFormRows(TableLayoutPanel grid, float rowHeight)
    {
        var parent = grid.Parent;
        var rows = grid.RowStyles.Count;
        if (parent == null || rows == 0)
            return;
        var available = parent.ClientSize.Height - grid.Margin.Vertical - grid.Padding.Vertical;
        var h = Math.Max(MinFormRowHeight, Math.Min(rowHeight, (float)Math.Floor(available / (double)rows)));
        if (grid.RowStyles[0].Height == h && grid.Height == (int)Math.Ceiling(rows * h) + grid.Padding.Vertical)
            return;
        grid.SuspendLayout();
        foreach (RowStyle style in grid.RowStyles)
            style.Height = h;
        grid.Height = (int)Math.Ceiling(rows * h) + grid.Padding.Vertical;
        grid.ResumeLayout(true);
    }

    private static Panel CreateRowHost(int height) => new()
    {
        AutoSize = false,
        Height = height,
        Margin = Padding.Empty,
        Padding = Padding.Empty,
        BackColor = Color.Transparent,
    };

    /// <summary>Places a centred caption label at left and returns the next free x.</summary>
    private static int PlaceCoordLabel(Panel row, Label lbl, Font font, int height, int left)
    {
        lbl.AutoSize = false;
        lbl.Margin = Padding.Empty;
        lbl.BackColor = Color.Transparent;
        ZhubaoUiTheme.StyleLabel(lbl, large: false);
        lbl.Font = font;
        lbl.TextAlign = ContentAlignment.MiddleCenter;
        lbl.Bounds = new Rectangle(left, 0, CoordLabelWidth, height);
        row.Controls.Add(lbl);
        return left + CoordLabelWidth;
    }

    /// <summary>
    /// Places a themed text box at left, centred vertically (its height follows the font), and
    /// returns the next free x.
    /// </summary>
    private static int PlaceBox(Panel row, TextBox box, Font font, int height, int left, int width)
    {
        box.Font = font;
        ZhubaoUiTheme.StyleTextBox(box);
        box.Margin = Padding.Empty;
        box.Width = width;
        box.Location = new Point(left, Math.Max(0, (height - box.Height) / 2));
        row.Controls.Add(box);
        return left + width;
    }
}
