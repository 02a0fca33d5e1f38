/*
 * Dialog that shows a text fetched over HTTP above a checkbox, and enables Next only while the box
 * is ticked. Callers set AssertLink and AssertText before the form loads, because the Load handler
 * reads both. The status, Next and Cancel texts can be set at any time.
 */
using System;
using System.Windows.Forms;
using ClrLib;
using ClrLib.Logging.Intf;

namespace weldavik.webupdate.client
{
    public partial class AssertUI : Form
    {
        private LoggerInterface m_logger;

        private String _assertLink;
        public String AssertLink
        {
            get { return this._assertLink; }
            set
            {
                this._assertLink = value;
            }
        }

        private String _assertText = null;
        public String AssertText
        {
            get { return this._assertText; }
            set
            {
                this._assertText = value;
            }
        }

        public String StatusText
        {
            set
            {
                this.lbStatus.Text = value;
            }
        }

        public String NextText
        {
            set
            {
                this.btnNext.Text = value;
            }
        }

        public String CancelText
        {
            set
            {
                this.btnCancel.Text = value;
            }
        }

        public AssertUI()
        {
            this.InitializeComponent();
            this.m_logger = new ClrLibLogToWeldavikLogger(GetType());
        }

        /// <summary>
        /// Next closes the dialog with DialogResult.OK, so it can only be chosen while the box is
        /// ticked.
        /// </summary>
        private void cbAssert_CheckedChanged(object sender, EventArgs e)
        {
            this.btnNext.Enabled = this.cbAssert.Checked;
        }

        private void AssertUI_Load(object sender, EventArgs e)
        {
            this.cbAssert.Text = this._assertText;
            // Line feeds become Environment.NewLine because a multiline TextBox breaks lines on
            // the full newline sequence, e.g. "a\nb" then shows on two lines.
            this.tbAssertText.Text = Web.sHttpGetText(this.m_logger, this._assertLink).Replace("\n", Environment.NewLine);
            // Clears the selection so the text doesn't open highlighted.
            this.tbAssertText.SelectionLength = 0;
        }
    }
}
