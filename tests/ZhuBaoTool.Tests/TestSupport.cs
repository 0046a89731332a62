/*
 * Gives each test a private content root copied from the build output and a scripted screen whose
 * console output can be read back, plus helpers that search a control tree and read private
 * fields. Test parallelization is off for the whole assembly because Scene changes process-wide
 * state, an environment variable and Console.Out, which concurrent tests would overwrite.
 */
using System.Collections.Concurrent;
using System.Reflection;
using ZhuBaoTool;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZhuBaoTool.Tests;

/// <summary>A content root in a temp folder with a copy of the shipped content.</summary>
internal sealed class TempRoot : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps roots apart between tests; Dispose deletes the folder
    /// recursively.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zbt-" + Guid.NewGuid().ToString("N"));

    public TempRoot()
    {
        var shipped = AppDomain.CurrentDomain.BaseDirectory;
        foreach (var file in Directory.GetFiles(System.IO.Path.Combine(shipped, "img"), "*", SearchOption.AllDirectories))
        {
            // Cutting the build-output prefix leaves a path starting at img; TrimStart drops a
            // leading separator, since Path.Combine would treat a rooted remainder as absolute and
            // discard the temp root.
            var target = System.IO.Path.Combine(Path, file.Substring(shipped.Length).TrimStart('/', '\\'));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // These data files sit at the top level and are copied flat; File.Copy throws if one is
        // missing from the build output.
        foreach (var name in new[] { "字库.txt", "坐标字库.txt", "gunhao_data.json" })
            File.Copy(System.IO.Path.Combine(shipped, name), System.IO.Path.Combine(Path, name));
    }

    /// <summary>
    /// Puts the root in front of the given segments, so Combine("img", "a.bmp") yields
    /// root/img/a.bmp.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>The dm stand-in's screen: a scene file named by DMSTUB_SCENE, and what it prints.</summary>
internal sealed class Scene : IDisposable
{
    private readonly string _file = System.IO.Path.GetTempFileName();
    /// <summary>
    /// Saved at construction so Dispose can put back whichever writer was active before this scene.
    /// </summary>
    private readonly TextWriter _stdout = Console.Out;
    private readonly StringWriter _printed = new();

    public Scene(params string[] lines)
    {
        File.WriteAllLines(_file, lines);
        Environment.SetEnvironmentVariable("DMSTUB_SCENE", _file);
        // The synchronized wrapper keeps writes from several threads from corrupting the shared
        // StringWriter.
        Console.SetOut(TextWriter.Synchronized(_printed));
    }

    /// <summary>Lines the stand-in printed ("dm: LeftClick 640,512").</summary>
    public string Printed => _printed.ToString();

    public void Dispose()
    {
        // Restores the console first, then clears the variable before deleting the file it names.
        Console.SetOut(_stdout);
        Environment.SetEnvironmentVariable("DMSTUB_SCENE", null);
        File.Delete(_file);
    }
}

/// <summary>
/// Collects log lines from any thread; enumerating a ConcurrentQueue reads a snapshot, so Has and
/// ToString are safe while lines are still being added.
/// </summary>
internal sealed class LogLines
{
    private readonly ConcurrentQueue<string> _lines = new();
    public void Add(string line) => _lines.Enqueue(line);
    /// <summary>
    /// Ordinal substring match on any line, not a whole-line comparison.
    /// </summary>
    public bool Has(string part) => _lines.Any(l => l.Contains(part));
    public override string ToString() => string.Join("\n", _lines);
}

internal static class Ui
{
    /// <summary>
    /// Depth-first pre-order: each control comes before its children, and root itself is never
    /// yielded.
    /// </summary>
    public static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c))
                yield return d;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when no control of type T has exactly this text; with
    /// duplicates the first in pre-order wins.
    /// </summary>
    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text == text);

    /// <summary>
    /// A wrong name makes GetField return null and fail on the null-forgiving access; private
    /// fields of base classes are not found, because GetType is the runtime type and NonPublic
    /// lookup does not climb the hierarchy.
    /// </summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
}
