/*
 * The one dark colour scheme shared by the slot panel, its three task tabs and the dialogs: page
 * and card backgrounds, borders, three text levels, the owner-drawn tab strip and the filled button
 * styles. UiFont hands out cached fonts of a CJK-capable family, so repeated calls for the same
 * size and style share one GDI+ font instead of creating a handle each time. The Style* helpers only
 * set colours and flat appearance, so they can be applied to the same control again and again when
 * its state changes (for example 开始 ↔ 停止).
 */
using System.Drawing.Text;

namespace ZhuBaoTool;

/// <summary>统一深色主题：颜色、字体与按钮/文本框/标签样式。</summary>
internal static class ZhubaoUiTheme
{
    /// <summary>页面底色。</summary>
    public static readonly Color Bg = Color.FromArgb(30, 31, 34);
    /// <summary>卡片、工具栏与输入框底色。</summary>
    public static readonly Color Surface = Color.FromArgb(43, 45, 49);
    public static readonly Color Border = Color.FromArgb(66, 69, 76);
    public static readonly Color TextPrimary = Color.FromArgb(230, 232, 235);
    public static readonly Color TextSecondary = Color.FromArgb(181, 186, 193);
    public static readonly Color TextMuted = Color.FromArgb(128, 134, 142);
    public static readonly Color Success = Color.FromArgb(76, 194, 107);
    /// <summary>页签条底色。</summary>
    public static readonly Color TabBar = Color.FromArgb(35, 36, 40);
    /// <summary>选中页签底色（其上文字为白色）。</summary>
    public static readonly Color TabSelected = Color.FromArgb(47, 111, 214);
    public static readonly Color TabInactive = Color.FromArgb(49, 51, 56);

    private static readonly Color PrimaryBack = Color.FromArgb(47, 111, 214);
    private static readonly Color StopBack = Color.FromArgb(200, 65, 59);
    private static readonly Color SuccessBack = Color.FromArgb(46, 158, 79);
    private static readonly Color WarningBack = Color.FromArgb(191, 128, 26);

    /// <summary>
    /// Preferred families in order; the first one installed wins. When none is installed the first
    /// name is used and GDI+ substitutes its own default.
    /// </summary>
    private static readonly string[] FontFamilyCandidates =
    {
        "Microsoft YaHei UI",
        "Microsoft YaHei",
        "Noto Sans CJK SC",
        "WenQuanYi Micro Hei",
        "Droid Sans Fallback",
    };

    private static readonly object FontLock = new();
    /// <summary>
    /// One font per size and style, kept for the life of the process; controls never dispose fonts
    /// assigned to them, so sharing is safe.
    /// </summary>
    private static readonly Dictionary<(float Size, FontStyle Style), Font> FontCache = new();
    private static string? _fontFamilyName;

    /// <summary>常规字重的界面字体（缓存）。</summary>
    public static Font UiFont(float size) => UiFont(size, FontStyle.Regular);

    /// <summary>指定字号与样式的界面字体（缓存，勿 Dispose）。</summary>
    public static Font UiFont(float size, FontStyle style)
    {
        lock (FontLock)
        {
            var key = (size, style);
            if (!FontCache.TryGetValue(key, out var font))
            {
                _fontFamilyName ??= ResolveFontFamilyName();
                font = new Font(_fontFamilyName, size, style, GraphicsUnit.Point);
                FontCache[key] = font;
            }

            return font;
        }
    }

    /// <summary>深色输入框。</summary>
    public static void StyleTextBox(TextBox box)
    {
        box.BackColor = Surface;
        box.ForeColor = TextPrimary;
        box.BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>标签配色与字体：large 为标题字号，否则为正文次要色。</summary>
    public static void StyleLabel(Label label, bool large)
    {
        label.ForeColor = large ? TextPrimary : TextSecondary;
        label.Font = large ? UiFont(10.5f, FontStyle.Bold) : UiFont(9f);
    }

    /// <summary>主操作（蓝）。</summary>
    public static void StylePrimaryButton(Button button) =>
        ApplyFlatLook(button, PrimaryBack, Color.White, PrimaryBack);

    /// <summary>次要操作（深灰底、浅色字、描边）。</summary>
    public static void StyleSecondaryButton(Button button) =>
        ApplyFlatLook(button, Surface, TextPrimary, Border);

    /// <summary>停止（红）。</summary>
    public static void StyleStopButton(Button button) =>
        ApplyFlatLook(button, StopBack, Color.White, StopBack);

    /// <summary>成功/继续（绿）。</summary>
    public static void StyleSuccessButton(Button button) =>
        ApplyFlatLook(button, SuccessBack, Color.White, SuccessBack);

    /// <summary>警示/暂停（橙）。</summary>
    public static void StyleWarningButton(Button button) =>
        ApplyFlatLook(button, WarningBack, Color.White, WarningBack);

    /// <summary>
    /// Sets only appearance, never handlers, size or text, so calling it repeatedly on one button is
    /// harmless. Hover is a little lighter and pressed a little darker than the base colour.
    /// </summary>
    private static void ApplyFlatLook(Button button, Color back, Color fore, Color border)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.BackColor = back;
        button.ForeColor = fore;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = border;
        button.FlatAppearance.MouseOverBackColor = Blend(back, Color.White, 0.12f);
        button.FlatAppearance.MouseDownBackColor = Blend(back, Color.Black, 0.18f);
    }

    /// <summary>Mixes amount (0–1) of target into c, e.g. 0.12 of white lightens by 12 %.</summary>
    private static Color Blend(Color c, Color target, float amount)
    {
        static int mix(int a, int b, float t) => (int)Math.Round(a + (b - a) * t);
        return Color.FromArgb(c.A, mix(c.R, target.R, amount), mix(c.G, target.G, amount), mix(c.B, target.B, amount));
    }

    private static string ResolveFontFamilyName()
    {
        try
        {
            using var installed = new InstalledFontCollection();
            var names = new HashSet<string>(installed.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var name in FontFamilyCandidates)
            {
                if (names.Contains(name))
                    return name;
            }
        }
        catch (Exception ex)
        {
            Logger.Write("[ZhubaoUiTheme] 枚举系统字体失败: " + ex.Message);
        }

        return FontFamilyCandidates[0];
    }
}
