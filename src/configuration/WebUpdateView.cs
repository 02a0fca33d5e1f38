/*
 * Builds a dialog for choosing how web updates are obtained: a Client, Shared or Individual work
 * mode plus an update directory. On construction it reads the current mode and path from the
 * injected controller, checks the matching radio button and enables the directory controls unless
 * the mode is Individual. The radio button handlers change that enabling as the user switches
 * modes. OK passes the chosen mode and the text box contents to setCurrentWorkModeAndUpdatePath
 * and closes; Cancel closes without saving.
 */
namespace weldavik.webupdate.client.configuration
{
    using System.Windows.Forms;
    using LocalizationClr;
    public class WebUpdateView : Form
    {
        private readonly IWebUpdateController m_controller;
        private readonly FolderBrowserDialog m_folderBrowserDialog;

        /// <summary>
        /// InitializeComponent must run first because every later setup step writes into controls
        /// it creates.
        /// </summary>
        public WebUpdateView(ILocalizationWrapper localization, IWebUpdateController controller)
        {
            InitializeComponent();
            m_controller = controller;
            m_folderBrowserDialog = new FolderBrowserDialog();
            SetupAllTexts(localization);
            // Setting Checked fires the CheckedChanged handlers, which change the directory
            // controls, so setupUpdateDirs must run afterwards to set their final state.
            setupRadioButtons();
            setupUpdateDirs();
        }

        private void SetupAllTexts(ILocalizationWrapper localization)
        {
            Text = localization.Localize("Config_Caption");
            textBox_Description.Text = localization.Localize("Config_Description");
            radioButton_Client.Text = localization.Localize("Config_Client");
            radioButton_Shared.Text = localization.Localize("Config_Shared");
            radioButton_Indivdiual.Text = localization.Localize("Config_Individual");
            label_UpdateDir.Text = localization.Localize("Config_UpdateDir");
            button_ok.Text = localization.Localize("OK");
            button_cancel.Text = localization.Localize("Cancel");
        }

        private void setupRadioButtons()
        {
            // All three are cleared first; a mode outside the three cases leaves none checked, and
            // OK then saves nothing.
            radioButton_Client.Checked = false;
            radioButton_Shared.Checked = false;
            radioButton_Indivdiual.Checked = false;
            switch (m_controller.getCurrentWorkMode())
            {
                case WebUpdateController.WorkMode.Client:
                    radioButton_Client.Checked = true;
                    break;
                case WebUpdateController.WorkMode.Shared:
                    radioButton_Shared.Checked = true;
                    break;
                case WebUpdateController.WorkMode.Individual:
                    radioButton_Indivdiual.Checked = true;
                    break;
            }
        }

        private void setupUpdateDirs()
        {
            textBox_UpdateDir.Text = m_controller.getUpdatePath();
            // Disabled only for Individual; Client and Shared leave the path box and browse button
            // usable.
            textBox_UpdateDir.Enabled = !(m_controller.getCurrentWorkMode() == WebUpdateController.WorkMode.Individual);
            button_UpdateDir.Enabled = !(m_controller.getCurrentWorkMode() == WebUpdateController.WorkMode.Individual);
        }

        /// <summary>
        /// Enables the directory controls whenever this button's Checked state changes, in either
        /// direction.
        /// </summary>
        private void radioButton_Client_CheckedChanged(object sender, System.EventArgs e)
        {
            textBox_UpdateDir.Enabled = true;
            button_UpdateDir.Enabled = true;
        }

        private void radioButton_Shared_CheckedChanged(object sender, System.EventArgs e)
        {
            textBox_UpdateDir.Enabled = true;
            button_UpdateDir.Enabled = true;
        }

        /// <summary>
        /// Disables the directory controls whenever this button's Checked state changes, in either
        /// direction.
        /// </summary>
        private void radioButton_Indivdiual_CheckedChanged(object sender, System.EventArgs e)
        {
            textBox_UpdateDir.Enabled = false;
            button_UpdateDir.Enabled = false;
        }

