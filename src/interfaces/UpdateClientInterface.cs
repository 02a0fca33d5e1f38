/*
 * Exposes an update client's configuration, its active mode and a settable id, and lets callers
 * post status text or show a message box.
 */
namespace weldavik.webupdate.client.interfaces
{
    using System.Windows.Forms;
    using client;
    public interface UpdateClientInterface
    {
        UpdateConfigInterface Config    { get; }
        Mode CurrentMode                { get; }
        int WuOfWuId                    { get; set; }
        void SetSubStatusMessage(string message);
        DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
    }
}
