using System;
using System.Windows.Forms;

namespace Syrero.Setup.Ui
{
	/// <summary>The folder dialog of Windows Forms, owned by the wizard's window.</summary>
	public static class FolderPicker
	{
		/// <summary>The folder that the user picks; null when cancelled.</summary>
		public static string Pick(IntPtr owner, string title, string initialFolder)
		{
			using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = title, SelectedPath = initialFolder ?? "", ShowNewFolderButton = true })
			{
				return dialog.ShowDialog(new Owner(owner)) == DialogResult.OK ? dialog.SelectedPath : null;
			}
		}

		private sealed class Owner : IWin32Window
		{
			private readonly IntPtr handle;

			public Owner(IntPtr handle)
			{
				this.handle = handle;
			}

			public IntPtr Handle
			{
				get { return handle; }
			}
		}
	}
}
