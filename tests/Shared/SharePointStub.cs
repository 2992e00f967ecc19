// Runs the SharePoint server stand-in (stubs/SharePoint) for a test: a free port on 127.0.0.1, a
// temporary data folder and one user; stopped and cleaned up on Dispose.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Tests.Shared
{
    public sealed class SharePointStub : IDisposable
    {
        public const string User = @"CONTOSO\spadmin";
        public const string Password = "Passw0rd!";

        // the password as the UI hands it to the API (base64url)
        public static readonly string EncodedPassword = Convert.ToBase64String(Encoding.ASCII.GetBytes(Password)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        readonly Process process;

        public string Url { get; }
        public string DataFolder { get; }

        public SharePointStub()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port;
            DataFolder = Path.Combine(Path.GetTempPath(), "sharepoint-" + Guid.NewGuid().ToString("N"));
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("stubs not found above the tests");
            }
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(root, "stubs", "SharePoint", "bin", "Debug", "SharePoint.dll") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["SHAREPOINT_PORT"] = port.ToString();
            start.EnvironmentVariables["SHAREPOINT_DATA"] = DataFolder;
            start.EnvironmentVariables["SHAREPOINT_USER"] = User;
            start.EnvironmentVariables["SHAREPOINT_PASSWORD"] = Password;
            process = Process.Start(start);
            if (process.StandardOutput.ReadLine() == null)
            {
                throw new InvalidOperationException("The SharePoint stand-in did not start");
            }
        }

        // Creates the sites along a server-relative URL ("sites/hr") that do not exist yet
        public void CreateSite(string url)
        {
            string parent = Url;
            foreach (string leaf in url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    Client(null).DownloadString(parent + "/" + leaf + "/_api/web");
                }
                catch (WebException)
                {
                    Client(parent).UploadString(parent + "/_api/web/webs/add", "{\"parameters\":{\"Url\":\"" + leaf + "\",\"Title\":\"" + leaf + "\",\"WebTemplate\":\"STS#0\"}}");
                }
                parent += "/" + leaf;
            }
        }

        // Creates a document library on the site at a server-relative URL ("" for the root site)
        public void CreateLibrary(string site, string title)
        {
            Client(Url + "/" + site).UploadString(Url + "/" + site + "/_api/web/lists", "{\"Title\":\"" + title + "\",\"BaseTemplate\":101}");
        }

        WebClient Client(string site)
        {
            var client = new WebClient { Credentials = new NetworkCredential(User, Password) };
            client.Headers["Accept"] = "application/json;odata=verbose";
            if (site != null)
            {
                string info = client.UploadString(site + "/_api/contextinfo", "");
                client.Headers["X-RequestDigest"] = Regex.Match(info, "\"FormDigestValue\":\"([^\"]*)\"").Groups[1].Value;
                client.Headers["Content-Type"] = "application/json;odata=verbose";
            }
            return client;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            process.Dispose();
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }
    }
}
