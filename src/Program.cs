/*
 * The start: visual styles, the runtime prompt (Cancel ends the program), then the main window on
 * the content root that AppPaths resolves.
 */
namespace ZhuBaoTool;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (!DesktopRuntimePrereq.TryContinueAfterRuntimeHint())
            return;
        Application.Run(new MainForm(AppPaths.ResolveRoot()));
    }
}
