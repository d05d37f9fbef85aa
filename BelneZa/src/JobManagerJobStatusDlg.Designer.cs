namespace BelneZa
{
	partial class JobManagerJobStatusDlg
	{
		private System.ComponentModel.IContainer components;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.Windows.Forms.DataGridViewCellStyle pagesCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle jobSizeCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(JobManagerJobStatusDlg));
			this.dgJobStatus = new System.Windows.Forms.DataGridView();
			this.printerName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.queueName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.jobName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.mode = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.pages = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.jobSize = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.pdl = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.serverState = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.jobStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.submitTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.restoreTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
			((System.ComponentModel.ISupportInitialize)this.dgJobStatus).BeginInit();
			this.SuspendLayout();
			// 
			// dgJobStatus
			// 
			this.dgJobStatus.AllowUserToAddRows = false;
			this.dgJobStatus.AllowUserToDeleteRows = false;
			this.dgJobStatus.AllowUserToResizeRows = false;
			this.dgJobStatus.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.dgJobStatus.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
			this.dgJobStatus.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.dgJobStatus.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
			this.dgJobStatus.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgJobStatus.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
				this.printerName,
				this.queueName,
				this.jobName,
				this.mode,
				this.pages,
				this.jobSize,
				this.pdl,
				this.serverState,
				this.jobStatus,
				this.submitTime,
				this.restoreTime});
			this.dgJobStatus.Location = new System.Drawing.Point(0, 0);
			this.dgJobStatus.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			this.dgJobStatus.Name = "dgJobStatus";
			this.dgJobStatus.RowHeadersVisible = false;
			this.dgJobStatus.Size = new System.Drawing.Size(927, 201);
			this.dgJobStatus.TabIndex = 0;
			// 
			// printerName
			// 
			this.printerName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.printerName.HeaderText = "Printer";
			this.printerName.Name = "printerName";
			this.printerName.ReadOnly = true;
			this.printerName.Width = 120;
			// 
			// queueName
			// 
			this.queueName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.queueName.HeaderText = "Queue";
			this.queueName.Name = "queueName";
			this.queueName.ReadOnly = true;
			this.queueName.Width = 120;
			// 
			// jobName
			// 
			this.jobName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.jobName.HeaderText = "Job";
			this.jobName.Name = "jobName";
			this.jobName.ReadOnly = true;
			this.jobName.Width = 80;
			// 
			// mode
			// 
			this.mode.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.mode.HeaderText = "Mode";
			this.mode.Name = "mode";
			this.mode.ReadOnly = true;
			this.mode.Width = 70;
			// 
			// pages
			// 
			this.pages.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			pagesCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
			this.pages.DefaultCellStyle = pagesCellStyle;
			this.pages.HeaderText = "Pages";
			this.pages.Name = "pages";
			this.pages.ReadOnly = true;
			this.pages.Width = 50;
			// 
			// jobSize
			// 
			this.jobSize.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			jobSizeCellStyle.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight;
			this.jobSize.DefaultCellStyle = jobSizeCellStyle;
			this.jobSize.HeaderText = "Size";
			this.jobSize.Name = "jobSize";
			this.jobSize.ReadOnly = true;
			this.jobSize.Width = 80;
			// 
			// pdl
			// 
			this.pdl.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.pdl.HeaderText = "PDL";
			this.pdl.Name = "pdl";
			this.pdl.ReadOnly = true;
			this.pdl.Width = 70;
			// 
			// serverState
			// 
			this.serverState.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.serverState.HeaderText = "Server state";
			this.serverState.Name = "serverState";
			this.serverState.ReadOnly = true;
			// 
			// jobStatus
			// 
			this.jobStatus.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.jobStatus.HeaderText = "Job status";
			this.jobStatus.Name = "jobStatus";
			this.jobStatus.ReadOnly = true;
			// 
			// submitTime
			// 
			this.submitTime.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.submitTime.HeaderText = "Submitted";
			this.submitTime.Name = "submitTime";
			this.submitTime.ReadOnly = true;
			this.submitTime.Width = 120;
			// 
			// restoreTime
			// 
			this.restoreTime.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.restoreTime.HeaderText = "Restored";
			this.restoreTime.Name = "restoreTime";
			this.restoreTime.ReadOnly = true;
			this.restoreTime.Width = 120;
			// 
			// JobManagerJobStatusDlg
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7.0f, 15.0f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(926, 200);
			this.Controls.Add(this.dgJobStatus);
			this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			this.KeyPreview = true;
			this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
			this.Name = "JobManagerJobStatusDlg";
			this.Text = "JobManagerJobStatusDlg";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.JobManagerJobStatusDlg_KeyDown);
			((System.ComponentModel.ISupportInitialize)this.dgJobStatus).EndInit();
			this.ResumeLayout(false);

		}

		private System.Windows.Forms.DataGridView dgJobStatus;
		private System.Windows.Forms.DataGridViewTextBoxColumn printerName;
		private System.Windows.Forms.DataGridViewTextBoxColumn queueName;
		private System.Windows.Forms.DataGridViewTextBoxColumn jobName;
		private System.Windows.Forms.DataGridViewTextBoxColumn mode;
		private System.Windows.Forms.DataGridViewTextBoxColumn pages;
		private System.Windows.Forms.DataGridViewTextBoxColumn jobSize;
		private System.Windows.Forms.DataGridViewTextBoxColumn pdl;
		private System.Windows.Forms.DataGridViewTextBoxColumn serverState;
		private System.Windows.Forms.DataGridViewTextBoxColumn jobStatus;
		private System.Windows.Forms.DataGridViewTextBoxColumn submitTime;
		private System.Windows.Forms.DataGridViewTextBoxColumn restoreTime;
	}
}
