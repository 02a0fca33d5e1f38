// Stand-in of the update server: a small HTTP server on 127.0.0.1 that serves a data folder.
//   GET  /updates?product=..&component=..&language=..&version=..  the catalogue's newer packages
//   GET  /updates.xsd                                             the schema of that list
//   GET  /getKey.php?guid=ID                                      a package's own key (404 without)
//   GET  /clog?license=..&id=..                                   a line added to clog.log
//   POST /sysinfo                                                 the body kept as sysinfo.xml
//   GET  /NAME                                                    any file of the folder
// The catalogue, catalogue.xml, holds one Update element a package: the attributes the updater
// reads, file (the package in the folder) and, for encrypted="1", key. "{server}" in a value stands
// for the server's own address.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace weldavik.webupdate.server
{
    public class UpdateServer : IDisposable
    {
        private const string SCHEMA =
            "<?xml version=\"1.0\"?><xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"Updates\">" +
            "<xs:complexType><xs:sequence><xs:element name=\"Update\" minOccurs=\"0\" maxOccurs=\"unbounded\"><xs:complexType>" +
            "<xs:attribute name=\"id\" type=\"xs:string\" use=\"required\"/><xs:attribute name=\"fileSize\" type=\"xs:long\" use=\"required\"/>" +
            "<xs:attribute name=\"link\" type=\"xs:anyURI\" use=\"required\"/><xs:anyAttribute processContents=\"skip\"/>" +
            "</xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element></xs:schema>";

        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_folder;
        private readonly string m_address;

        public UpdateServer(int port, string folder)
        {
            m_folder = Path.GetFullPath(folder);
            m_address = "http://127.0.0.1:" + port;
            m_listener.Prefixes.Add(m_address + "/");
            m_listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private void Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string page = request.Url.AbsolutePath.TrimStart('/');
            try
            {
                if (page == "updates")
                {
                    Send(context, 200, Updates(request));
                }
                else if (page == "updates.xsd")
                {
                    Send(context, 200, SCHEMA);
                }
                else if (page == "getKey.php")
                {
                    XmlElement package = Catalogue().FirstOrDefault(u => u.GetAttribute("id") == request.QueryString["guid"] && u.HasAttribute("key"));
                    Send(context, package == null ? 404 : 200, package == null ? "" : package.GetAttribute("key"));
                }
                else if (page == "clog")
                {
                    File.AppendAllText(Path.Combine(m_folder, "clog.log"), request.QueryString["license"] + ";" + request.QueryString["id"] + Environment.NewLine);
                    Send(context, 200, "OK");
                }
                else if (page == "sysinfo" && request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        File.WriteAllText(Path.Combine(m_folder, "sysinfo.xml"), reader.ReadToEnd());
                    }
                    Send(context, 200, "OK");
                }
                else if (page != "" && !page.Contains("/") && !page.Contains("..") && File.Exists(Path.Combine(m_folder, page)))
                {
                    byte[] file = File.ReadAllBytes(Path.Combine(m_folder, page));
                    context.Response.ContentLength64 = file.Length;
                    context.Response.OutputStream.Write(file, 0, file.Length);
                    context.Response.Close();
                }
                else
                {
                    Send(context, 404, "");
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(request.Url + ": " + e.Message);
                Send(context, 500, "");
            }
        }

        /// <summary>
        /// The catalogue's packages of the asked component and language with a higher version, as
        /// the updater reads them; no component asked: an empty list.
        /// </summary>
        private string Updates(HttpListenerRequest request)
        {
            var answer = new XmlDocument();
            answer.AppendChild(answer.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement updates = answer.CreateElement("Updates");
            answer.AppendChild(updates);
            XmlAttribute schemaLocation = answer.CreateAttribute("xsi", "schemaLocation", "http://www.w3.org/2001/XMLSchema-instance");
            schemaLocation.Value = m_address + "/updates.xsd";
            updates.Attributes.Append(schemaLocation);
            foreach (XmlElement package in Catalogue())
            {
                if (Same(package.GetAttribute("component"), request.QueryString["component"])
                    && Same(package.GetAttribute("language"), request.QueryString["language"])
                    && Number(package.GetAttribute("version")) > Number(request.QueryString["version"]))
                {
                    XmlElement update = answer.CreateElement("Update");
                    foreach (XmlAttribute attribute in package.Attributes)
                    {
                        if (attribute.Name != "file" && attribute.Name != "key")
                        {
                            update.SetAttribute(attribute.Name, attribute.Value.Replace("{server}", m_address));
                        }
                    }
                    string file = package.GetAttribute("file");
                    update.SetAttribute("fileSize", new FileInfo(Path.Combine(m_folder, file)).Length.ToString());
                    update.SetAttribute("link", m_address + "/" + file);
                    updates.AppendChild(update);
                }
            }
            return answer.OuterXml;
        }

        private XmlElement[] Catalogue()
        {
            var catalogue = new XmlDocument();
            catalogue.Load(Path.Combine(m_folder, "catalogue.xml"));
            return catalogue.DocumentElement.ChildNodes.OfType<XmlElement>().ToArray();
        }

        private static bool Same(string a, string b)
        {
            return b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static long Number(string text)
        {
            long number;
            return long.TryParse(text, out number) ? number : 0;
        }

        private static void Send(HttpListenerContext context, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// UpdateServer.exe PORT FOLDER: serves until it is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            using (new UpdateServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Update server on http://127.0.0.1:" + args[0] + "/ serving " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
