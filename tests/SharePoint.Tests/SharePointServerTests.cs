using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DatabaseUtilCommon;
using Newtonsoft.Json.Linq;
using Tests.Shared;
using WelneTec;
using Xunit;

namespace SharePoint.Tests
{
    public class SharePointServerTests : IClassFixture<ContentServer>
    {
        readonly ContentServer server;

        public SharePointServerTests(ContentServer server)
        {
            this.server = server;
        }

        // attaches a content database; the site HR and its library Shared Documents as the tree hands them to the UI
        (string db, SPFile site, SPFile library) Attach(string form)
        {
            JObject db = JObject.Parse(SharePointAPI.objectToRestore(server.Sql.Server, true, "", "", false, SqlServerStub.User, SqlServerStub.Password,
                server.Mdf(form), Path.ChangeExtension(server.Mdf(form), ".ldf")));
            SPFile site = db["children"].Single(n => (string)n["text"] == "HR")["value"].ToObject<SPFile>();
            SPFile library = JArray.Parse(SharePointAPI.expandTree((string)db["text"], "HR", site)).Single()["value"].ToObject<SPFile>();
            site.RestoreType = SharePointAPI.SITE_LEVEL_RESTORE;
            library.RestoreType = SharePointAPI.LIBRARY_LEVEL_RESTORE;
            return ((string)db["text"], site, library);
        }

        static JObject Check(SPFile input, string url, string password = null) =>
            JObject.Parse(SharePointAPI.CheckSelectedSiteAndLibrary(input, url, SharePointStub.User, password ?? SharePointStub.EncodedPassword));

        [Fact]
        public void CheckSelectedSiteAndLibraryFindsTheOriginalSiteAndLibrary()
        {
            var hr = Attach("2013");
            using (var sp = new SharePointStub())
            {
                try
                {
                    JObject absent = Check(hr.site, sp.Url);
                    Assert.Equal(new[] { 1, 0 }, new[] { (int)absent["valid"], (int)absent["oriSite"] });
                    sp.CreateSite("sites/hr");
                    Assert.Equal(1, (int)Check(hr.site, sp.Url)["oriSite"]);
                    Assert.Equal(0, (int)Check(hr.library, sp.Url + "/sites/hr")["oriList"]);
                    sp.CreateLibrary("sites/hr", "Shared Documents");
                    Assert.Equal(1, (int)Check(hr.library, sp.Url + "/sites/hr")["oriList"]);
                    JObject wrong = Check(hr.site, sp.Url, "d3Jvbmc");
                    Assert.Equal(0, (int)wrong["valid"]);
                    Assert.Equal(126006, (int)wrong["errorCode"]);
                }
                finally
                {
                    SharePointAPI.RemoveDB();
                }
            }
        }

        [Theory]
        [InlineData("2010")]
        [InlineData("2013")]
        public void RestoreDataRestoresSitesAndLibrariesToTheServer(string form)
        {
            var hr = Attach(form);
            using (var sp = new SharePointStub())
            {
                try
                {
                    // list item 2 kept in two versions
                    server.Execute(hr.db, "INSERT INTO AllUserData SELECT * FROM AllUserData WHERE tp_ID = 2");
                    sp.CreateSite("sites/hr");
                    sp.CreateSite("sites/finance");
                    sp.CreateLibrary("sites/finance", "Documents");
                    // each restore below uploads Reports/Q1.bin once; the log lines on the console name every upload
                    TextWriter console = Console.Out, log = new StringWriter();
                    Console.SetOut(log);
                    Restore(hr.db, hr.library, sp.Url + "/sites/hr", "1", "1", null);
                    Assert.Equal(Library("sites/hr/Shared Documents/"), Files(sp.DataFolder));
                    Restore(hr.db, hr.site, sp.Url, "1", null, null);
                    Restore(hr.db, hr.site, sp.Url, "3", null, "hr2");
                    Restore(hr.db, hr.library, sp.Url + "/sites/finance", null, "2", "Documents");
                    Restore(hr.db, hr.library, sp.Url + "/", "1", "3", "Archiv\u00e9");
                    Console.SetOut(console);
                    Assert.Equal(5, Regex.Matches(log.ToString(), @"Files/add\(url='Q1\.bin'").Count);
                    var expected = Site("sites/hr/").Concat(Site("hr2/")).Concat(Library("sites/finance/Documents/")).Concat(Library("Archiv\u00e9/"));
                    Assert.Equal(expected.OrderBy(f => f.Key), Files(sp.DataFolder));
                }
                finally
                {
                    SharePointAPI.RemoveDB();
                }
            }
        }

        // target site and library types: "1" original, "2" existing, "3" new; RestoreData renames its input, so it gets a copy
        static void Restore(string db, SPFile node, string url, string siteType, string libraryType, string target)
        {
            SPFile input = JObject.FromObject(node).ToObject<SPFile>();
            var data = new SharepointServerData { TargetType = "2", ServerUrl = url, TargetSiteType = siteType, TargetLibraryType = libraryType,
                TargetSite = target, TargetLibrary = target, Username = SharePointStub.User, Password = SharePointStub.EncodedPassword };
            Assert.Equal(0, (int)JObject.Parse(SharePointAPI.RestoreData(db, input.Title, input, "", "1", data))["isError"]);
        }

        static IEnumerable<KeyValuePair<string, string>> Library(string folder) => new Dictionary<string, string>
        {
            { folder + "Reports/Q1.bin", "00-01-02-03-04-05-06-FF" },
            { folder + "Welcome.txt", Hex(Encoding.ASCII.GetBytes("Welcome to HR\r\n")) }
        };

        static IEnumerable<KeyValuePair<string, string>> Site(string folder) => Library(folder + "Shared Documents/").Concat(new Dictionary<string, string>
        {
            { folder + "Lists/Tasks/1_.000", Item("Title:Prepare budget", "Notes:Ask Finance for figures") },
            { folder + "Lists/Tasks/2_.000", Item("Title:Book room") },
            { folder + "Lists/Tasks/Attachments/1/plan.txt", Hex(Encoding.ASCII.GetBytes("Budget plan v1\r\n")) }
        });

        // a list item arrives as the UTF-16 text (with its byte order mark) the restore writes
        static string Item(params string[] lines) => Hex(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(string.Join("", lines.Select(l => l + Environment.NewLine)))).ToArray());

        static string Hex(byte[] bytes) => BitConverter.ToString(bytes);

        // every file under the stand-in's data folder but its own state file, by server-relative path
        static IEnumerable<KeyValuePair<string, string>> Files(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f) != "~sharepoint.json")
            .Select(f => new KeyValuePair<string, string>(f.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), Hex(File.ReadAllBytes(f))))
            .OrderBy(f => f.Key).ToList();
    }
}
