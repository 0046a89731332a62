/*
 * A dialog that takes a card key and hands it to LicenseManager.TryActivate. The key can be typed,
 * or decoded from a QR image that the user picks. Pressing Enter in the box, clicking the button
 * and a successful scan all go through OnActivateClick, so every path uses the same validation.
 * The hint and expiry labels read LicenseManager state when the form is built. They are refreshed
 * after a successful activation, which also shows the new expiry, waits briefly and closes the
 * form with DialogResult.OK.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZXing;

namespace ZhuBaoTool;

internal sealed class ActivationForm : Form
{
    private readonly TextBox _cardKeyInput = new();
    private readonly Button _activateBtn = new();
    private readonly Button _scanQrBtn = new();
    private readonly Label _hintLabel = new();
    private readonly Label _statusLabel = new();
    private readonly Label _expiryLabel = new();
    private readonly Label _codeLabel = new();

    public ActivationForm()
    {
        Text = "Toolkit — 激活";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(500, 260);
        BackColor = ZhubaoUiTheme.Bg;
        Font = ZhubaoUiTheme.UiFont(10f, FontStyle.Regular);
        ShowInTaskbar = true;

        // Once activated, a new key extends the term rather than unlocking, so the prompt changes
        // to say so.
        _hintLabel.Text = LicenseManager.IsActivated() ? "输入新卡密延长有效期：" : "请输入卡密激活程序：";
        _hintLabel.Location = new Point(20, 20);
        _hintLabel.AutoSize = true;
        _hintLabel.ForeColor = ZhubaoUiTheme.TextPrimary;

        _cardKeyInput.Location = new Point(20, 50);
        _cardKeyInput.Width = 460;
        _cardKeyInput.Font = ZhubaoUiTheme.UiFont(12f, FontStyle.Bold);
        _cardKeyInput.TextAlign = HorizontalAlignment.Center;
        ZhubaoUiTheme.StyleTextBox(_cardKeyInput);
        // Caps typed input at 512 characters.
        _cardKeyInput.MaxLength = 512;

        _activateBtn.Text = "激活";
        _activateBtn.Location = new Point(140, 90);
        _activateBtn.Size = new Size(80, 34);
        ZhubaoUiTheme.StylePrimaryButton(_activateBtn);
        _activateBtn.Click += OnActivateClick;

        _scanQrBtn.Text = "📷 扫二维码";
        _scanQrBtn.Location = new Point(230, 90);
        _scanQrBtn.Size = new Size(110, 34);
        _scanQrBtn.FlatStyle = FlatStyle.Flat;
        _scanQrBtn.BackColor = Color.FromArgb(92, 92, 92);
        _scanQrBtn.ForeColor = Color.White;
        _scanQrBtn.Cursor = Cursors.Hand;
        _scanQrBtn.FlatAppearance.BorderSize = 0;
        _scanQrBtn.Click += OnScanQrClick;

        _statusLabel.Location = new Point(20, 140);
        _statusLabel.AutoSize = true;
        _statusLabel.ForeColor = ZhubaoUiTheme.TextSecondary;

        _expiryLabel.Location = new Point(20, 175);
        _expiryLabel.AutoSize = true;
        _expiryLabel.ForeColor = ZhubaoUiTheme.TextMuted;
        // Called again in OnShown, so the label also reflects state at the moment the form
        // appears.
        UpdateExpiryLabel();

        _codeLabel.Text = $"识别码：{LicenseManager.GetMachineCode()}　将此码发给客服";
        _codeLabel.Location = new Point(20, 200);
        _codeLabel.AutoSize = true;
        _codeLabel.ForeColor = ZhubaoUiTheme.TextMuted;

        Controls.Add(_hintLabel);
        Controls.Add(_cardKeyInput);
        Controls.Add(_activateBtn);
        Controls.Add(_scanQrBtn);
        Controls.Add(_statusLabel);
        Controls.Add(_expiryLabel);
        Controls.Add(_codeLabel);

        // Enter starts activation; SuppressKeyPress keeps the key from being handled further by
        // the text box.
        _cardKeyInput.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                OnActivateClick(null, EventArgs.Empty);
            }
        };
    }

    private void OnScanQrClick(object? sender, EventArgs e)
    {
        using var dlg = new OpenFileDialog
        {
            Title = "选择二维码图片",
            Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            RestoreDirectory = true,
        };
        // Cancelling the dialog leaves the input and status untouched.
        if (dlg.ShowDialog() != DialogResult.OK) return;

        try
        {
            using var bmp = new System.Drawing.Bitmap(dlg.FileName);
            // 统一转 32 位 ARGB 像素数据
            int w = bmp.Width, h = bmp.Height;
            var rect = new System.Drawing.Rectangle(0, 0, w, h);
            // Asking LockBits for Format32bppArgb converts any source format to 4 bytes per pixel,
            // so each int holds one pixel as 0xAARRGGBB and the stride is exactly w*4 with no row
            // padding, which is why w*h ints can be copied straight from Scan0.
            var data = bmp.LockBits(rect,
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var rgb = new int[w * h];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, rgb, 0, rgb.Length);
            // The pixels now live in the managed array, so the bitmap can be unlocked before the
            // slower conversion loop.
            bmp.UnlockBits(data);

            // 手动转 byte[] 灰度
            var gray = new byte[w * h];
            for (int i = 0; i < rgb.Length; i++)
            {
                int pixel = rgb[i];
                // Alpha is ignored. For example, 0xFF804020 gives r=128, g=64, b=32, and 128*0.3 +
                // 64*0.59 + 32*0.11 = 79.68, which the byte cast truncates to 79.
                int r = (pixel >> 16) & 0xFF;
                int g = (pixel >> 8) & 0xFF;
                int b = pixel & 0xFF;
                gray[i] = (byte)(r * 0.3 + g * 0.59 + b * 0.11);
            }
            // Gray8 tells ZXing that each byte is already one pixel's luminance, matching the
            // array built above.
            var source = new ZXing.RGBLuminanceSource(gray, w, h, ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
            // The factory is the identity because the source is already a luminance source and is
            // passed straight to Decode.
            var reader = new ZXing.BarcodeReader<ZXing.RGBLuminanceSource>(src => src);
            var result = reader.Decode(source);
            // A null result or blank text both count as a failed scan.
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
            {
                _statusLabel.Text = "✗ 未能识别二维码，请换一张清晰的图片";
                _statusLabel.ForeColor = Color.Red;
                return;
            }

            // The status set here is replaced almost at once, because OnActivateClick immediately
            // shows its own verifying message.
            _cardKeyInput.Text = result.Text.Trim();
            _statusLabel.Text = "✓ 已识别，点击激活";
            _statusLabel.ForeColor = Color.FromArgb(0x10, 0x7c, 0x10);
            OnActivateClick(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // This catches exceptions from loading the image file or from decoding it, and reports
            // them here instead of letting them escape the click handler.
            _statusLabel.Text = $"✗ 识别失败: {ex.Message}";
            _statusLabel.ForeColor = Color.Red;
        }
    }

    /// <summary>
    /// The button stays disabled during the check to stop a second submission. TryActivate is
    /// synchronous, so Refresh forces the verifying text to paint before that blocking call.
    /// </summary>
    private async void OnActivateClick(object? sender, EventArgs e)
    {
        _activateBtn.Enabled = false;
        _statusLabel.Text = "验证中…";
        _statusLabel.ForeColor = ZhubaoUiTheme.TextSecondary;
        Refresh();

        string raw = _cardKeyInput.Text.Trim();
        // Only the length is logged, never the key itself.
        Logger.Write($"[Activation] 收到卡密: len={raw.Length}");

        // Null means success; any other value is a message shown to the user as is.
        string? error = LicenseManager.TryActivate(raw);
        if (error != null)
        {
            Logger.Write($"[Activation] 失败: {error}");
            _statusLabel.Text = error;
            _statusLabel.ForeColor = Color.Red;
            // The button is re-enabled only on failure; after success it stays disabled until the
            // form closes.
            _activateBtn.Enabled = true;
            return;
        }

        _statusLabel.Text = "激活成功！";
        _statusLabel.ForeColor = ZhubaoUiTheme.Success;
        _hintLabel.Text = "输入新卡密延长有效期：";
        UpdateExpiryLabel();
        Refresh();

        // The await keeps the form responsive for 800 ms while the success message and new expiry
        // are visible.
        await System.Threading.Tasks.Task.Delay(800);
        // Setting DialogResult makes ShowDialog return OK to the caller.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void UpdateExpiryLabel()
    {
        _expiryLabel.Text = LicenseManager.IsActivated()
            ? $"当前状态：已激活 · {LicenseManager.GetExpiryDisplay()}"
            : "当前状态：未激活";
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        UpdateExpiryLabel();
        // Focus is set here rather than in the constructor, because a control can only take focus
        // once the form is visible.
        _cardKeyInput.Focus();
    }
}
