/*
 * Wraps one package element of an update listing, reading its id, fileSize, encrypted and link
 * attributes on each access. It places the local download at UpdateDir\id plus an extension chosen
 * by update type.
 */
namespace weldavik.webupdate.client.entities
{
  using System;
  using System.IO;
  using System.Xml;
  using weldavik.webupdate.client.interfaces;

  public class UpdatePackage
  {
    private XmlNode asXml;

    public UpdatePackage(XmlNode asXml, String fileExtension)
    {
      this.asXml = asXml;
      FileExtension = fileExtension;
    }

    public string Id {
      get
      {
        return asXml.Attributes["id"].Value;
      }
    }

    public string FileExtension { get; private set;  }

    public int FileSize
    {
      get
      {
        return Convert.ToInt32(asXml.Attributes["fileSize"].Value);
      }
    }

    public bool HasOwnDecryptionKey
    {
      get
      {
        return asXml.Attributes["encrypted"].Value == "1";
      }
    }

    public string Link
    {
      get
      {
        return asXml.Attributes["link"].Value;
      }
    }

    public string LinkWithoutServerName
    {
      get
      {
        return Link.Substring(Link.IndexOf("/", Link.IndexOf("//") + 2) + 1);
      }
    }

    public string getFQN(UpdateConfigInterface updateConfig)
    {
      return updateConfig.UpdateDir + "\\" + Id + FileExtension;
    }

    public bool IsAlreadyDownloaded(UpdateConfigInterface updateConfig)
    {
      var fileInfo = new FileInfo(getFQN(updateConfig));
      if (!fileInfo.Exists)
      {
        return false;
      }

      // A local file counts as downloaded when its size is within 49 bytes of fileSize either way;
      // with 1000 declared, 1040 on disk passes and 1050 does not.
      return Math.Abs(fileInfo.Length - FileSize) < 50;
    }

    public static string getExtension(UpdateConfigInterface updateConfig, XmlNode asXml)
    {
      // Server and shared updates use .zupd, or .czupd when a custom attribute is present with any
      // value; every other type uses .upd.
      if (updateConfig.Type == UpdateType.SERVER || updateConfig.Type == UpdateType.SHARED)
      {
        if (asXml.Attributes["custom"] == null)
        {
          return ".zupd";
        }

        return ".czupd";
      }

      return ".upd";
    }
  }
}
