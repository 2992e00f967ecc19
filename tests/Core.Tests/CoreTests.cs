using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Tests.Shared;
using Xunit;

namespace Core.Tests
{
    public class CoreTests
    {
        [Fact]
        public void CSLogWritesLeveledLinesAndChangePathMovesThem()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string first = Path.Combine(dir, "first.log"), second = Path.Combine(dir, "second.log");
            var log = new CSLogLib.CSLog(first);
            log.Info("alpha {0}", 1);
            log.Error("beta");
            log.Info("{\"k\": 1}");
            log.ChangePath(second);
            log.Warn("gamma");
            NLog.LogManager.Flush();
            string firstText = File.ReadAllText(first), secondText = File.ReadAllText(second);
            Assert.Matches(@"\[I\] \[.*\] alpha 1", firstText);
            Assert.Contains("[E]", firstText);
            Assert.Contains("] {\"k\": 1}", firstText);
            Assert.DoesNotContain("gamma", firstText);
            Assert.Matches(@"\[W\] \[.*\] gamma", secondText);
        }

        [Fact]
        public void BothLoggersWriteTheirOwnFile()
        {
            File.Delete("SqlGLR.log");
            File.Delete("SharepointGLR.log");
            ErrorHandling_SQL.Logger.Open();
            ErrorHandling_SQL.Logger.Info("sql info line");
            ErrorHandling_SQL.Logger.Error("sql error line");
            LogErrorsOnly();
            ErrorHandling_SQL.Logger.Error("sql error at error level");
            ErrorHandling_SQL.Logger.Error("sql error with exception", new Exception("sql cause"));
            ErrorHandling_SQL.Logger.Error(new Exception("sql exception alone"));
            ErrorHandling_SQL.Logger.Close();
            ErrorHandling_Share.Logger.Open();
            ErrorHandling_Share.Logger.Info("share info line");
            ErrorHandling_Share.Logger.Error("share error line");
            LogErrorsOnly();
            ErrorHandling_Share.Logger.Error("share error at error level");
            ErrorHandling_Share.Logger.Close();
            string sql = File.ReadAllText("SqlGLR.log"), share = File.ReadAllText("SharepointGLR.log");
            Assert.Contains("INFO  sql info line", sql);
            Assert.Contains("ERROR sql error line", sql);
            Assert.Contains("INFO  share info line", share);
            Assert.Contains("ERROR share error line", share);
            Assert.Contains("ERROR sql error at error level", sql);
            Assert.Contains("ERROR sql error with exception\nSystem.Exception: sql cause", sql.Replace("\r", ""));
            Assert.Contains("ERROR sql exception alone", sql);
            Assert.Contains("ERROR share error at error level", share);
        }

        private static void LogErrorsOnly()
        {
            var hierarchy = (log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository();
            hierarchy.Root.Level = log4net.Core.Level.Error;
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }

        [Fact]
        public void ErrorCodesMapToMessages()
        {
            Assert.Contains("Unable to detach the database", ErrorHandling_Share.Exchandling.GetErrorMessage(ErrorHandling_Share.ErrorCode.UNABLE_TO_DETACH));
            Assert.Equal("999999", ErrorHandling_Share.Exchandling.GetErrorMessage("999999"));
            Assert.Equal("125004", ErrorHandling_SQL.Exchandling.GetErrorMessage("125004"));
        }

        [Fact]
        public void RtfBecomesPlainText()
        {
            Assert.Equal("Hello bold world", ConvertRtfToPlainText.ConvertRtf.ConvertRtfData(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Hello {\b bold} world}"));
        }

        [Fact]
        public void StartReportsMissingSqlServerAndExits()
        {
            string output = RunProgram("");
            Assert.Contains("Program couldn't run", output);
            Assert.DoesNotContain("\"x\"", output);
        }

        [Fact]
        public void StartFindsSqlServerAndServesCalls()
        {
            using (var server = new SqlServerStub())
            {
                string log = Path.Combine(Path.GetDirectoryName(typeof(WelneTec.Program).Assembly.Location), "SharepointGLR.log");
                File.Delete(log);
                string output = RunProgram(server.Server).TrimEnd();
                Assert.Contains("SQL Server instances found", output);
                Assert.Contains("--\n\"x\"\n{\"SqlServerInfo\"", output);
                // a failed call after an API closed the logger: answered as the APIs answer, and logged to the file
                Assert.EndsWith("\n{\"isError\": 1, \"message\": \"No public static method ConvertRtfToPlainText.ConvertRtf.ConvertRtfData taking 0 arguments\"}", output);
                Assert.Contains("Call failed --> ConvertRtfToPlainText.ConvertRtf.ConvertRtfData []", File.ReadAllText(log));
            }
        }

        [Fact]
        public void SharePointApiListsSqlServerInstances()
        {
            using (var server = new SqlServerStub())
            {
                var info = JObject.Parse(WelneTec.SharePointAPI.GetSqlServerInfo());
                Assert.Equal(0, (int)info["isError"]);
                Assert.Contains(info["SqlServerInfo"], i => (string)i["ServerName"] == server.Server && ((string)i["Version"]).StartsWith("15."));
            }
        }

        private static string RunProgram(string smoServers)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(WelneTec.Program).Assembly.Location + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = Path.GetTempPath() };
            start.EnvironmentVariables["SMO_SERVERS"] = smoServers;
            using (Process p = Process.Start(start))
            {
                p.StandardInput.WriteLine("ConvertRtfToPlainText.ConvertRtf.ConvertRtfData [\"{\\\\rtf1 x}\"]");
                p.StandardInput.WriteLine("WelneTec.SharePointAPI.GetSqlServerInfo []");
                p.StandardInput.WriteLine("ConvertRtfToPlainText.ConvertRtf.ConvertRtfData []");
                p.StandardInput.Close();
                var log = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return log.Result + "--\n" + output;
            }
        }
    }
}
