/*
 * Drives the real WinForms controls against a temp content root. Settings saved before the main
 * window opens show up in it and are written back on close, the slot panel's tabs push edited
 * values into a ZhubaoSlotSettings with out-of-range numbers clamped, and the accounts dialog
 * fills its choices from the copied data and writes edited accounts back into the caller's list.
 * xUnit builds a new instance per test, so each test gets a fresh TempRoot through the field
 * initializer, and Dispose deletes it afterwards.
 */
using ZhuBaoTool;

namespace ZhuBaoTool.Tests;

/// <summary>The main window, the slot panel's three tabs and the accounts dialog.</summary>
public sealed class UiTests : IDisposable
{
    private readonly TempRoot _root = new();

    public void Dispose() => _root.Dispose();

    /// <summary>
    /// Single also asserts the panel holds exactly one TabControl anywhere in its tree.
    /// </summary>
    private static TabControl Tabs(Control panel) => Ui.All(panel).OfType<TabControl>().Single();

    [Fact]
    public void MainWindowShowsTheSlotPanelWithSavedSettingsAndSavesOnClose()
    {
        // Written before the form is built so construction has a file to load; TaskTabIndex 1
        // should select the second tab.
        new ZhubaoSlotSettings { TaskTabIndex = 1, DailyShimen = true }.Save(_root.Path);

        using var form = new MainForm(_root.Path);
        form.Show();
        // Pumps the messages queued by Show so the window finishes setting up before the checks.
        Application.DoEvents();

        Assert.Equal("Toolkit", form.Text);
        var panel = Ui.All(form).OfType<ZhubaoSlotPanel>().Single();
        var tabs = Tabs(panel);
        Assert.Equal(new[] { "抓宝提悟", "日常任务", "其他功能" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.Equal(1, tabs.SelectedIndex);
        Assert.True(Ui.Find<CheckBox>(panel, "师门").Checked);

        Ui.Find<CheckBox>(panel, "跑商").Checked = true;
        Ui.Find<RadioButton>(panel, "刷煞星").Checked = true;
        // No explicit save is made; the reload below only passes if closing the form writes the
        // slot to disk.
        form.Close();

        var saved = ZhubaoSlotSettings.Load(_root.Path);
        Assert.True(saved.DailyShimen);
        Assert.True(saved.DailyPaoshang);
        Assert.Equal(2, saved.DailyExclusiveMode);
        Assert.Equal(1, saved.TaskTabIndex);
    }

    [Fact]
    public void DailyAndOtherTabsRoundTripThroughTheSlotAndNormaliseNumbers()
    {
        var slot = new ZhubaoSlotSettings();
        // The lambda discards whatever the panel passes to its callback.
        var panel = new ZhubaoSlotPanel(slot, _root.Path, _ => { });
        panel.LoadFromSettings();
        Ui.Find<CheckBox>(panel, "奇珍阁").Checked = true;
        Ui.Find<CheckBox>(panel, "轻松副本").Checked = true;
        Ui.Find<CheckBox>(panel, "滚号").Checked = true;
        Ui.Find<RadioButton>(panel, "快速购买").Checked = true;
        var other = Ui.All(panel).OfType<ZhubaoOtherFeaturesTabPanel>().Single();
        // Out-of-range values typed into private boxes: 0 is below the buy count's floor, and
        // 100000 seconds is over one day.
        Ui.Field<TextBox>(other, "_quickBuyCount").Text = "0";
        Ui.Field<TextBox>(other, "_autoShoutInterval").Text = "100000";

        // Saving clamps 0 to 1 and 100000 to 86400, and writes the corrected 1 back into the box.
        panel.SaveUiToSettings();

        Assert.True(slot.DailyQizhenGe && slot.DailyQingsongFuben && slot.AutoRollEnabled);
        Assert.False(slot.DailyShimen);
        Assert.Equal(1, slot.DailyExclusiveMode);
        Assert.Equal(1, slot.DailyQuickBuyCount);
        Assert.Equal(86400, slot.DailyAutoShoutIntervalSec);
        Assert.Equal("1", Ui.Field<TextBox>(other, "_quickBuyCount").Text);
        // With 快速购买 selected, the count box is expected to stay editable and the shout interval
        // box to be disabled.
        Assert.True(Ui.Field<TextBox>(other, "_quickBuyCount").Enabled);
        Assert.False(Ui.Field<TextBox>(other, "_autoShoutInterval").Enabled);

        // A second panel over the same slot object proves the values come from the settings, not
        // from leftover control state.
        var again = new ZhubaoSlotPanel(slot, _root.Path, _ => { });
        again.LoadFromSettings();
        Assert.True(Ui.Find<CheckBox>(again, "轻松副本").Checked);
        Assert.True(Ui.Find<CheckBox>(again, "滚号").Checked);
        Assert.False(Ui.Find<CheckBox>(again, "师门").Checked);
        Assert.True(Ui.Find<RadioButton>(again, "快速购买").Checked);
    }

    [Fact]
    public void CaptureTabFillsPointsAndKeepsSavvyAndIntervalInRange()
    {
        // 0 is out of range, and the box is expected to show 360 after loading, so clamping
        // applies on load as well as on save.
        var slot = new ZhubaoSlotSettings { CaptureIdleShoutIntervalSec = 0 };
        var panel = new ZhubaoSlotPanel(slot, _root.Path, _ => { });
        panel.LoadFromSettings();
        var tab = Ui.All(panel).OfType<ZhubaoCaptureTiwuTabPanel>().Single();
        var map = Ui.Field<ComboBox>(tab, "_mapCombo");
        var point = Ui.Field<ComboBox>(tab, "_pointCombo");
        var interval = Ui.Field<TextBox>(tab, "_captureIdleShoutInterval");
        Assert.Equal("360", interval.Text);

        map.SelectedIndex = 1;
        // The point list holds one more item than the map's slot count.
        Assert.Equal(1 + ZhubaoFixedPoints.GetSlotCount(1), point.Items.Count);
        point.SelectedIndex = 4;
        // GetCoordString gives "x,y"; picking point 4 should fill the two coordinate boxes with
        // its halves.
        var xy = ZhubaoFixedPoints.GetCoordString(1, 4).Split(',');
        Assert.Equal(xy[0], Ui.Field<TextBox>(tab, "_coordX").Text);
        Assert.Equal(xy[1], Ui.Field<TextBox>(tab, "_coordY").Text);

        var savvy4 = Ui.Field<CheckBox>(tab, "_savvy4");
        var savvy9 = Ui.Field<CheckBox>(tab, "_savvy9");
        // Checking 9 after 4 unchecks 4, so the two savvy boxes act as mutually exclusive.
        savvy4.Checked = true;
        savvy9.Checked = true;
        Assert.False(savvy4.Checked);

        // 90000 exceeds the 86400-second cap; saving writes 86400 to both the slot and the box.
        interval.Text = "90000";
        panel.SaveUiToSettings();
        Assert.Equal(86400, slot.CaptureIdleShoutIntervalSec);
        Assert.Equal("86400", interval.Text);
        Assert.True(slot.Savvy9 && !slot.Savvy4);
        Assert.Equal((1, 4), (slot.MapIndex, slot.FixedPointIndex));
    }

    [Fact]
    public void AccountDialogOffersTheDataFileAndSaveDropsBlankAccounts()
    {
        var accounts = new List<AccountInfo> { new() { DaQu = "第三大区", QuFu = "三区二服", Username = "old", SelectedChar = 2 } };
        using var dlg = new GunHaoSettingsForm(accounts, _root.Path);
        dlg.Show();
        // Combos in tree order: region, server, then mail suffix.
        var combos = Ui.All(dlg).OfType<ComboBox>().ToList();
        Assert.Equal(new[] { "第一大区", "第二大区", "第三大区", "第四大区", "鸿运专区" }, combos[0].Items.Cast<string>());
        Assert.Equal("三区二服", combos[1].Text);
        Assert.Contains("@qq.com", combos[2].Items.Cast<string>());

        // After adding, the dialog has four text boxes; only the first, the existing account's
        // username, is filled, so Save should trim it and drop the blank new account.
        Ui.Find<Button>(dlg, "+ 添加账号").PerformClick();
        var boxes = Ui.All(dlg).OfType<TextBox>().ToList();
        Assert.Equal(4, boxes.Count);
        boxes[0].Text = "  new  ";
        Ui.Find<Button>(dlg, "保存").PerformClick();

        Assert.Equal(DialogResult.OK, dlg.DialogResult);
        var only = Assert.Single(accounts);
        // DaQu and SelectedChar of the existing account survive the save while Username is
        // replaced.
        Assert.Equal(("new", "第三大区", 2), (only.Username, only.DaQu, only.SelectedChar));
    }

    [Fact]
    public void AccountDialogKeepsSavedValuesMissingFromTheDataFile()
    {
        // Region, server and suffix here are not among the data file's choices; the dialog is
        // expected to keep them instead of falling back to a listed entry.
        var accounts = new List<AccountInfo> { new() { DaQu = "第九大区", QuFu = "九区一服", Username = "player9", Suffix = "@example.com" } };
        using var dlg = new GunHaoSettingsForm(accounts, _root.Path);
        dlg.Show();
        Ui.Find<Button>(dlg, "保存").PerformClick();

        var only = Assert.Single(accounts);
        Assert.Equal(("第九大区", "九区一服", "@example.com"), (only.DaQu, only.QuFu, only.Suffix));
    }
}
