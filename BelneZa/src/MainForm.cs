using System;
using System.Drawing;
using System.Windows.Forms;
using UICommunication;

namespace BelneZa
{
    /// <summary>
    /// The UI app's window and its tray icon. The window hosts InstallControl and LoadingControl,
    /// one at a time; it is created hidden and only hides when the user closes it.
    /// </summary>
    public partial class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hides the hosted controls, so the caller shows its own. Without keepWindow the window
        /// hides too.
        /// </summary>
        public void resetDlgs(bool keepWindow)
        {
            installControl.Visible = false;
            loadingControl.Visible = false;
            if (!keepWindow)
            {
                Hide();
            }
        }

        public void setTrayState(Icon icon, string text)
        {
            notifyIcon.Icon = icon;
            // The tray tip takes at most 127 characters.
            notifyIcon.Text = text.Length > 127 ? text.Substring(0, 127) : text;
        }

        public void setStatus(string text)
        {
            tsmiStatus.Text = text;
        }

        public void showNotification(string title, string text, ToolTipIcon icon)
        {
            notifyIcon.ShowBalloonTip(5000, title, text, icon);
        }

        public void showTrayMenu()
        {
            trayMenu.Show(Cursor.Position);
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                resetDlgs(false);
            }
        }

        private void tsmiAddPrinters_Click(object sender, EventArgs e)
        {
            BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.InstallPrinters, null), false);
        }

        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.InstallPrinters, null), false);
        }

        private void tsmiPrintJobs_Click(object sender, EventArgs e)
        {
            // The service answers with JobManagerJobListReq, which opens JobManagerJobStatusDlg.
            if (BelneZaUIApp._isConnected)
            {
                BelneZaUIApp.sendMessage((int)UIComm.UItasks.GetJobServerState, null);
            }
        }

        private void trayMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The answer (StatusRsp) updates the status line.
            BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.StatusReq, null), false);
        }
    }
}
