/*
 * Forwards each progress value written through the progress interface to the update client's
 * progress bar.
 */
using ClrLib;

namespace weldavik.webupdate.client
{
  public class WebupdateProgess : IWeldavikProgress
  {
    private readonly UpdateClient m_updateClient;

    public WebupdateProgess(UpdateClient updateClient)
    {
      this.m_updateClient = updateClient;
    }

    public int Value 
    { 
      set
      {
        m_updateClient.ProgressBarValue(value);
      }
    }
  }
}
