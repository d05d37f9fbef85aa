namespace BelneZa
{
    partial class InstallControl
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
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle6 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle7 = new System.Windows.Forms.DataGridViewCellStyle();
            this.btnInstall = new System.Windows.Forms.Button();
            this.lblDescription = new System.Windows.Forms.Label();
            this.searchField = new System.Windows.Forms.TextBox();
            this.printerToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.picHelp = new System.Windows.Forms.PictureBox();
            this.prbStatus = new System.Windows.Forms.ProgressBar();
            this.panelNoPrinters = new System.Windows.Forms.Panel();
            this.tbNoNetwork = new System.Windows.Forms.Label();
            this.tbNoPrintersToAdd = new System.Windows.Forms.Label();
            this.picSpinner = new System.Windows.Forms.PictureBox();
            this.panelPrinters = new System.Windows.Forms.Panel();
            this.dgQueues = new System.Windows.Forms.DataGridView();
            this.chkBox = new System.Windows.Forms.DataGridViewImageColumn();
            this.signId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.active = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.printer = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.listIndex = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.panelSearch = new System.Windows.Forms.Panel();
            this.picSearch = new System.Windows.Forms.PictureBox();
            this.pbxLogo = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.picHelp)).BeginInit();
            this.panelNoPrinters.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picSpinner)).BeginInit();
            this.panelPrinters.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgQueues)).BeginInit();
            this.panelSearch.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picSearch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // btnInstall
            // 
            this.btnInstall.Enabled = false;
            this.btnInstall.Location = new System.Drawing.Point(279, 522);
            this.btnInstall.Margin = new System.Windows.Forms.Padding(0);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(92, 27);
            this.btnInstall.TabIndex = 3;
            this.btnInstall.Text = "Hinzufugen";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // lblDescription
            // 
            this.lblDescription.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lblDescription.Location = new System.Drawing.Point(0, 8);
            this.lblDescription.Margin = new System.Windows.Forms.Padding(0, 0, 0, 12);
            this.lblDescription.MaximumSize = new System.Drawing.Size(338, 60);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(338, 54);
            this.lblDescription.TabIndex = 0;
            this.lblDescription.Text = "Select printers to add";
            // 
            // searchField
            // 
            this.searchField.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.searchField.BackColor = System.Drawing.Color.White;
            this.searchField.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.searchField.Location = new System.Drawing.Point(44, 2);
            this.searchField.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.searchField.Name = "searchField";
            this.searchField.Size = new System.Drawing.Size(298, 16);
            this.searchField.TabIndex = 2;
            this.searchField.Text = "Search by printer ID";
            this.searchField.TextChanged += new System.EventHandler(this.searchField_TextChanged);
            this.searchField.Enter += new System.EventHandler(this.searchField_Enter);
            this.searchField.Leave += new System.EventHandler(this.searchField_Leave);
            // 
            // printerToolTip
            // 
            this.printerToolTip.ShowAlways = true;
            // 
            // picHelp
            // 
            this.picHelp.Image = global::BelneZa.Properties.Resources.m_help_20_20;
            this.picHelp.Location = new System.Drawing.Point(30, 522);
            this.picHelp.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.picHelp.Name = "picHelp";
            this.picHelp.Size = new System.Drawing.Size(24, 24);
            this.picHelp.TabIndex = 0;
            this.picHelp.TabStop = false;
            this.printerToolTip.SetToolTip(this.picHelp, "ToolTip\r\n");
            this.picHelp.Click += new System.EventHandler(this.picHelp_Click);
            // 
            // prbStatus
            // 
            this.prbStatus.Location = new System.Drawing.Point(22, 503);
            this.prbStatus.Margin = new System.Windows.Forms.Padding(0, 9, 0, 0);
            this.prbStatus.Name = "prbStatus";
            this.prbStatus.Size = new System.Drawing.Size(346, 12);
            this.prbStatus.TabIndex = 0;
            // 
            // panelNoPrinters
            // 
            this.panelNoPrinters.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelNoPrinters.Controls.Add(this.tbNoNetwork);
            this.panelNoPrinters.Controls.Add(this.tbNoPrintersToAdd);
            this.panelNoPrinters.Controls.Add(this.picSpinner);
            this.panelNoPrinters.Location = new System.Drawing.Point(22, 122);
            this.panelNoPrinters.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.panelNoPrinters.Name = "panelNoPrinters";
            this.panelNoPrinters.Size = new System.Drawing.Size(346, 364);
            this.panelNoPrinters.TabIndex = 0;
            // 
            // tbNoNetwork
            // 
            this.tbNoNetwork.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.tbNoNetwork.Location = new System.Drawing.Point(54, 129);
            this.tbNoNetwork.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.tbNoNetwork.Name = "tbNoNetwork";
            this.tbNoNetwork.Size = new System.Drawing.Size(257, 18);
            this.tbNoNetwork.TabIndex = 0;
            this.tbNoNetwork.Text = "Contact system administrator";
            this.tbNoNetwork.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tbNoPrintersToAdd
            // 
            this.tbNoPrintersToAdd.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.tbNoPrintersToAdd.Location = new System.Drawing.Point(54, 99);
            this.tbNoPrintersToAdd.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.tbNoPrintersToAdd.Name = "tbNoPrintersToAdd";
            this.tbNoPrintersToAdd.Size = new System.Drawing.Size(257, 15);
            this.tbNoPrintersToAdd.TabIndex = 0;
            this.tbNoPrintersToAdd.Text = "Setup Not Complete";
            this.tbNoPrintersToAdd.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // picSpinner
            // 
            this.picSpinner.Image = global::BelneZa.Properties.Resources.loader;
            this.picSpinner.Location = new System.Drawing.Point(144, 28);
            this.picSpinner.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.picSpinner.Name = "picSpinner";
            this.picSpinner.Size = new System.Drawing.Size(41, 46);
            this.picSpinner.TabIndex = 0;
            this.picSpinner.TabStop = false;
            // 
            // panelPrinters
            // 
            this.panelPrinters.Controls.Add(this.dgQueues);
            this.panelPrinters.Controls.Add(this.lblDescription);
            this.panelPrinters.Controls.Add(this.panelSearch);
            this.panelPrinters.Location = new System.Drawing.Point(22, 122);
            this.panelPrinters.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.panelPrinters.Name = "panelPrinters";
            this.panelPrinters.Size = new System.Drawing.Size(346, 372);
            this.panelPrinters.TabIndex = 0;
            // 
            // dgQueues
            // 
            this.dgQueues.AllowUserToAddRows = false;
            this.dgQueues.AllowUserToDeleteRows = false;
            this.dgQueues.AllowUserToResizeColumns = false;
            this.dgQueues.AllowUserToResizeRows = false;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            this.dgQueues.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.dgQueues.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgQueues.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dgQueues.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.dgQueues.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            this.dgQueues.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgQueues.ColumnHeadersVisible = false;
            this.dgQueues.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.chkBox,
            this.signId,
            this.active,
            this.printer,
            this.listIndex});
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgQueues.DefaultCellStyle = dataGridViewCellStyle2;
            this.dgQueues.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dgQueues.Location = new System.Drawing.Point(0, 113);
            this.dgQueues.Margin = new System.Windows.Forms.Padding(4, 3, 0, 3);
            this.dgQueues.MultiSelect = false;
            this.dgQueues.Name = "dgQueues";
            this.dgQueues.ReadOnly = true;
            this.dgQueues.RowHeadersVisible = false;
            this.dgQueues.RowHeadersWidth = 35;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.BottomLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.Color.Transparent;
            this.dgQueues.RowsDefaultCellStyle = dataGridViewCellStyle3;
            this.dgQueues.RowTemplate.DefaultCellStyle.BackColor = System.Drawing.Color.Transparent;
            this.dgQueues.RowTemplate.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.Transparent;
            this.dgQueues.RowTemplate.Height = 18;
            this.dgQueues.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.dgQueues.ShowCellErrors = false;
            this.dgQueues.ShowEditingIcon = false;
            this.dgQueues.Size = new System.Drawing.Size(346, 258);
            this.dgQueues.TabIndex = 1;
            this.dgQueues.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgPrinters_CellContentClick);
            this.dgQueues.CellStateChanged += new System.Windows.Forms.DataGridViewCellStateChangedEventHandler(this.dgPrinters_CellStateChanged);
            this.dgQueues.KeyDown += new System.Windows.Forms.KeyEventHandler(this.dgPrinters_KeyDown);
            // 
            // chkBox
            // 
            this.chkBox.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle4.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle4.NullValue = null;
            dataGridViewCellStyle4.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle4.SelectionForeColor = System.Drawing.Color.Black;
            this.chkBox.DefaultCellStyle = dataGridViewCellStyle4;
            this.chkBox.FillWeight = 9.412619F;
            this.chkBox.HeaderText = "";
            this.chkBox.Name = "chkBox";
            this.chkBox.ReadOnly = true;
            this.chkBox.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.chkBox.Width = 19;
            // 
            // signId
            // 
            this.signId.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            dataGridViewCellStyle5.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            dataGridViewCellStyle5.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle5.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            this.signId.DefaultCellStyle = dataGridViewCellStyle5;
            this.signId.FillWeight = 15.06019F;
            this.signId.HeaderText = "signId";
            this.signId.Name = "signId";
            this.signId.ReadOnly = true;
            this.signId.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.signId.Width = 40;
            // 
            // active
            // 
            this.active.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle6.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle6.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle6.SelectionForeColor = System.Drawing.Color.White;
            this.active.DefaultCellStyle = dataGridViewCellStyle6;
            this.active.FillWeight = 13.40102F;
            this.active.HeaderText = "active";
            this.active.Name = "active";
            this.active.ReadOnly = true;
            this.active.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.active.Width = 16;
            // 
            // printer
            // 
            this.printer.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            dataGridViewCellStyle7.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle7.SelectionBackColor = System.Drawing.Color.Transparent;
            this.printer.DefaultCellStyle = dataGridViewCellStyle7;
            this.printer.FillWeight = 94.12618F;
            this.printer.HeaderText = "Printer Text";
            this.printer.Name = "printer";
            this.printer.ReadOnly = true;
            this.printer.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.printer.Width = 220;
            // 
            // listIndex
            // 
            this.listIndex.FillWeight = 1F;
            this.listIndex.HeaderText = "index";
            this.listIndex.Name = "listIndex";
            this.listIndex.ReadOnly = true;
            this.listIndex.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.listIndex.Visible = false;
            // 
            // panelSearch
            // 
            this.panelSearch.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelSearch.Controls.Add(this.picSearch);
            this.panelSearch.Controls.Add(this.searchField);
            this.panelSearch.Location = new System.Drawing.Point(0, 66);
            this.panelSearch.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.panelSearch.Name = "panelSearch";
            this.panelSearch.Size = new System.Drawing.Size(346, 23);
            this.panelSearch.TabIndex = 0;
            // 
            // picSearch
            // 
            this.picSearch.Image = global::BelneZa.Properties.Resources.m_search_20_20;
            this.picSearch.Location = new System.Drawing.Point(5, 0);
            this.picSearch.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.picSearch.Name = "picSearch";
            this.picSearch.Size = new System.Drawing.Size(24, 24);
            this.picSearch.TabIndex = 8;
            this.picSearch.TabStop = false;
            this.picSearch.Click += new System.EventHandler(this.picSearch_Click);
            // 
            // pbxLogo
            // 
            this.pbxLogo.BackColor = System.Drawing.Color.Transparent;
            this.pbxLogo.BackgroundImage = global::BelneZa.Properties.Resources.logo;
            this.pbxLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pbxLogo.Location = new System.Drawing.Point(21, 14);
            this.pbxLogo.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.pbxLogo.Name = "pbxLogo";
            this.pbxLogo.Size = new System.Drawing.Size(350, 102);
            this.pbxLogo.TabIndex = 0;
            this.pbxLogo.TabStop = false;
            // 
            // InstallControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.picHelp);
            this.Controls.Add(this.prbStatus);
            this.Controls.Add(this.btnInstall);
            this.Controls.Add(this.pbxLogo);
            this.Controls.Add(this.panelPrinters);
            this.Controls.Add(this.panelNoPrinters);
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.Name = "InstallControl";
            this.Size = new System.Drawing.Size(385, 558);
            ((System.ComponentModel.ISupportInitialize)(this.picHelp)).EndInit();
            this.panelNoPrinters.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picSpinner)).EndInit();
            this.panelPrinters.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgQueues)).EndInit();
            this.panelSearch.ResumeLayout(false);
            this.panelSearch.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picSearch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxLogo)).EndInit();
            this.ResumeLayout(false);
        }

        public System.Windows.Forms.PictureBox pbxLogo;
        public System.Windows.Forms.Button btnInstall;
        public System.Windows.Forms.Label lblDescription;
        public System.Windows.Forms.TextBox searchField;
        public System.Windows.Forms.ToolTip printerToolTip;
        public System.Windows.Forms.ProgressBar prbStatus;
        private System.Windows.Forms.PictureBox picSearch;
        public System.Windows.Forms.PictureBox picHelp;
        public System.Windows.Forms.Panel panelNoPrinters;
        public System.Windows.Forms.PictureBox picSpinner;
        public System.Windows.Forms.Label tbNoNetwork;
        public System.Windows.Forms.Label tbNoPrintersToAdd;
        private System.Windows.Forms.Panel panelPrinters;
        private System.Windows.Forms.Panel panelSearch;
        private System.Windows.Forms.DataGridView dgQueues;
        private System.Windows.Forms.DataGridViewImageColumn chkBox;
        private System.Windows.Forms.DataGridViewTextBoxColumn signId;
        private System.Windows.Forms.DataGridViewTextBoxColumn active;
        private System.Windows.Forms.DataGridViewTextBoxColumn printer;
        private System.Windows.Forms.DataGridViewTextBoxColumn listIndex;
    }
}
