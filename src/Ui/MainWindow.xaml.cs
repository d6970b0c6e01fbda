/*
 * Draws the wizard from one Screen value per call to Render and reports what the user does as
 * events. Acted carries an Act, FolderEdited carries the folder field's text, and LinkClicked
 * carries a legal link's address. Buttons hold their Act in Tag, which Render rewrites on each
 * call and OnAct reads back. Two flags keep the window from reporting its own actions: quiet hides
 * Render's writes to the folder field, and closing lets only CloseNow end the window. Any other
 * close becomes Act.Close.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Syrero.Setup.Brand;
using Syrero.Setup.Logic;

namespace Syrero.Setup.Ui
{
	/// <summary>
	/// The wizard's window. It only draws the Screen that it is given and reports what the user
	/// does; the Controller decides.
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// One row per install step, built once in the constructor and refilled by Render while the
		/// install page shows.
		/// </summary>
		private readonly TraceRow[] rows = new TraceRow[Screen.StepCount];
		/// <summary>
		/// Stays null until the first Render, so the first page also counts as new and fades in.
		/// </summary>
		private SetupState? page;
		private bool quiet;
		private bool closing;

		public MainWindow()
		{
			InitializeComponent();
			Title = Strings.WindowTitle;
			MinimizeButton.ToolTip = Strings.Minimize;
			AutomationProperties.SetName(MinimizeButton, Strings.Minimize);
			CloseButton.ToolTip = Strings.Close;
			AutomationProperties.SetName(CloseButton, Strings.Close);
			AutomationProperties.SetName(FolderBox, Strings.FolderField);
			AutomationProperties.SetName(Pen, Strings.ProgressName);
			BrowseButton.Content = Strings.Browse;
			// Render sets Tag only on the primary, secondary and ghost buttons, so these two keep
			// the Act given here.
			BrowseButton.Tag = Act.Browse;
			FolderLinkButton.Tag = Act.ChooseFolder;
			for (int i = 0; i < rows.Length; i++)
			{
				rows[i] = new TraceRow(i);
				StepRows.Children.Add(rows[i]);
			}
			// The links open nothing themselves; a click only raises LinkClicked with the address.
			LegalText.Inlines.Add(new Run(Strings.LegalBefore));
			LegalText.Inlines.Add(Link(Strings.LegalTerms, Links.Terms));
			LegalText.Inlines.Add(new Run(Strings.LegalMiddle));
			LegalText.Inlines.Add(Link(Strings.LegalPrivacy, Links.Privacy));
			LegalText.Inlines.Add(new Run(Strings.LegalAfter));
		}

		/// <summary>
		/// Each new page's content fades in, unless motion is reduced; Preview turns it off.
		/// </summary>
		public bool Fade { get; set; } = true;

		public event Action<Act> Acted;
		public event Action<string> FolderEdited;
		public event Action<string> LinkClicked;

		public void Render(Screen s)
		{
			bool newPage = page != s.State;
			page = s.State;

			TitleText.Text = s.Title;
			Show(LeadText, s.Lead);
			LeadText.Foreground = Res<Brush>(s.LeadIsError ? "Brush.Danger" : "Brush.Ink2");
			LeadText.FontFamily = Res<FontFamily>(s.LeadIsBrand ? "Font.Display" : "Font.Text");
			Show(NoteText, s.Note);
			Show(FactsText, s.Facts);

			FolderBlock.Visibility = Visible(s.State == SetupState.Welcome);
			FolderLabelText.Text = s.FolderLabel;
			FolderPathText.Text = s.FolderPath;
			FolderLinkButton.Content = s.FolderLink;

			FolderEditor.Visibility = Visible(s.State == SetupState.Folder);
			// A redraw leaves the field alone, caret included, while it holds the same path.
			if (FolderRules.Clean(FolderBox.Text) != s.FolderPath)
			{
				// quiet stops OnFolderChanged from sending this write back as a user edit. Text
				// that Clean maps to the same path, such as D:\Apps\ for D:\Apps, is left as
				// typed.
				quiet = true;
				FolderBox.Text = s.FolderPath;
				FolderBox.CaretIndex = FolderBox.Text.Length;
				quiet = false;
			}
			bool problem = s.Problem.Length > 0;
			// A folder problem replaces the space line in the note, and either one turns the note
			// red when it is a problem.
			Show(FolderNoteText, problem ? s.Problem : s.Space);
			FolderNoteText.Foreground = Res<Brush>(problem || s.SpaceIsProblem ? "Brush.Danger" : "Brush.Muted");

			InstallBlock.Visibility = Visible(s.State == SetupState.Installing);
			if (s.State == SetupState.Installing)
			{
				for (int i = 0; i < rows.Length; i++)
				{
					rows[i].Set(s.StepNames[i], s.StepMeta[i], s.Steps[i]);
				}
				// A negative Progress shows the moving bar and leaves Value where it was.
				Pen.IsIndeterminate = s.Progress < 0;
				if (s.Progress >= 0)
				{
					Pen.Value = s.Progress;
				}
				PercentText.Text = s.Percent;
			}

			// An empty label hides the button, so each Screen decides how many of the three
			// buttons show.
			Button(PrimaryButton, s.Primary, s.PrimaryAct);
			Button(SecondaryButton, s.Secondary, s.SecondaryAct);
			Button(GhostButton, s.Ghost, s.GhostAct);
			LegalText.Visibility = Visible(s.Legal);

			// Fades only on a change of page, from transparent to opaque over 220 ms.
			if (newPage && Fade && !Motion.Reduced)
			{
				Body.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
			}
		}

		/// <summary>Closes the window for real; a close from the system only asks the
		/// Controller.</summary>
		public void CloseNow()
		{
			// Set before Close so that OnClosing lets this close through.
			closing = true;
			Close();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			if (!closing)
			{
				e.Cancel = true;
				// Raised after the close has been refused, so that the Controller may close now.
				Dispatcher.BeginInvoke(new Action(() => Raise(Act.Close)));
			}
			base.OnClosing(e);
		}

		private static T Res<T>(string key)
		{
			// FindResource throws when the key is missing from the application's resources.
			return (T)Application.Current.FindResource(key);
		}

		private static Visibility Visible(bool yes)
		{
			return yes ? Visibility.Visible : Visibility.Collapsed;
		}

		private static void Show(TextBlock block, string text)
		{
			block.Text = text;
			block.Visibility = Visible(!string.IsNullOrEmpty(text));
		}

		private static void Button(Button button, string label, Act act)
		{
			button.Content = label;
			button.Tag = act;
			button.Visibility = Visible(!string.IsNullOrEmpty(label));
		}

		private Hyperlink Link(string text, string url)
		{
			Hyperlink link = new Hyperlink(new Run(text)) { Foreground = Res<Brush>("Brush.Gold") };
			link.Click += (s, e) =>
			{
				if (LinkClicked != null)
				{
					LinkClicked(url);
				}
			};
			return link;
		}

		private void Raise(Act act)
		{
			if (Acted != null)
			{
				Acted(act);
			}
		}

		private void OnAct(object sender, RoutedEventArgs e)
		{
			// Because of the cast, any button routed here must hold an Act in its Tag.
			Raise((Act)((Button)sender).Tag);
		}

		private void OnClose(object sender, RoutedEventArgs e)
		{
			Raise(Act.Close);
		}

		private void OnMinimize(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}

		private void OnBandDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void OnFolderChanged(object sender, TextChangedEventArgs e)
		{
			// Sends the text as the user left it, without cleaning it first.
			if (!quiet && FolderEdited != null)
			{
				FolderEdited(FolderBox.Text);
			}
		}
	}
}
