/*
 * Serves as the setup program's entry point: it parses the command line and picks exactly one
 * path, namely printing problems or usage, showing help or font licences, checking the embedded
 * installer, running a developer preview, or installing. Installing takes a session-wide named
 * mutex first, so a second copy only raises the first copy's window and exits with 16. Silent
 * installs run the engine on this thread and may write a report file, while window installs hand
 * control to Controller inside a WPF message loop and return its exit code. Say sends text to
 * redirected standard output, the parent console or a message box, in that order.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Win32.SafeHandles;
using Syrero.Setup.Engine;
using Syrero.Setup.Logic;
using Syrero.Setup.Ui;

namespace Syrero.Setup
{
	internal static class Program
	{
		/// <summary>
		/// Used both as the message box caption and as the exact title BringFirstForward searches
		/// for.
		/// </summary>
		private const string Title = Strings.WindowTitle;
		/// <summary>
		/// Special process id that makes AttachConsole use the parent process's console.
		/// </summary>
		private const int AttachParentProcess = -1;
		private const int StdOutputHandle = -11;
		/// <summary>
		/// GetFileType results for a disk file and a pipe, which Say treats as redirected output.
		/// </summary>
		private const int FileTypeDisk = 1;
		private const int FileTypePipe = 3;
		/// <summary>
		/// Restores a minimized window to its earlier size and position.
		/// </summary>
		private const int SwRestore = 9;

		[DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
		private static extern bool AttachConsole(int processId);

		[DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Unicode)]
		private static extern IntPtr FindWindow(string className, string title);

		[DllImport("user32.dll", EntryPoint = "ShowWindow")]
		private static extern bool ShowWindow(IntPtr window, int command);

		[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
		private static extern bool SetForegroundWindow(IntPtr window);

		[DllImport("kernel32.dll", EntryPoint = "GetStdHandle")]
		private static extern IntPtr GetStdHandle(int which);

		[DllImport("kernel32.dll", EntryPoint = "GetFileType")]
		private static extern int GetFileType(IntPtr handle);

		[STAThread]
		private static int Main()
		{
			// Only the text after the program name is parsed.
			var options = Args.Parse(Args.AfterProgram(Environment.CommandLine));

			if (options.Problems.Count > 0)
			{
				// Bad arguments always exit with 2, and silent runs just skip the message.
				if (!options.Silent)
				{
					Say(string.Join("\r\n", options.Problems) + "\r\n\r\n" + Usage.Text());
				}
				return 2;
			}

			if (options.Help)
			{
				Say(Usage.Text());
				return 0;
			}

			if (options.Licenses)
			{
				Say(PayloadStore.FontLicences());
				return 0;
			}

			if (options.Verify)
			{
				return Verify();
			}

			// Developer modes return before the mutex, so they can run beside an open setup
			// window.
			if (options.RenderWhat != null || options.CheckFile != null)
			{
				return Developer(options);
			}

			bool createdNew;
			// The mutex is requested already owned, and createdNew is false when another process
			// in this session holds the name; the using block keeps it for the whole run.
			using (new Mutex(true, "Local\\Syrero.Cowork.Setup", out createdNew))
			{
				if (!createdNew)
				{
					// A run given a window position is left alone here, matching RunWindow, which
					// shows such windows without activating them.
					if (!options.Silent && string.IsNullOrEmpty(options.At))
					{
						BringFirstForward();
					}
					return 16;
				}

				return options.Silent ? RunSilent(options) : RunWindow(options);
			}
		}

		private static void BringFirstForward()
		{
			// A null class name matches a top-level window of any class with exactly this title.
			var window = FindWindow(null, Title);
			if (window == IntPtr.Zero)
			{
				return;
			}

			ShowWindow(window, SwRestore);
			SetForegroundWindow(window);
		}

		private static void Say(string text)
		{
			var handle = GetStdHandle(StdOutputHandle);
			// A zero handle or -1 (an invalid handle) counts as no output and goes straight to the
			// console or box fallback.
			var fileType = handle == IntPtr.Zero || handle == new IntPtr(-1) ? 0 : GetFileType(handle);

			if (fileType == FileTypeDisk || fileType == FileTypePipe)
			{
				// Passing false for ownership keeps disposing the stream from closing the
				// process's standard output handle.
				using (var stream = new FileStream(new SafeFileHandle(handle, false), FileAccess.Write))
				{
					// Redirected output gets UTF-8 without a byte order mark and a trailing CRLF.
					var bytes = new UTF8Encoding(false).GetBytes(text + "\r\n");
					stream.Write(bytes, 0, bytes.Length);
					stream.Flush();
				}
				return;
			}

			if (AttachConsole(AttachParentProcess))
			{
				Console.OutputEncoding = new UTF8Encoding(false);
				Console.WriteLine(text);
				return;
			}

			MessageBox.Show(text, Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}

		private static int Verify()
		{
			PayloadInfo info;
			try
			{
				info = PayloadStore.Info();
			}
			catch (FormatException ex)
			{
				Say(Usage.NotIntact("the record inside is not valid: " + ex.Message));
				return 10;
			}

			if (PayloadStore.IsPlaceholder)
			{
				Say(Usage.NotIntact("this build carries no installer"));
				return 10;
			}

			// Eight hex digits of a fresh GUID keep concurrent checks from sharing a folder.
			var tempFolder = Path.Combine(Path.GetTempPath(), "Syrero Cowork Setup verify " + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(tempFolder);

			try
			{
				var watch = Stopwatch.StartNew();
				var result = Extractor.Run(PayloadStore.Open(), Path.Combine(tempFolder, "installer.exe"), info, null);

				if (result.DiskFull)
				{
					Say(Usage.NotIntact("there is no room in the temporary folder to check it"));
					return 11;
				}

				if (!result.Ok)
				{
					string reason;
					// Mismatch tells a hash difference apart from a read failure, and a missing
					// error text gets a generic reason.
					if (!result.Mismatch)
					{
						reason = result.Error ?? "it could not be read";
					}
					else
					{
						reason = "its SHA-256 is " + result.Sha256 + " and " + info.Sha256 + " was recorded";
					}

					Say(Usage.NotIntact(reason));
					return 10;
				}

				Say(Usage.Intact(info.Name, info.Version, result.Bytes, result.Sha256, watch.ElapsedMilliseconds));
				return 0;
			}
			finally
			{
				try
				{
					// Cleanup errors are swallowed, so a locked file cannot change the exit code
					// already returned.
					Directory.Delete(tempFolder, true);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Installs with no window and returns 10 for an unusable record, 0 on success, or the code
		/// ExitCodes maps from the failure kind.
		/// </summary>
		private static int RunSilent(Options options)
		{
			PayloadInfo info;
			try
			{
				info = PayloadStore.Info();
			}
			catch (FormatException)
			{
				return 10;
			}

			if (PayloadStore.IsPlaceholder)
			{
				return 10;
			}

			var existing = Machine.FindInstalled(info);
			// The folder comes from --folder first, then the installed copy's folder, then the
			// default, always passed through FolderRules.Clean.
			var folder = FolderRules.Clean(!string.IsNullOrEmpty(options.Folder) ? options.Folder : existing != null ? existing.Folder : Machine.DefaultFolder(info));

			var engine = new InstallEngine();
			var result = engine.Run(new InstallPlan
			{
				Payload = info,
				Folder = folder,
				Update = existing != null,
				InstalledVersion = existing != null ? existing.Version : ""
			});

			if (!string.IsNullOrEmpty(options.LogFile))
			{
				try
				{
					var facts = new ReportFacts
					{
						SetupVersion = PayloadStore.SetupVersion(),
						Payload = info,
						Windows = Machine.WindowsText(),
						Framework = Machine.FrameworkText(),
						State = "silent",
						Update = existing != null,
						InstalledVersion = existing != null ? existing.Version : "",
						Folder = folder,
						Kind = result.Kind,
						InstallerExit = result.Facts.InstallerExit,
						LaunchError = result.Facts.LaunchError,
						Verified = result.Facts.Verified,
						AppRunning = result.Facts.AppRunning,
						FreeOnTarget = result.Facts.FreeOnTarget,
						FreeOnTemp = result.Facts.FreeOnTemp,
						FolderBytes = Machine.FolderBytes(folder),
						UserName = Environment.UserName,
						UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
						LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
						AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
						Temp = Path.GetTempPath()
					};
					// Fraction of the expected installed size present on disk: 50 MB written of
					// 200 MB expected gives 0.25, and -1 means no installed size is recorded.
					facts.Progress = info.InstalledBytes > 0 ? (double)facts.FolderBytes / info.InstalledBytes : -1;
					facts.Journal.AddRange(engine.Journal.Lines());

					File.WriteAllText(options.LogFile, Report.Build(facts), new UTF8Encoding(true));
				}
				catch (Exception)
				{
				}
			}

			if (!result.Ok)
			{
				return ExitCodes.For(result.Kind);
			}

			return 0;
		}

		private static int RunWindow(Options options)
		{
			PayloadInfo info;
			try
			{
				info = PayloadStore.Info();
			}
			catch (FormatException)
			{
				// An unreadable record falls back to a placeholder so the window can still open, on
				// the damaged-installer error.
				info = PayloadInfo.Placeholder();
			}

			// A placeholder record is never matched against installed copies.
			var existing = PayloadStore.IsPlaceholder ? null : Machine.FindInstalled(info);
			var app = NewApplication();
			var window = new MainWindow();

			if (!string.IsNullOrEmpty(options.At))
			{
				// Expects "left,top" in invariant culture, so "120.5,80" places the window at
				// 120.5 and 80, while anything else keeps the default startup location.
				var parts = options.At.Split(',');
				double left, top;
				if (parts.Length == 2
					&& double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left)
					&& double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top))
				{
					window.WindowStartupLocation = WindowStartupLocation.Manual;
					window.Left = left;
					window.Top = top;
					window.ShowInTaskbar = false;
					window.ShowActivated = false;
				}
			}

			var controller = new Controller(window, options, info, existing);

			app.DispatcherUnhandledException += (s, e) =>
			{
				// Marking the exception handled keeps the message loop running so Crash can show
				// the error screen.
				e.Handled = true;
				controller.Crash(e.Exception);
			};

			// Start renders the first screen before the loop shows the window.
			controller.Start();
			app.Run(window);

			// Read only after the loop ends, once the main window has closed.
			return controller.ExitCode;
		}

		private static int Developer(Options options)
		{
			// The Application instance is needed only for its merged resources; the previews do
			// not use the returned value.
			NewApplication();

			if (options.RenderWhat != null)
			{
				return Preview.Run(options);
			}

			return Preview.Check(options);
		}

		private static Application NewApplication()
		{
			// The message loop ends when the main window closes, and among the merged dictionaries
			// the later one wins on duplicate keys.
			return new Application
			{
				ShutdownMode = ShutdownMode.OnMainWindowClose,
				Resources =
				{
					MergedDictionaries =
					{
						(ResourceDictionary)Application.LoadComponent(new Uri("/Syrero Cowork Setup;component/src/Brand/Brand.g.xaml", UriKind.Relative)),
						(ResourceDictionary)Application.LoadComponent(new Uri("/Syrero Cowork Setup;component/src/Brand/Theme.xaml", UriKind.Relative))
					}
				}
			};
		}
	}
}
