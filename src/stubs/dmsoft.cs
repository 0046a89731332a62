/*
 * Stand-in for the 大漠 (dm.dll) plugin, which needs Windows, COM and a running game window.
 * It offers only the members the engine and the slot panel call.
 *
 * Its "screen" is a plain scene file named by the environment variable DMSTUB_SCENE. The file
 * is read again at every search, so it can be edited while a flow runs; an unset or missing file
 * is an empty screen. Each line is "<name> <x> <y>": the name is everything before the last two
 * fields and may not contain spaces. '#' starts a comment; blank and malformed lines are
 * ignored. A name ending in .bmp is a picture (FindPic), any other name is a text (FindStr).
 *
 *     # login screen
 *     denglu.bmp 640 512
 *     宝宝 300 200
 *
 * Mouse, key and typing calls do nothing but print one "dm: ..." line to standard output.
 */
namespace ZhuBaoTool;

internal sealed class dmsoft
{
    private string _path = "";
    private int _x;
    private int _y;

    /// <summary>The plugin's licence server; this stand-in always refuses.</summary>
    public int Reg(string regCode, string verInfo) => -1;

    public int BindWindowEx(int hwnd, string display, string mouse, string keypad, string publicDesc, int mode) =>
        hwnd != 0 ? 1 : 0;

    public int UnBindWindow() => 1;

    public int ReleaseObj() => 1;

    /// <summary>Remembers the folder that relative picture names are read from.</summary>
    public int SetPath(string path)
    {
        _path = path ?? "";
        return 1;
    }

    /// <summary>1 when the dictionary file exists (texts come from the scene, not from it).</summary>
    public int SetDict(int index, string file) => File.Exists(file) ? 1 : 0;

    public int UseDict(int index) => 1;

    /// <summary>Index of the first listed picture found in the rectangle, or -1.</summary>
    public int FindPic(int x1, int y1, int x2, int y2, string picName, string deltaColor, double sim, int dir, out int x, out int y) =>
        Find(x1, y1, x2, y2, picName, picture: true, out x, out y);

    /// <summary>Index of the first listed text found in the rectangle, or -1.</summary>
    public int FindStr(int x1, int y1, int x2, int y2, string str, string colorFormat, double sim, out int x, out int y) =>
        Find(x1, y1, x2, y2, str, picture: false, out x, out y);

    /// <summary>"width,height" from the BMP header, or "" when the file cannot be read.</summary>
    public string GetPicSize(string picName)
    {
        string name = (picName ?? "").Split('|')[0].Trim();
        if (name.Length == 0)
            return "";
        try
        {
            string file = Path.IsPathRooted(name) ? name : Path.Combine(_path, name);
            using var fs = File.OpenRead(file);
            var head = new byte[26];
            if (fs.Read(head, 0, head.Length) != head.Length || head[0] != 'B' || head[1] != 'M')
                return "";
            int w = BitConverter.ToInt32(head, 18);
            int h = Math.Abs(BitConverter.ToInt32(head, 22));
            return w + "," + h;
        }
        catch (Exception)
        {
            return "";
        }
    }

    public int MoveTo(int x, int y)
    {
        _x = x;
        _y = y;
        return Print("MoveTo " + x + "," + y);
    }

    public int LeftClick() => Print("LeftClick " + _x + "," + _y);
    public int LeftDoubleClick() => Print("LeftDoubleClick " + _x + "," + _y);
    public int RightClick() => Print("RightClick " + _x + "," + _y);
    public int WheelDown() => Print("WheelDown " + _x + "," + _y);
    public int WheelUp() => Print("WheelUp " + _x + "," + _y);
    public int KeyPress(int vk) => Print("KeyPress " + vk);
    public int KeyDown(int vk) => Print("KeyDown " + vk);
    public int KeyUp(int vk) => Print("KeyUp " + vk);
    public int SendString(int hwnd, string str) => Print("SendString " + str);
    public int SendStringIme(string str) => Print("SendStringIme " + str);
    public int SetClipboard(string data) => Print("SetClipboard " + data);
    public int SendPaste(int hwnd) => Print("SendPaste " + hwnd);

    private static int Print(string line)
    {
        Console.WriteLine("dm: " + line);
        return 1;
    }

    private static int Find(int x1, int y1, int x2, int y2, string names, bool picture, out int x, out int y)
    {
        x = -1;
        y = -1;
        var scene = ReadScene(picture);
        string[] wanted = (names ?? "").Split('|');
        for (int i = 0; i < wanted.Length; i++)
        {
            string want = wanted[i].Trim();
            if (picture && Path.IsPathRooted(want))
                want = Path.GetFileName(want);
            if (want.Length == 0)
                continue;
            foreach (var (name, sx, sy) in scene)
            {
                bool same = picture
                    ? string.Equals(name, want, StringComparison.OrdinalIgnoreCase)
                    : name == want;
                if (same && sx >= x1 && sx <= x2 && sy >= y1 && sy <= y2)
                {
                    x = sx;
                    y = sy;
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>The pictures (or the texts) in the scene file, in file order.</summary>
    private static List<(string Name, int X, int Y)> ReadScene(bool pictures)
    {
        var list = new List<(string, int, int)>();
        string? file = Environment.GetEnvironmentVariable("DMSTUB_SCENE");
        if (string.IsNullOrEmpty(file))
            return list;
        string[] lines;
        try
        {
            lines = File.ReadAllLines(file);
        }
        catch (Exception)
        {
            return list;
        }
        foreach (string raw in lines)
        {
            string line = raw;
            int hash = line.IndexOf('#');
            if (hash >= 0)
                line = line.Substring(0, hash);
            string[] f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3 ||
                !int.TryParse(f[f.Length - 2], out int x) ||
                !int.TryParse(f[f.Length - 1], out int y))
                continue;
            string name = string.Join(" ", f, 0, f.Length - 2);
            if (name.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) == pictures)
                list.Add((name, x, y));
        }
        return list;
    }
}
