/*
 * Starts the WPF application inside a WorkingFiles scope rooted at LocalApplicationData\Brivizo.
 * Failures from three paths go to ReportFailure: the AppDomain handler, the dispatcher handler,
 * and exceptions thrown while setting up or running the app. ReportFailure appends a diagnostic
 * entry to startup-error.log and shows a native message box, so nothing depends on a window
 * existing.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Brivizo;

/// <summary>Entry point that logs and shows startup and unhandled failures.</summary>
static class Program {
	[STAThread]
	public static int Main() {
		// Registered first so that exceptions escaping any thread are logged, even those that
		// WPF's dispatcher handler never sees.
		AppDomain.CurrentDomain.UnhandledException += (_, args) => {
			if (args.ExceptionObject is Exception error) ReportFailure(error);
		};
		try {
			string dataRoot = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brivizo");
			using WorkingFiles jobFiles = WorkingFiles.Begin(dataRoot);
			var app = new App();
			app.DispatcherUnhandledException += (_, args) => {
				// Marking the exception handled stops the dispatcher from rethrowing it, and
				// Shutdown(1) makes Run return exit code 1.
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

	/// <summary>Persist and show failures that occur before the main window exists.</summary>
	static void ReportFailure(Exception error) {
		string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		string log = Path.Combine(appData, "Brivizo", "startup-error.log");
		// Each entry holds a round-trip timestamp, the OS, the OS and process architectures, the
		// runtime, the full exception text and a blank separator line.
		string text = $"{DateTimeOffset.Now:O}\n" +
			$"OS: {RuntimeInformation.OSDescription}\n" +
			$"Architecture: {RuntimeInformation.OSArchitecture}; process: {RuntimeInformation.ProcessArchitecture}\n" +
			$"Runtime: {RuntimeInformation.FrameworkDescription}\n{error}\n\n";
		string detail;
		try {
			Directory.CreateDirectory(Path.GetDirectoryName(log)!);
			File.AppendAllText(log, text);
			detail = "错误日志 / Error log:\n" + log;
		} catch (Exception logError) {
			detail = "无法写入错误日志 / Could not write error log:\n" + logError.Message;
		}
		// The owner handle is zero because there may be no window yet; GetBaseException shows the
		// innermost cause rather than a wrapper.
		MessageBoxW(nint.Zero,
			"Brivizo 无法启动或运行 / Brivizo could not start or continue.\n\n" +
			error.GetBaseException().Message + "\n\n" + detail,
			"Brivizo", 0x00000010);
	}

	[DllImport("user32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, CharSet = CharSet.Unicode)]
	static extern int MessageBoxW(nint window, string text, string caption, uint type);
}
