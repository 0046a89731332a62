/*
 * Holds one account record as plain settable properties for System.Text.Json; the two JsonIgnore
 * properties below are derived on read and never written to the stored data.
 */
using System.Text.Json.Serialization;

namespace ZhuBaoTool;

internal sealed class AccountInfo
{
    public string DaQu { get; set; } = "";
    public string QuFu { get; set; } = "";
    public string Username { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Password { get; set; } = "";
    public string CharA { get; set; } = "";
    public string CharB { get; set; } = "";
    public string CharC { get; set; } = "";
    public int SelectedChar { get; set; } = 1;

    [JsonIgnore]
    public string SelectedCharName => SelectedChar switch
    {
        2 => CharB,
        3 => CharC,
        _ => CharA
    };

    [JsonIgnore]
    public string Label
    {
        get
        {
            if (!string.IsNullOrEmpty(Username)) return Username;
            return "(空)";
        }
    }
}
