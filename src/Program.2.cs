/*
 * Runs the WPF App so that startup, dispatcher and other-thread exceptions are logged locally and
 * shown in a message box instead of ending silently.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Brivizo;

/// <summary>把启动/主界面异常写入本地日志并在无控制台时显示，避免静默退出。/>
/// Persists startup/UI errors and shows a visible fallback so launch failure is diagnosable.
/// </summary>
internal static class Program {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);

    [STAThread]
    public static int Main() {
        // Registered before App exists, so failures on other threads are reported too.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => { if (args.ExceptionObject is Exception error) ReportFailure(error); };
        try {
            var app = new App();
            app.DispatcherUnhandledException += (_, args) => {
                // Marking the exception handled stops the dispatcher from rethrowing it;
                // Shutdown(1) then makes Run return exit code 1.
                args.Handled = true;
                ReportFailure(args.Exception);
                app.Shutdown(1);
            };
            app.InitializeComponent();
            return app.Run();
        } catch (Exception error) {
            ReportFailure(error);
            return 1;
        }
    }

    private static void ReportFailure(Exception error) {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brivizo", "startup-error.log");
        var report = $"{DateTimeOffset.Now:O}\nOS: {RuntimeInformation.OSDescription}\n" +
            $"Architecture: {RuntimeInformation.OSArchitecture}; process: {RuntimeInformation.ProcessArchitecture}\n" +
            $"Runtime: {RuntimeInformation.FrameworkDescription}\n{error}\n\n";
        string reference;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.AppendAllText(file, report);
            reference = "错误日志 / Error log:\n" + file;
        } catch (Exception writeError) {
            reference = "无法写入错误日志 / Could not write error log:\n" + writeError.Message;
        }
        // 0x10 is the Win32 error-icon style, and the zero handle means the box has no owner
        // window.
        _ = MessageBoxW(nint.Zero, "Brivizo 无法启动或运行 / Brivizo could not start or continue.\n\n" +
            error.GetBaseException().Message + "\n\n" + reference, "Brivizo", 0x10);
    }
}
