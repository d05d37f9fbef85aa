/*
 * A white loading panel with a logo, a spinner, a status line and a help icon.
 */
namespace BelneZa
{
	using System;
	using System.Windows.Forms;

	using SimpleLog;

	using PixDefault;
	using System.Reflection;
	using System.Runtime.CompilerServices;

	public partial class LoadingControl : UserControl
	{
		public LoadingControl()
		{
			InitializeComponent();
		}

		public void showLoading(MainForm mainForm, string txt, bool doShow = false)
		{
			// Invoke runs this on mainForm's UI thread and blocks the caller until it finishes;
			// resetDlgs runs even in kiosk mode.
			mainForm.Invoke((System.Windows.Forms.MethodInvoker)(() =>
			{
				mainForm.resetDlgs(true);
				if (DefaultValues.getKioskMode(false) == false
					)
				{
					picSpinner.Enabled = true;
					lblStatus.Text = txt;
					if (doShow == true || mainForm.Visible == true
						)
					{
						Visible = true;
						// Toggling TopMost raises the main form above other windows without
						// leaving it pinned there.
						mainForm.TopMost = true;
						mainForm.Show();
						mainForm.TopMost = false;
					}
				}
			}));
			return;
		}

		private void pictureBox2_Click(object sender, EventArgs e)
		{
			string about = "https://docs.example/help/user/";
			Log.Info("LoadingControl: Manual default request {0}",
				about);

			// UseShellExecute has the shell open the URL with its default handler instead of
			// starting it as a program.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(about) { UseShellExecute = true });
		}
	}
}