        /// <summary>
        /// Also runs on Escape, since this button is the form's CancelButton; the controller is not
        /// called, so a browsed or typed path is dropped.
        /// </summary>
        private void button_cancel_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Also runs on Enter as the AcceptButton; for Individual the disabled box still sends the
        /// path it was loaded with.
        /// </summary>
        private void button_ok_Click(object sender, System.EventArgs e)
        {
            if (radioButton_Client.Checked)
            {
                m_controller.setCurrentWorkModeAndUpdatePath(WebUpdateController.WorkMode.Client, textBox_UpdateDir.Text);
            }
            else if (radioButton_Shared.Checked)
            {
                m_controller.setCurrentWorkModeAndUpdatePath(WebUpdateController.WorkMode.Shared, textBox_UpdateDir.Text);
            }
            else if (radioButton_Indivdiual.Checked)
            {
                m_controller.setCurrentWorkModeAndUpdatePath(WebUpdateController.WorkMode.Individual, textBox_UpdateDir.Text);
            }
            Close();
        }

        private void button_UpdateDir_Click(object sender, System.EventArgs e)
        {
            // Browsing starts from the controller's stored path, not from text typed into the box.
            m_folderBrowserDialog.SelectedPath = m_controller.getUpdatePath();
            // Cancel keeps the text in the box.
            if (m_folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                textBox_UpdateDir.Text = m_folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Releases the designer container only on an explicit Dispose and only if one exists;
        /// base.Dispose then handles the form and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// InitializeComponent never assigns this, so it stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private RadioButton radioButton_Client;
        private RadioButton radioButton_Shared;
        private RadioButton radioButton_Indivdiual;
        private TextBox textBox_Description;
        private TextBox textBox_UpdateDir;
        private Button button_UpdateDir;
        private Label label_UpdateDir;
        private Button button_ok;
        private Button button_cancel;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.radioButton_Client = new System.Windows.Forms.RadioButton();
            this.radioButton_Shared = new System.Windows.Forms.RadioButton();
            this.radioButton_Indivdiual = new System.Windows.Forms.RadioButton();
            this.textBox_Description = new System.Windows.Forms.TextBox();
            this.textBox_UpdateDir = new System.Windows.Forms.TextBox();
            this.button_UpdateDir = new System.Windows.Forms.Button();
            this.label_UpdateDir = new System.Windows.Forms.Label();
            this.button_ok = new System.Windows.Forms.Button();
            this.button_cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // radioButton_Client
            // 
            this.radioButton_Client.AutoSize = true;
            this.radioButton_Client.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.radioButton_Client.Location = new System.Drawing.Point(13, 78);
            this.radioButton_Client.Margin = new System.Windows.Forms.Padding(2);
            this.radioButton_Client.Name = "radioButton_Client";
            this.radioButton_Client.Size = new System.Drawing.Size(111, 17);
            this.radioButton_Client.TabIndex = 0;
            this.radioButton_Client.TabStop = true;
            this.radioButton_Client.Text = "radioButton_Client";
            this.radioButton_Client.UseVisualStyleBackColor = true;
            this.radioButton_Client.CheckedChanged += new System.EventHandler(this.radioButton_Client_CheckedChanged);
            // 
            // radioButton_Shared
            // 
            this.radioButton_Shared.AutoSize = true;
            this.radioButton_Shared.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.radioButton_Shared.Location = new System.Drawing.Point(13, 127);
            this.radioButton_Shared.Margin = new System.Windows.Forms.Padding(2);
            this.radioButton_Shared.Name = "radioButton_Shared";
            this.radioButton_Shared.Size = new System.Drawing.Size(119, 17);
            this.radioButton_Shared.TabIndex = 1;
            this.radioButton_Shared.TabStop = true;
            this.radioButton_Shared.Text = "radioButton_Shared";
            this.radioButton_Shared.UseVisualStyleBackColor = true;
            this.radioButton_Shared.CheckedChanged += new System.EventHandler(this.radioButton_Shared_CheckedChanged);
            // 
            // radioButton_Indivdiual
            // 
            this.radioButton_Indivdiual.AutoSize = true;
            this.radioButton_Indivdiual.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
            this.radioButton_Indivdiual.Location = new System.Drawing.Point(13, 175);
            this.radioButton_Indivdiual.Margin = new System.Windows.Forms.Padding(2);
            this.radioButton_Indivdiual.Name = "radioButton_Indivdiual";
            this.radioButton_Indivdiual.Size = new System.Drawing.Size(130, 17);
            this.radioButton_Indivdiual.TabIndex = 2;
            this.radioButton_Indivdiual.TabStop = true;
            this.radioButton_Indivdiual.Text = "radioButton_Individual";
            this.radioButton_Indivdiual.UseVisualStyleBackColor = true;
            this.radioButton_Indivdiual.CheckedChanged += new System.EventHandler(this.radioButton_Indivdiual_CheckedChanged);
            // 
            // textBox_Description
            // 
            this.textBox_Description.BackColor = System.Drawing.SystemColors.Control;
            this.textBox_Description.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox_Description.Location = new System.Drawing.Point(10, 10);
            this.textBox_Description.Margin = new System.Windows.Forms.Padding(2);
            this.textBox_Description.Multiline = true;
            this.textBox_Description.Name = "textBox_Description";
            this.textBox_Description.Size = new System.Drawing.Size(308, 63);
            this.textBox_Description.TabIndex = 3;
            this.textBox_Description.TabStop = false;
            this.textBox_Description.Text = "BlaBla";
            // 
            // textBox_UpdateDir
            // 
            this.textBox_UpdateDir.Location = new System.Drawing.Point(12, 223);
            this.textBox_UpdateDir.Margin = new System.Windows.Forms.Padding(2);
            this.textBox_UpdateDir.Name = "textBox_UpdateDir";
            this.textBox_UpdateDir.Size = new System.Drawing.Size(271, 20);
            this.textBox_UpdateDir.TabIndex = 4;
            // 
            // button_UpdateDir
            // 
            this.button_UpdateDir.Font = new System.Drawing.Font("Arial Black", 8F, System.Drawing.FontStyle.Bold);
            this.button_UpdateDir.Location = new System.Drawing.Point(285, 222);
            this.button_UpdateDir.Margin = new System.Windows.Forms.Padding(2);
            this.button_UpdateDir.Name = "button_UpdateDir";
            this.button_UpdateDir.Size = new System.Drawing.Size(33, 22);
            this.button_UpdateDir.TabIndex = 5;
            this.button_UpdateDir.Text = "...";
            this.button_UpdateDir.UseVisualStyleBackColor = true;
            this.button_UpdateDir.Click += new System.EventHandler(this.button_UpdateDir_Click);
            // 
            // label_UpdateDir
            // 
            this.label_UpdateDir.AutoSize = true;
            this.label_UpdateDir.Location = new System.Drawing.Point(12, 207);
            this.label_UpdateDir.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label_UpdateDir.Name = "label_UpdateDir";
            this.label_UpdateDir.Size = new System.Drawing.Size(59, 13);
            this.label_UpdateDir.TabIndex = 6;
            this.label_UpdateDir.Text = "Update dir:";
            // 
            // button_ok
            // 
            this.button_ok.Location = new System.Drawing.Point(258, 253);
            this.button_ok.Margin = new System.Windows.Forms.Padding(2, 2, 2, 9);
            this.button_ok.Name = "button_ok";
            this.button_ok.Size = new System.Drawing.Size(60, 23);
            this.button_ok.TabIndex = 7;
            this.button_ok.Text = "Jip";
            this.button_ok.UseVisualStyleBackColor = true;
            this.button_ok.Click += new System.EventHandler(this.button_ok_Click);
            // 
            // button_cancel
            // 
            this.button_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_cancel.Location = new System.Drawing.Point(194, 253);
            this.button_cancel.Margin = new System.Windows.Forms.Padding(2);
            this.button_cancel.Name = "button_cancel";
            this.button_cancel.Size = new System.Drawing.Size(60, 23);
            this.button_cancel.TabIndex = 8;
            this.button_cancel.Text = "Nop";
            this.button_cancel.UseVisualStyleBackColor = true;
            this.button_cancel.Click += new System.EventHandler(this.button_cancel_Click);
            // 
            // WebUpdateView
            // 
            this.AcceptButton = this.button_ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.CancelButton = this.button_cancel;
            this.ClientSize = new System.Drawing.Size(333, 287);
            this.ControlBox = false;
            this.Controls.Add(this.button_cancel);
            this.Controls.Add(this.button_ok);
            this.Controls.Add(this.label_UpdateDir);
            this.Controls.Add(this.button_UpdateDir);
            this.Controls.Add(this.textBox_UpdateDir);
            this.Controls.Add(this.textBox_Description);
            this.Controls.Add(this.radioButton_Indivdiual);
            this.Controls.Add(this.radioButton_Shared);
            this.Controls.Add(this.radioButton_Client);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.Name = "WebUpdateView";
            this.Text = "Web Update";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
