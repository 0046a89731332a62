/*
 * The fixed capture points offered by the capture tab: 8 for map 0 (玄武岛) and 9 for map 1
 * (圣兽山), numbered from 1 so that a combo index equals the slot number. Each point is an integer
 * "x,y" string that the tab splits into its X and Y boxes. The coordinates in the table are
 * placeholders: the real points are not part of the sources.
 */
namespace ZhuBaoTool;

internal static class ZhubaoFixedPoints
{
    /// <summary>Index 0 = 玄武岛, 1 = 圣兽山; entry i-1 is slot i.</summary>
    private static readonly string[][] Points =
    {
        new[] { "118,92", "136,104", "152,121", "170,138", "188,152", "203,170", "221,186", "238,201" },
        new[] { "62,58", "80,73", "97,91", "115,108", "131,126", "149,141", "166,159", "184,176", "201,193" },
    };

    /// <summary>该地图的固定点位数（未知地图为 0）。</summary>
    public static int GetSlotCount(int mapIndex) =>
        mapIndex >= 0 && mapIndex < Points.Length ? Points[mapIndex].Length : 0;

    /// <summary>下拉框中显示的名称，例如「点位3 (152,121)」。</summary>
    public static string GetDisplayName(int mapIndex, int slot)
    {
        var coord = GetCoordString(mapIndex, slot);
        return coord.Length == 0 ? "" : "点位" + slot + " (" + coord + ")";
    }

    /// <summary>slot 从 1 开始；越界返回空串。</summary>
    public static string GetCoordString(int mapIndex, int slot) =>
        slot >= 1 && slot <= GetSlotCount(mapIndex) ? Points[mapIndex][slot - 1] : "";
}
