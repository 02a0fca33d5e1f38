namespace weldavik.webupdate.client
{
    partial class AssertUI
    {
        /// <summary>
        /// Benötigte Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel panAssert;
        private System.Windows.Forms.CheckBox cbAssert;
        private System.Windows.Forms.TextBox tbAssertText;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Panel panTop;
        private System.Windows.Forms.Label lbStatus;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnCancel;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AssertUI));
            this.panAssert = new System.Windows.Forms.Panel();
            this.cbAssert = new System.Windows.Forms.CheckBox();
            this.tbAssertText = new System.Windows.Forms.TextBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.panTop = new System.Windows.Forms.Panel();
            this.lbStatus = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btnNext = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.panAssert.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.panTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // panAssert
            // 
            this.panAssert.Controls.Add(this.tbAssertText);
            this.panAssert.Controls.Add(this.cbAssert);
            this.panAssert.Location = new System.Drawing.Point(0, 46);
            this.panAssert.Name = "panAssert";
            this.panAssert.Size = new System.Drawing.Size(390, 197);
            this.panAssert.TabIndex = 5;
            // 
            // cbAssert
            // 
            this.cbAssert.AutoSize = true;
            this.cbAssert.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.cbAssert.Location = new System.Drawing.Point(4, 155);
            this.cbAssert.Name = "cbAssert";
            this.cbAssert.Size = new System.Drawing.Size(80, 17);
            this.cbAssert.TabIndex = 1;
            this.cbAssert.Text = "checkBox1";
            this.cbAssert.UseVisualStyleBackColor = true;
            this.cbAssert.CheckedChanged += new System.EventHandler(this.cbAssert_CheckedChanged);
            // 
            // tbAssertText
            // 
            this.tbAssertText.BackColor = System.Drawing.Color.White;
            this.tbAssertText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tbAssertText.HideSelection = false;
            this.tbAssertText.Location = new System.Drawing.Point(3, 3);
            this.tbAssertText.Margin = new System.Windows.Forms.Padding(6);
            this.tbAssertText.Multiline = true;
            this.tbAssertText.Name = "tbAssertText";
            this.tbAssertText.ReadOnly = true;
            this.tbAssertText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbAssertText.Size = new System.Drawing.Size(384, 143);
            this.tbAssertText.TabIndex = 0;
            this.tbAssertText.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = global::weldavik.webupdate.client.Properties.Resources.line;
            this.pictureBox2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pictureBox2.InitialImage = global::weldavik.webupdate.client.Properties.Resources.line;
            this.pictureBox2.Location = new System.Drawing.Point(-16, 36);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(413, 4);
            this.pictureBox2.TabIndex = 8;
            this.pictureBox2.TabStop = false;
            // 
            // panTop
            // 
            this.panTop.BackColor = System.Drawing.SystemColors.Menu;
            this.panTop.Controls.Add(this.lbStatus);
            this.panTop.Location = new System.Drawing.Point(0, 0);
            this.panTop.Name = "panTop";
            this.panTop.Size = new System.Drawing.Size(390, 40);
            this.panTop.TabIndex = 7;
            // 
            // lbStatus
            // 
            this.lbStatus.AutoSize = true;
            this.lbStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.5F, System.Drawing.FontStyle.Bold);
            this.lbStatus.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lbStatus.Location = new System.Drawing.Point(13, 13);
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.Size = new System.Drawing.Size(45, 15);
            this.lbStatus.TabIndex = 0;
            this.lbStatus.Text = "status";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::weldavik.webupdate.client.Properties.Resources.line;
            this.pictureBox1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pictureBox1.InitialImage = global::weldavik.webupdate.client.Properties.Resources.line;
            this.pictureBox1.Location = new System.Drawing.Point(-16, 239);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(413, 4);
            this.pictureBox1.TabIndex = 9;
            this.pictureBox1.TabStop = false;
            // 
            // btnNext
            // 
            this.btnNext.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnNext.Enabled = false;
            this.btnNext.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnNext.Location = new System.Drawing.Point(203, 246);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(75, 23);
            this.btnNext.TabIndex = 10;
            this.btnNext.Text = "&Next >";
            this.btnNext.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnCancel.Location = new System.Drawing.Point(284, 246);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 11;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // AssertUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(391, 281);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.panTop);
            this.Controls.Add(this.panAssert);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AssertUI";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "DDScad";
            this.Load += new System.EventHandler(this.AssertUI_Load);
            this.panAssert.ResumeLayout(false);
            this.panAssert.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.panTop.ResumeLayout(false);
            this.panTop.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
