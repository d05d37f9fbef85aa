namespace BelneZa
{
	partial class LoadingControl : System.Windows.Forms.UserControl
	{

		//UserControl überschreibt den Būtigen unbedingten Vorgang zur Bereinigung von Komponenten.
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		//Für Windows Form-Designer erforderlich
		private System.ComponentModel.IContainer components;

		//HINWEIS: Das folgende Verfahren ist für den Windows Form-Designer erforderlich.
		//Das Ändern kann mit dem Windows Form-Designer vorgenommen werden.  
		//Verwenden Sie nicht den Code-Editor zur Bearbeitung.
		private void InitializeComponent()
		{
			this.picSpinner = new System.Windows.Forms.PictureBox();
			this.lblStatus = new System.Windows.Forms.Label();
			this.pbxLogo = new System.Windows.Forms.PictureBox();
			this.picHelp = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)this.picSpinner).BeginInit();
			((System.ComponentModel.ISupportInitialize)this.pbxLogo).BeginInit();
			((System.ComponentModel.ISupportInitialize)this.picHelp).BeginInit();
			this.SuspendLayout();
			// 
			// picSpinner
			// 
			this.picSpinner.Image = BelneZa.Properties.Resources.loader;
			this.picSpinner.Location = new System.Drawing.Point(23, 175);
			this.picSpinner.Margin = new System.Windows.Forms.Padding(0);
			this.picSpinner.Name = "picSpinner";
			this.picSpinner.Size = new System.Drawing.Size(264, 32);
			this.picSpinner.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.picSpinner.TabIndex = 0;
			this.picSpinner.TabStop = false;
			// 
			// lblStatus
			// 
			this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblStatus.Location = new System.Drawing.Point(23, 207);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(264, 36);
			this.lblStatus.TabIndex = 1;
			this.lblStatus.Text = "Loading ...";
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// pbxLogo
			// 
			this.pbxLogo.BackColor = System.Drawing.Color.Transparent;
			this.pbxLogo.BackgroundImage = BelneZa.Properties.Resources.logo;
			this.pbxLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.pbxLogo.Location = new System.Drawing.Point(23, 18);
			this.pbxLogo.Name = "pbxLogo";
			this.pbxLogo.Size = new System.Drawing.Size(264, 88);
			this.pbxLogo.TabIndex = 2;
			this.pbxLogo.TabStop = false;
			// 
			// picHelp
			// 
			this.picHelp.Image = BelneZa.Properties.Resources.m_help_20_20;
			this.picHelp.Location = new System.Drawing.Point(23, 455);
			this.picHelp.Name = "picHelp";
			this.picHelp.Size = new System.Drawing.Size(24, 26);
			this.picHelp.TabIndex = 4;
			this.picHelp.TabStop = false;
			this.picHelp.Click += new System.EventHandler(this.pictureBox2_Click);
			// 
			// LoadingControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.picHelp);
			this.Controls.Add(this.pbxLogo);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.picSpinner);
			this.Name = "LoadingControl";
			this.Size = new System.Drawing.Size(330, 484);
			((System.ComponentModel.ISupportInitialize)this.picSpinner).EndInit();
			((System.ComponentModel.ISupportInitialize)this.pbxLogo).EndInit();
			((System.ComponentModel.ISupportInitialize)this.picHelp).EndInit();
			this.ResumeLayout(false);

		}

		private System.Windows.Forms.PictureBox picSpinner;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.PictureBox picHelp;
		public System.Windows.Forms.PictureBox pbxLogo;
	}
}
