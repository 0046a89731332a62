/*
 * The main window: one slot panel on the left and a read-only log on the right. Settings are
 * loaded from the content root when the window is built. An edit queues a save that runs shortly
 * afterwards on the UI thread; the panel's flush saves at once and may be called from a pool
 * thread. Closing cancels a running flow, takes the UI into the settings and saves them.
 */
namespace ZhuBaoTool;

internal sealed class MainForm : Form
{
    /// <summary>Delay between the last edit and the queued save.</summary>
    private const int SaveSoonMs = 800;
    private const int SlotPanelWidth = 224;

    private readonly string _contentRoot;
    private readonly ZhubaoSlotSettings _settings;
    private readonly ZhubaoSlotPanel _slotPanel;
    private readonly TextBox _logBox = new();
    private readonly System.Windows.Forms.Timer _saveSoonTimer = new() { Interval = SaveSoonMs };

    public MainForm(string contentRoot)
    {
        _contentRoot = contentRoot;
        _settings = ZhubaoSlotSettings.Load(contentRoot);

        Text = "Toolkit";
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ZhubaoUiTheme.Bg;
        Font = ZhubaoUiTheme.UiFont(9f);
        ClientSize = new Size(520, 300);
        MinimumSize = new Size(420, 320);

        _logBox.Dock = DockStyle.Fill;
        _logBox.Multiline = true;
        _logBox.ReadOnly = true;
        _logBox.ScrollBars = ScrollBars.Vertical;
        ZhubaoUiTheme.StyleTextBox(_logBox);

        _saveSoonTimer.Tick += (_, _) =>
        {
            _saveSoonTimer.Stop();
            SaveSettings();
        };

        // A little wider than the panel's minimum, so that all three task tabs show in the strip.
        _slotPanel = new ZhubaoSlotPanel(_settings, contentRoot, AppendLog, ScheduleSave, SaveSettings)
        {
            Dock = DockStyle.Left,
            Width = SlotPanelWidth,
        };

        // The fill control is added first so that the docked panel keeps its width on the left.
        Controls.Add(_logBox);
        Controls.Add(_slotPanel);
    }

    private void AppendLog(string line) => _logBox.AppendText(line + Environment.NewLine);

    private void ScheduleSave()
    {
        _saveSoonTimer.Stop();
        _saveSoonTimer.Start();
    }

    private void SaveSettings()
    {
        try
        {
            _settings.Save(_contentRoot);
        }
        catch (Exception ex)
        {
            Logger.Write("[MainForm] 保存配置失败: " + ex.Message);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        _saveSoonTimer.Stop();
        _slotPanel.CancelRunIfAny();
        _slotPanel.SaveUiToSettings();
        SaveSettings();
    }
}
