using System;
using System.Windows.Forms;

namespace BelneZa
{
    /// <summary>
    /// Shown after the user finished adding printers: tells where the printers are, offers the
    /// user manual and lets the user turn this dialog off.
    /// </summary>
    public partial class ClosePopUp : Form
    {
        /// <summary>
        /// False when the user asked not to see this dialog again.
        /// </summary>
        public bool showCloseDialog { get; private set; } = true;

        /// <summary>
        /// True when the user asked for the user manual.
        /// </summary>
        public bool ShowUserManual { get; private set; } = false;

        public ClosePopUp()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the dialog up before ShowDialog.
        /// </summary>
        public void ClosePopUpLoad()
        {
            chkDontShowAgain.Checked = !BelneZaUIApp.Userinfo.ShowCloseDialog;
            showCloseDialog = BelneZaUIApp.Userinfo.ShowCloseDialog;
            ShowUserManual = false;
        }

        private void lnkUserManual_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowUserManual = true;
            Close();
        }

        private void ClosePopUp_FormClosed(object sender, FormClosedEventArgs e)
        {
            showCloseDialog = !chkDontShowAgain.Checked;
        }
    }
}
