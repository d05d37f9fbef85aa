/*
 * Lists managed print jobs in a read-only grid and keeps asking for fresh job data while the
 * dialog is open. The constructor starts a 250 ms timer. On each tick, and whenever F5 is pressed,
 * a GetJobServerState event is queued on the application event queue, but the timer does so only
 * while the form is visible. setValues rebuilds every row from the list it is given and then shows
 * the form and brings it to the front.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using UICommunication;
using SimpleLog;
using PixDefault;

namespace BelneZa
{
	public partial class JobManagerJobStatusDlg : System.Windows.Forms.Form
	{
		public JobManagerJobStatusDlg()
		{
			InitializeComponent();

			// 250 ms means up to four state requests per second while the dialog is visible.
			contentUpdateTimer.Interval = 250;
			contentUpdateTimer.Tick += ContentUpdateTimer_Tick;
			contentUpdateTimer.Start();
		}
		private Timer contentUpdateTimer = new Timer();

		public void setValues(List<JobInformation.JobDataForUI> info)
		{
			Text = "See all managed jobs";

			// Only some headers go through the translation lookup; the others are reset to fixed
			// English text on every call.
			printerName.HeaderText = CaptionInformation.LanguageManager.GetTranslation("Printer");
			queueName.HeaderText = "Queue";
			jobName.HeaderText = CaptionInformation.LanguageManager.GetTranslation("DocumentName");
			jobSize.HeaderText = CaptionInformation.LanguageManager.GetTranslation("Size");
			pages.HeaderText = CaptionInformation.LanguageManager.GetTranslation("PPages");
			mode.HeaderText = "Mode";
			pdl.HeaderText = "PDL";
			serverState.HeaderText = "Server state";
			jobStatus.HeaderText = "Job status";
			submitTime.HeaderText = "Submitted";
			restoreTime.HeaderText = "Restored";

			// Clearing first makes each call replace the rows instead of appending duplicates; an
			// empty list leaves an empty grid, but the form is still shown.
			dgJobStatus.Rows.Clear();
			foreach (var wd in info)
			{
				var modestring = wd.jobinfo.mode.ToString();
				var systemstate = wd.serverState.ToString();
				var jobstate = wd.printJobStatus.ToString();

				// Values must follow the designer's column order. The size uses the current
				// culture's group separators, so 1234567 shows as "1,234,567" in en-US.
				dgJobStatus.Rows.Add(
					wd.PrinterName,
					wd.QueueName,
					wd.jobinfo.jobName,
					modestring,
					wd.jobinfo.pageCount,
					string.Format("{0:n0}", wd.jobinfo.printJobSize),
					wd.jobinfo.pdl.ToString(),
					systemstate,
					jobstate,
					wd.jobinfo.submitTime,
					wd.jobinfo.restoreTime);
			}

			this.Show();
			this.BringToFront();
		}

		private void JobManagerJobStatusDlg_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.F5)
			{
				BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.GetJobServerState, null), false);
			}
		}

		private void ContentUpdateTimer_Tick(object sender, EventArgs e)
		{
			// A hidden dialog sends no requests even though its timer keeps ticking.
			if (Visible == true)
			{
				BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.GetJobServerState, null), false);
			}
		}
	}
}
