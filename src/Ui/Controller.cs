/*
 * Drives the setup window as a small state machine: it keeps the current SetupState, target
 * folder, failure kind and last result, and renders a Screen for each state through MainWindow.
 * Window events such as actions, folder edits and link clicks come in through handlers hooked up
 * in the constructor. Install runs a fresh InstallEngine on the thread pool and posts both its
 * status updates and its final result back to the window's dispatcher. Updates that arrive after
 * the state has left Installing are dropped. The controller's journal and the latest engine's
 * journal together feed the report written by SaveReport.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using Syrero.Setup.Engine;
using Syrero.Setup.Logic;

namespace Syrero.Setup.Ui
{
	public sealed class Controller
	{
		private readonly MainWindow win;
		private readonly Options opt;
		private readonly PayloadInfo p;
		private readonly ExistingInstall existing;
		/// <summary>
		/// Target folder, changed by typed edits, Browse, and by Install when updating an existing
		/// copy.
		/// </summary>
		private string folder;
		private SetupState state;
		/// <summary>
		/// Reset to None at the start of each install and set again by a failed run or by Crash.
		/// </summary>
		private FailureKind failure;
		/// <summary>
		/// Latest install result, whose facts are copied into any saved report.
		/// </summary>
		private InstallResult last;
		/// <summary>
		/// Latest engine, kept only so its journal can join the report.
		/// </summary>
		private InstallEngine engine;
		/// <summary>
		/// Either flag makes ExitCode treat the run as a success.
		/// </summary>
		private bool installed;
		private bool opened;
		private double seconds;
		/// <summary>
		/// Bytes reported missing by the last run, shown on the error screen.
		/// </summary>
		private long missing;
		private ReportState report;
		/// <summary>
		/// Fixed at construction by whether an installed copy was found.
		/// </summary>
		private bool update;
		private readonly Journal journal = new Journal();
		/// <summary>
		/// File name only, without its folder, of the last saved report, shown on the error screen.
		/// </summary>
		private string reportFile = "";
		/// <summary>
		/// Captured on success, so OpenApp starts the copy just installed even if the folder field
		/// changes later.
		/// </summary>
		private string installedFolder = "";

		public Controller(MainWindow window, Options options, PayloadInfo payload, ExistingInstall already)
		{
			win = window;
			opt = options;
			p = payload;
			existing = already;
			update = existing != null;
			// Same precedence as silent setup: --folder, then the installed copy's folder, then
			// the default.
			folder = FolderRules.Clean(!string.IsNullOrEmpty(opt.Folder) ? opt.Folder : existing != null ? existing.Folder : Machine.DefaultFolder(p));

			win.Acted += Handle;
			// Edits are cleaned on every change but re-rendered only while the folder screen is
			// showing.
			win.FolderEdited += text =>
			{
				folder = FolderRules.Clean(text);
				ShowFolder();
			};
			win.LinkClicked += OpenLink;

			journal.Add("Setup " + PayloadStore.SetupVersion() + " on " + Machine.WindowsText() + "; "
				+ (existing == null ? "not installed" : "installed " + existing.Version + " in " + existing.Folder));
		}

		public int ExitCode
		{
			get { return Flow.ExitCode(installed || opened, failure); }
		}

		public void Start()
		{
			// Checked before the payload, so an unsupported system always shows that error first.
			if (!Failure.IsSupportedWindows(Environment.OSVersion.Version.Major, Environment.Is64BitOperatingSystem))
			{
				failure = FailureKind.Unsupported;
				Show(SetupState.Error);
				return;
			}

			// A record that could not be read reaches here as the placeholder, whose size is 0.
			if (PayloadStore.IsPlaceholder || p.Bytes <= 0)
			{
				failure = FailureKind.Damaged;
				journal.Add(PayloadStore.IsPlaceholder ? "this build carries no installer" : "the record inside is not valid");
				Show(SetupState.Error);
				return;
			}

			Show(existing != null ? SetupState.Already : SetupState.Welcome);
		}

		/// <summary>
		/// Also clears any earlier report state, and if rendering the error screen itself throws,
		/// the window closes with the failure kept as Other for ExitCode.
		/// </summary>
		public void Crash(Exception e)
		{
			journal.Add("unexpected: " + e);
			failure = FailureKind.Other;
			report = ReportState.None;

			try
			{
				Show(SetupState.Error);
			}
			catch (Exception)
			{
				win.CloseNow();
			}
		}

		private void Show(SetupState s)
		{
			// State is recorded before rendering, so ShowFolder and queued status updates see the
			// new state.
			state = s;
			win.Render(ScreenFor(s));
		}

		private Screen ScreenFor(SetupState s)
		{
			switch (s)
			{
				case SetupState.Welcome:
					return Screens.Welcome(folder);
				case SetupState.Folder:
					return FolderScreen();
				case SetupState.Already:
					return Screens.Already(p, existing != null ? existing.Version : p.Version,
						Machine.IsAppRunning(existing != null ? existing.Folder : folder, p.Exe));
				case SetupState.Done:
					// Math.Round rounds halves to even, so 12.5 seconds shows as 12 and 13.5 as
					// 14.
					return Screens.Done(p, update, (long)Math.Round(seconds));
				case SetupState.Error:
					return Screens.Error(failure, update, missing, report, reportFile);
				default:
					// Covers Installing and any other state: preparing phase, with progress 0 when
					// an installed size is known and -1 otherwise.
					return Screens.Installing(p, update, Phase.Preparing, p.InstalledBytes > 0L ? 0 : -1, 0L, p.Bytes);
			}
		}

		private Screen FolderScreen()
		{
			var drive = FolderRules.DriveOf(folder);
			long needed;
			// SpaceRules gives a need per drive from the temp, target and local app data drives
			// and both sizes; only the target drive's entry is shown, or 0 when the map has none.
			if (!SpaceRules.Needs(
					FolderRules.DriveOf(Path.GetTempPath()),
					drive,
					FolderRules.DriveOf(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
					p.Bytes,
					p.InstalledBytes)
				.TryGetValue(drive, out needed))
			{
				needed = 0L;
			}

			return Screens.Folder(folder, FolderRules.Validate(folder), needed, Machine.FreeBytes(drive));
		}

		private void ShowFolder()
		{
			if (state == SetupState.Folder)
			{
				win.Render(FolderScreen());
			}
		}

		private void Handle(Act act)
		{
			switch (act)
			{
				case Act.ChooseFolder:
					Show(SetupState.Folder);
					return;
				case Act.Back:
					Show(SetupState.Welcome);
					return;
				case Act.Browse:
					Browse();
					return;
				case Act.Install:
					Install();
					return;
				case Act.Retry:
					report = ReportState.None;
					Install();
					return;
				case Act.Open:
					OpenApp();
					return;
				case Act.SaveReport:
					SaveReport();
					return;
				case Act.Close:
					if (Flow.CanClose(state))
					{
						win.CloseNow();
					}
					return;
				default:
					return;
			}
		}

		private void Install()
		{
			if (state == SetupState.Folder)
			{
				// From the folder screen, a nonzero validation result or a space problem blocks
				// the install and re-renders the screen so the user sees why.
				if (FolderRules.Validate(folder) != 0 || FolderScreen().SpaceIsProblem)
				{
					ShowFolder();
					return;
				}
			}

			// Ignores a second Install or Retry while a run is already under way.
			if (state == SetupState.Installing)
			{
				return;
			}

			if (existing != null && string.IsNullOrEmpty(opt.Folder))
			{
				// Without --folder, an update always goes into the installed copy's folder,
				// whatever was picked on screen.
				folder = existing.Folder;
			}

			failure = FailureKind.None;
			installed = false;
			Show(SetupState.Installing);

			var plan = new InstallPlan
			{
				Payload = p,
				Folder = folder,
				Update = update,
				InstalledVersion = existing != null ? existing.Version : ""
			};

			// A new engine for each attempt lets Retry start clean.
			var eng = new InstallEngine();
			engine = eng;

			eng.OnStatus = s =>
			{
				// Run executes on the thread pool, so updates are posted to the UI thread and
				// dropped once the run has finished or crashed, keeping them off the done or error
				// screen.
				win.Dispatcher.BeginInvoke(new Action(() =>
				{
					if (state != SetupState.Installing)
					{
						return;
					}

					double progress = s.Phase == Phase.Preparing ? (p.InstalledBytes > 0L ? 0 : -1) : s.Progress;
					win.Render(Screens.Installing(p, update, s.Phase, progress, s.Done, s.Total));
				}));
			};

			Task.Run(() => eng.Run(plan))
				.ContinueWith(t => win.Dispatcher.BeginInvoke(new Action(() => Finished(t))));
		}

		private void Finished(Task<InstallResult> t)
		{
			InstallResult result;
			// Reading Result on a faulted task would throw, so the fault becomes an Other failure
			// carrying the base exception's message.
			if (t.IsFaulted)
			{
				result = new InstallResult
				{
					Kind = FailureKind.Other,
					Error = t.Exception != null ? t.Exception.GetBaseException().Message : ""
				};
			}
			else
			{
				result = t.Result;
			}

			last = result;
			seconds = result.Seconds;
			missing = result.MissingBytes;

			if (result.Ok)
			{
				installed = true;
				installedFolder = folder;
				Show(SetupState.Done);
				return;
			}

			failure = result.Kind;
			report = ReportState.None;
			Show(SetupState.Error);
		}

		private void Browse()
		{
			var picked = FolderPicker.Pick(new WindowInteropHelper(win).Handle, Strings.FolderTitle, folder);
			// A cancelled picker returns nothing and leaves the folder unchanged.
			if (string.IsNullOrEmpty(picked))
			{
				return;
			}

			folder = FolderRules.Resolve(picked, p.FolderName, HasContent);
			ShowFolder();
		}

		private static bool HasContent(string path)
		{
			try
			{
				return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
			}
			catch (Exception)
			{
				// A folder that cannot be listed is treated as one with content.
				return true;
			}
		}

		private void OpenApp()
		{
			// A just-finished install wins, then the installed copy's folder, then the current
			// folder.
			var appFolder = installed ? installedFolder : existing != null ? existing.Folder : folder;
			var exe = Path.Combine(appFolder, p.Exe);

			journal.Add("open " + exe + (opt.NoLaunch ? " (not started: --no-launch)" : ""));
			// Set even when --no-launch is given or the start fails, so ExitCode still counts the
			// run as a success.
			opened = true;

			if (!opt.NoLaunch)
			{
				try
				{
					var start = new ProcessStartInfo(exe)
					{
						UseShellExecute = false,
						WorkingDirectory = appFolder
					};
					start.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
					Process.Start(start);
				}
				catch (Exception ex)
				{
					journal.Add("the app would not start: " + ex.GetType().Name + " " + ex.Message);
				}
			}

			win.CloseNow();
		}

		private void OpenLink(string url)
		{
			// Only links accepted by Links.IsOurs open, and --no-launch blocks even those.
			if (!Links.IsOurs(url) || opt.NoLaunch)
			{
				return;
			}

			try
			{
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				journal.Add("the browser would not open " + url + ": " + ex.GetType().Name);
			}
		}

		public ReportFacts Facts()
		{
			var facts = new ReportFacts
			{
				SetupVersion = PayloadStore.SetupVersion(),
				Payload = p,
				Windows = Machine.WindowsText(),
				Framework = Machine.FrameworkText(),
				State = state.ToString(),
				Update = update,
				InstalledVersion = existing != null ? existing.Version : "",
				Folder = folder,
				Kind = failure,
				FolderBytes = Machine.FolderBytes(folder),
				UserName = Environment.UserName,
				UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
				LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				Temp = Path.GetTempPath()
			};

			try
			{
				// The window's horizontal DPI scale, or 1 when it cannot be read.
				facts.Scale = VisualTreeHelper.GetDpi(win).DpiScaleX;
			}
			catch (Exception)
			{
				facts.Scale = 1d;
			}

			if (last != null)
			{
				facts.InstallerExit = last.Facts.InstallerExit;
				facts.LaunchError = last.Facts.LaunchError;
				facts.Verified = last.Facts.Verified;
				facts.AppRunning = last.Facts.AppRunning;
				facts.FreeOnTarget = last.Facts.FreeOnTarget;
				facts.FreeOnTemp = last.Facts.FreeOnTemp;
			}

			facts.Progress = p.InstalledBytes > 0 ? (double)facts.FolderBytes / p.InstalledBytes : -1;
			// Controller lines come first, then the latest engine's lines.
			facts.Journal.AddRange(journal.Lines());
			if (engine != null)
			{
				facts.Journal.AddRange(engine.Journal.Lines());
			}

			return facts;
		}

		private void SaveReport()
		{
			try
			{
				// A --log path is written directly with no dialog; otherwise the user picks a
				// file, starting on the desktop.
				var path = opt.LogFile;
				if (string.IsNullOrEmpty(path))
				{
					var dialog = new SaveFileDialog
					{
						Title = Strings.SaveReportTitle,
						FileName = Strings.ReportFileName,
						Filter = "Text (*.txt)|*.txt",
						DefaultExt = ".txt",
						AddExtension = true,
						OverwritePrompt = true,
						InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
					};

					if (!dialog.ShowDialog(win).GetValueOrDefault())
					{
						// Cancelling returns before any re-render and leaves the report state
						// unchanged.
						return;
					}

					path = dialog.FileName;
				}

				// Written as UTF-8 with a byte order mark, and on any error the failure is
				// journalled and the state becomes Failed.
				File.WriteAllText(path, Report.Build(Facts()), new UTF8Encoding(true));
				report = ReportState.Saved;
				reportFile = Path.GetFileName(path);
			}
			catch (Exception ex)
			{
				journal.Add("the report could not be saved: " + ex.GetType().Name + " " + ex.Message);
				report = ReportState.Failed;
			}

			// The error screen is re-rendered to show the new report state, and other screens are
			// left as they are.
			if (state == SetupState.Error)
			{
				win.Render(Screens.Error(failure, update, missing, report, reportFile));
			}
		}
	}
}
