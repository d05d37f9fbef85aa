namespace BelneZa
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.installControl = new BelneZa.InstallControl();
            this.loadingControl = new BelneZa.LoadingControl();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.trayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmiStatus = new System.Windows.Forms.ToolStripMenuItem();
            this.tssSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiAddPrinters = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiPrintJobs = new System.Windows.Forms.ToolStripMenuItem();
            this.trayMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // installControl
            // 
            this.installControl.BackColor = System.Drawing.Color.White;
            this.installControl.Location = new System.Drawing.Point(0, 0);
            this.installControl.Margin = new System.Windows.Forms.Padding(0);
            this.installControl.Name = "installControl";
            this.installControl.Size = new System.Drawing.Size(385, 558);
            this.installControl.TabIndex = 0;
            this.installControl.Visible = false;
            // 
            // loadingControl
            // 
            this.loadingControl.BackColor = System.Drawing.Color.White;
            this.loadingControl.Location = new System.Drawing.Point(27, 37);
            this.loadingControl.Margin = new System.Windows.Forms.Padding(0);
            this.loadingControl.Name = "loadingControl";
            this.loadingControl.Size = new System.Drawing.Size(330, 484);
            this.loadingControl.TabIndex = 1;
            this.loadingControl.Visible = false;
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.trayMenu;
            this.notifyIcon.Icon = global::BelneZa.Properties.Resources.TorrarioLogo_ConnectingToService;
            this.notifyIcon.Text = "Torrario";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            // 
            // trayMenu
            // 
            this.trayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiStatus,
            this.tssSeparator,
            this.tsmiAddPrinters,
            this.tsmiPrintJobs});
            this.trayMenu.Name = "trayMenu";
            this.trayMenu.Size = new System.Drawing.Size(181, 76);
            this.trayMenu.Opening += new System.ComponentModel.CancelEventHandler(this.trayMenu_Opening);
            // 
            // tsmiStatus
            // 
            this.tsmiStatus.Enabled = false;
            this.tsmiStatus.Name = "tsmiStatus";
            this.tsmiStatus.Size = new System.Drawing.Size(180, 22);
            this.tsmiStatus.Text = "Connecting ...";
            // 
            // tssSeparator
            // 
            this.tssSeparator.Name = "tssSeparator";
            this.tssSeparator.Size = new System.Drawing.Size(177, 6);
            // 
            // tsmiAddPrinters
            // 
            this.tsmiAddPrinters.Image = global::BelneZa.Properties.Resources.m_printer_32_32;
            this.tsmiAddPrinters.Name = "tsmiAddPrinters";
            this.tsmiAddPrinters.Size = new System.Drawing.Size(180, 22);
            this.tsmiAddPrinters.Text = "Add printers";
            this.tsmiAddPrinters.Click += new System.EventHandler(this.tsmiAddPrinters_Click);
            // 
            // tsmiPrintJobs
            // 
            this.tsmiPrintJobs.Image = global::BelneZa.Properties.Resources.m_print_32_32;
            this.tsmiPrintJobs.Name = "tsmiPrintJobs";
            this.tsmiPrintJobs.Size = new System.Drawing.Size(180, 22);
            this.tsmiPrintJobs.Text = "Print jobs";
            this.tsmiPrintJobs.Click += new System.EventHandler(this.tsmiPrintJobs_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(385, 558);
            this.Controls.Add(this.loadingControl);
            this.Controls.Add(this.installControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = global::BelneZa.Properties.Resources.TorrarioLogo;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Torrario";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.trayMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        public BelneZa.InstallControl installControl;
        public BelneZa.LoadingControl loadingControl;
        public System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip trayMenu;
        private System.Windows.Forms.ToolStripMenuItem tsmiStatus;
        private System.Windows.Forms.ToolStripSeparator tssSeparator;
        private System.Windows.Forms.ToolStripMenuItem tsmiAddPrinters;
        private System.Windows.Forms.ToolStripMenuItem tsmiPrintJobs;
    }
}
