/*
 * Asks the user through a TrayMessage whether to install updates now.
 */
using ClrLib;
using System.Windows.Forms;

namespace weldavik.webupdate.client
{
    class Startup
    {
        public enum Mode
        {
            NewUpdates,
            PendingUpdates,
            CriticalUpdates
        }

        public enum Result
        {
            PerformUpdates,
            PostponeChecking,
            DoNothing
        }

        /// <summary>
        /// Picks the balloon text from the mode, shows the dialog titled with the product name, and
        /// maps the answer. Only OK gives PerformUpdates, and any other result gives
        /// PostponeChecking, so DoNothing is never returned here. New and pending updates share the
        /// same text. A mode outside the three cases keeps the empty text.
        /// </summary>
        public Result AskUser(Mode mode, UpdateConfigInterface updateConfig)
        {
            string ballonText = "";

            switch (mode)
            {
                case Mode.NewUpdates:
                    ballonText = updateConfig.Localization.Localize("Ballon_message");
                    updateConfig.Localization.Localize("Install_Update");
                    break;
                case Mode.PendingUpdates:
                    ballonText = updateConfig.Localization.Localize("Ballon_message");
                    updateConfig.Localization.Localize("Install_Update");
                    break;
                case Mode.CriticalUpdates:
                    ballonText = updateConfig.Localization.Localize("Critical_updates_available");
                    updateConfig.Localization.Localize("Install_Now");
                    break;
            }

            // The using block disposes the dialog even when the method returns from inside it.
            using (TrayMessage ui = new TrayMessage(updateConfig.ProductName, ballonText))
            {
                if (ui.ShowDialog() == DialogResult.OK)
                {
                    return Result.PerformUpdates;
                }
            }
            
            return Result.PostponeChecking;
        }
    }
}
