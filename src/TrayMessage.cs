using System.Collections.Generic;
using System.Windows.Forms;

namespace weldavik.webupdate.client
{
    /// <summary>
    /// Shows one balloon in the tray. The click and close handlers hide the icon, which ends
    /// ShowDialog, so MessageResult can be read once it returns.
    /// </summary>
    public class TrayMessage : System.IDisposable
    {
        public enum Result
        {
            MessageClicked,
            MessageTimeout,
            MessageClosed,
        }

        /// <summary>
        /// Holds every icon this class has shown, so HideIcons can take them all out of the tray at
        /// once.
        /// </summary>
        public static List<NotifyIcon> Icons = new List<NotifyIcon>();

        public Result MessageResult { get; set; }

        NotifyIcon m_notifyIcon = new NotifyIcon();

        public TrayMessage(string title, string message)
        {
            if (title != "" && message != "")
            {
                m_notifyIcon.Icon = Properties.Resources.web;

                m_notifyIcon.Visible = true;

                // The handlers are attached before the balloon is shown, so an early click or
                // close is not missed.
                m_notifyIcon.BalloonTipClicked += new System.EventHandler(this.MessageClicked);
                m_notifyIcon.BalloonTipClosed += new System.EventHandler(this.MessageClosed);
                m_notifyIcon.ShowBalloonTip(int.MaxValue, title, message, ToolTipIcon.None);

                Icons.Add(m_notifyIcon);
            }
            else
            {
                // With an empty title or text no balloon is shown, so the message loop is ended at
                // once, and nothing was clicked.
                MessageResult = Result.MessageTimeout;
                Application.ExitThread();
            }
        }

        /// <summary>
        /// Handles this thread's messages until the click or close handler ends the loop by hiding
        /// the icon: OK when the balloon was clicked. (Under Mono, Application.ExitThread does not
        /// reach a loop on a thread other than the program's first, so the loop watches the icon.)
        /// </summary>
        public DialogResult ShowDialog()
        {
            // Stays so when the icon is hidden from outside (HideIcons) instead of answered.
            MessageResult = Result.MessageTimeout;
            while (m_notifyIcon != null && m_notifyIcon.Visible)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            return MessageResult == Result.MessageClicked ? DialogResult.OK : DialogResult.Cancel;
        }

        ~TrayMessage()
        {
            Dispose(false);
        }

        public static void HideIcons()
        {
            foreach (NotifyIcon icon in Icons.ToArray())
            {
                icon.Visible = false;
            }
        }

        private void MessageClicked(object sender, System.EventArgs e)
        {
            MessageResult = Result.MessageClicked;
            // Hiding the icon removes it from the tray right away instead of leaving it there
            // until the process exits.
            m_notifyIcon.Visible = false;
        }

        private void MessageClosed(object sender, System.EventArgs e)
        {
            // A clicked balloon closes as well (Mono raises both); the click, which hid the icon,
            // stands.
            if (m_notifyIcon == null || !m_notifyIcon.Visible)
            {
                return;
            }
            MessageResult = Result.MessageClosed;
            m_notifyIcon.Visible = false;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the NotifyIcon is released. The finalizer passes false and so releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_notifyIcon != null)
                {
                    Icons.Remove(m_notifyIcon);
                    m_notifyIcon.Dispose();
                    m_notifyIcon = null;
                }
            }
        }

    }
}
