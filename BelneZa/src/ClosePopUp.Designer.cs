namespace BelneZa
{
    partial class ClosePopUp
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
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.lblMessage = new System.Windows.Forms.Label();
            this.lnkUserManual = new System.Windows.Forms.LinkLabel();
            this.chkDontShowAgain = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // picLogo
            // 
            this.picLogo.Image = global::BelneZa.Properties.Resources.logo_circle_88;
            this.picLogo.Location = new System.Drawing.Point(22, 22);
            this.picLogo.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(88, 88);
            this.picLogo.TabIndex = 0;
            this.picLogo.TabStop = false;
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(126, 22);
            this.lblMessage.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(240, 66);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "Your printers are added. Choose one of them in the print dialog of any program.";
            // 
            // lnkUserManual
            // 
            this.lnkUserManual.AutoSize = true;
            this.lnkUserManual.Location = new System.Drawing.Point(126, 92);
            this.lnkUserManual.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lnkUserManual.Name = "lnkUserManual";
            this.lnkUserManual.Size = new System.Drawing.Size(104, 15);
            this.lnkUserManual.TabIndex = 1;
            this.lnkUserManual.TabStop = true;
            this.lnkUserManual.Text = "How to print";
            this.lnkUserManual.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkUserManual_LinkClicked);
            // 
            // chkDontShowAgain
            // 
            this.chkDontShowAgain.AutoSize = true;
            this.chkDontShowAgain.Location = new System.Drawing.Point(22, 132);
            this.chkDontShowAgain.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.chkDontShowAgain.Name = "chkDontShowAgain";
            this.chkDontShowAgain.Size = new System.Drawing.Size(160, 19);
            this.chkDontShowAgain.TabIndex = 2;
            this.chkDontShowAgain.Text = "Do not show this again";
            this.chkDontShowAgain.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(274, 127);
            this.btnOK.Margin = new System.Windows.Forms.Padding(0);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(92, 27);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // ClosePopUp
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(388, 172);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.chkDontShowAgain);
            this.Controls.Add(this.lnkUserManual);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.picLogo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = global::BelneZa.Properties.Resources.TorrarioLogo;
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ClosePopUp";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Torrario";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ClosePopUp_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.PictureBox picLogo;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.LinkLabel lnkUserManual;
        private System.Windows.Forms.CheckBox chkDontShowAgain;
        private System.Windows.Forms.Button btnOK;
    }
}
