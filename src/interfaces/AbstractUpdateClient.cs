/*
 * Defines the update client as an abstract Windows Forms form, so a concrete client supplies
 * config, mode, process id, status text and message boxes.
 */
namespace weldavik.webupdate.client.interfaces
{
  using System.Windows.Forms;
  
  public abstract class AbstractUpdateClient : Form, UpdateClientInterface
  {
    public abstract UpdateConfigInterface Config { get; set; }
    public abstract Mode CurrentMode { get; set; }
    public abstract int WuOfWuId { get; set; }

    public abstract void SetSubStatusMessage(string message);

    public abstract DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
  }
}
