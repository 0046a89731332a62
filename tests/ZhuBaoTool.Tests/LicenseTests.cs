/*
 * Checks that LicenseManager.TryActivate refuses a blank key, a key with too few colon-separated
 * parts, a key for another edition and a key with a forged signature, each with its own message,
 * and that nothing is activated.
 */
using System.Text;
using ZhuBaoTool;

namespace ZhuBaoTool.Tests;

/// <summary>The card-key gate in front of every job.</summary>
public sealed class LicenseTests
{
    /// <summary>
    /// Card keys are Base64 of UTF-8 text, so each case is written as readable text and encoded
    /// here.
    /// </summary>
    private static string Key(string decoded) => Convert.ToBase64String(Encoding.UTF8.GetBytes(decoded));

    [Fact]
    public void ForgedOrMalformedCardKeysAreRefused()
    {
        Assert.Equal("卡密不能为空。", LicenseManager.TryActivate(" "));
        Assert.Equal("卡密格式无效。", LicenseManager.TryActivate(Key("complete:2030-01-01")));
        Assert.Equal("卡密版本不匹配，请使用对应版本的卡密。", LicenseManager.TryActivate(Key("lite:2030-01-01:2026-01-01:AAAA")));
        Assert.Equal("卡密无效或已被篡改。", LicenseManager.TryActivate(Key("complete:2030-01-01:2026-01-01:" + Convert.ToBase64String(new byte[64]))));
        Assert.False(LicenseManager.IsActivated());
    }
}
