/*
 * Runs the web part's example site for the tests, with nginx in front of fastcgi-mono-server4 on
 * two free loopback ports over a fresh temp directory. The constructor copies the binaries, config
 * and layouts page into that directory, writes the site data and store, fills in the nginx config,
 * starts both servers and blocks until the store file is served. Get then writes one .aspx page
 * per call and fetches it, and PostBack resends a fetched page's hidden fields with extra form
 * values. xUnit builds one Host for the "host" collection, and Dispose stops both servers and
 * deletes the directory.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AECalendarListViewWebpart.Tests
{
    /// <summary>
    /// The example's host on free ports of 127.0.0.1: nginx in front of fastcgi-mono-server4, over a
    /// site laid out as example/serve does, with the pages, store and site data that the tests write.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// A unique directory per instance: the "N" format gives 32 hex digits without hyphens, so
        /// parallel runs never share a site, and Dispose deletes it recursively.
        /// </summary>
        public readonly string Site = Path.Combine(Path.GetTempPath(), "aecv-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        /// <summary>The part's Exchange settings: the service account and the test store.</summary>
        public readonly string Account = "Username='svc' Password='secret' MailDomain='contoso.test' ";
        /// <summary>
        /// Account plus a Domain pointing at the served store file; it ends in a space so tests can
        /// append further attributes directly.
        /// </summary>
        public readonly string Exchange;
        /// <summary>
        /// Kept so Dispose can kill it; nginx is not kept, because it is stopped through its own
        /// config with "-s stop".
        /// </summary>
        private readonly Process fastcgi;

        public Host()
        {
            // Walks up from the output directory until a parent holds "example"; if none does,
            // GetDirectoryName ends in null and Path.Combine throws.
            string bin = AppDomain.CurrentDomain.BaseDirectory, root = bin;
            while (!Directory.Exists(Path.Combine(root, "example"))) root = Path.GetDirectoryName(root);
            Directory.CreateDirectory(Path.Combine(Site, "bin"));
            Directory.CreateDirectory(Path.Combine(Site, "tmp"));
            Directory.CreateDirectory(Path.Combine(Site, "App_Data"));
            // The layouts page is placed at the path that the async test requests under
            // _layouts/15.
            Directory.CreateDirectory(Path.Combine(Site, "_layouts/15/AECalendarListViewWebpart"));
            foreach (string dll in new[] { "AECalendarListViewWebpart.dll", "Microsoft.SharePoint.dll", "Microsoft.Exchange.WebServices.dll" })
                File.Copy(Path.Combine(bin, dll), Path.Combine(Site, "bin", dll));
            File.Copy(Path.Combine(root, "example/web.config"), Path.Combine(Site, "web.config"));
            File.Copy(Path.Combine(root, "src/Layouts/AECalendarListViewWebpart/AECalendarListView.aspx"), Path.Combine(Site, "_layouts/15/AECalendarListViewWebpart/AECalendarListView.aspx"));
            File.WriteAllText(Path.Combine(Site, "App_Data/SharePoint.xml"), TestData.SiteData);
            File.WriteAllText(Path.Combine(Site, "store.xml"), TestData.Store);

            int port = FreePort(), fastcgiPort = FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            Exchange = Account + "Domain='file://" + Site + "/store.xml' ";
            // The @SITE@, @PORT@ and @FASTCGI@ placeholders in the example config are replaced, so
            // nginx serves this site and forwards to this fastcgi port.
            File.WriteAllText(Path.Combine(Site, "nginx.conf"), File.ReadAllText(Path.Combine(root, "example/nginx.conf"))
                .Replace("@SITE@", Site).Replace("@PORT@", port.ToString()).Replace("@FASTCGI@", fastcgiPort.ToString()));
            // fastcgi-mono-server4 serves the site as the root application on the second port;
            // UseShellExecute is false so the executable is started directly from PATH.
            fastcgi = Process.Start(new ProcessStartInfo("fastcgi-mono-server4", "/applications=/:" + Site + " /socket=tcp:127.0.0.1:" + fastcgiPort) { UseShellExecute = false });
            Process.Start(new ProcessStartInfo("nginx", "-c " + Site + "/nginx.conf") { UseShellExecute = false });
            // Polls the static store file until nginx answers: attempts 0 to 99 sleep 200 ms after
            // a WebException, about 20 s in all, and at attempt 100 the filter is false, so the
            // exception fails the fixture.
            for (int i = 0; ; i++)
            {
                try { new WebClient().DownloadString(Url + "store.xml"); break; }
                catch (WebException) when (i < 100) { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which is read and released so a server can
        /// bind it next.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Writes a page holding the part in a web part zone and returns its HTML.</summary>
        public string Get(string id, string attributes, string query = "", string script = "", string page = "")
        {
            // The id is the file name, the control ID and the Title, so a repeated id overwrites
            // the page; page goes into the Page directive and script comes before the html tag.
            File.WriteAllText(Path.Combine(Site, id + ".aspx"),
                "<%@ Page Language=\"C#\" " + page + " %>\n" +
                "<%@ Register TagPrefix=\"WebPartPages\" Namespace=\"Microsoft.SharePoint.WebPartPages\" Assembly=\"Microsoft.SharePoint\" %>\n" +
                "<%@ Register TagPrefix=\"AE\" Namespace=\"AECalendarListViewWebpart\" Assembly=\"AECalendarListViewWebpart\" %>\n" +
                script + "<html><head runat=\"server\"><title>t</title></head><body><form runat=\"server\">" +
                "<WebPartPages:WebPartZone runat=\"server\" ID=\"Zone\"><AE:AECalendarListView runat=\"server\" ID=\"" + id + "\" Title=\"" + id + "\" " +
                attributes + " /></WebPartPages:WebPartZone></form></body></html>");
            // The query is appended as given, for example "?wp=1" or "?AEtrace=1".
            return new WebClient().DownloadString(Url + id + ".aspx" + query);
        }

        /// <summary>Posts the page's form back with the given fields added.</summary>
        public string PostBack(string html, string action, NameValueCollection fields)
        {
            // Copies each hidden input (view state, event validation) into fields unless the
            // caller already set that name, so caller values win; only inputs with attributes in
            // exactly this order match.
            foreach (Match m in Regex.Matches(html, "<input type=\"hidden\" name=\"(\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
                if (fields[m.Groups[1].Value] == null) fields.Add(m.Groups[1].Value, m.Groups[2].Value);
            // UploadValues sends a form-encoded POST, and the response bytes are decoded as UTF-8.
            return System.Text.Encoding.UTF8.GetString(new WebClient().UploadValues(Url + action, fields));
        }

        public void Dispose()
        {
            // Waits for the stop command so nginx has exited before the directory is deleted.
            Process.Start("nginx", "-c " + Site + "/nginx.conf -s stop").WaitForExit();
            fastcgi.Kill();
            Directory.Delete(Site, true);
        }
    }

    /// <summary>
    /// Every test class marked [Collection("host")] gets this one Host instance, and tests in the
    /// collection run one after another.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }
}
