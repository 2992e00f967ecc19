using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Json;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DatabaseUtilCommon_SQL;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using SQL_Server_Granular_Level_Recovery;
using Tests.Shared;
using Xunit;

namespace Sql.Tests
{
    // One SQL Server stand-in for all tests, and Sales.mdf made in it from Sales.sql
    public sealed class SqlFixture : IDisposable
    {
        public readonly SqlServerStub Stub = new SqlServerStub();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "sqltests-" + Guid.NewGuid().ToString("N"));
        public readonly string Mdf, Ldf;

        public SqlFixture()
        {
            // SMO's Windows login (a server named only) stands in as this SQL login
            Environment.SetEnvironmentVariable("SMO_LOGIN", SqlServerStub.User);
            Environment.SetEnvironmentVariable("SMO_PASSWORD", SqlServerStub.Password);
            Directory.CreateDirectory(Folder);
            Mdf = Path.Combine(Folder, "Sales.mdf");
            Ldf = Path.Combine(Folder, "Sales.ldf");
            Execute("master", "CREATE DATABASE [SalesSetup] ON (NAME = N'Sales', FILENAME = N'" + Mdf + "') LOG ON (NAME = N'Sales_log', FILENAME = N'" + Ldf + "')");
            foreach (string batch in Regex.Split(File.ReadAllText("Sales.sql"), @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => b.Trim().Length > 0))
            {
                Execute("SalesSetup", batch);
            }
            Execute("master", "EXEC sp_detach_db N'SalesSetup'");
        }

        public List<object> Column(string db, string sql)
        {
            using (var connection = new SqlConnection(Stub.ConnectionString(db) + ";Pooling=false"))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                var values = new List<object>();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        values.Add(reader[0]);
                    }
                }
                return values;
            }
        }

        public void Execute(string db, string sql)
        {
            Column(db, sql);
        }

        public List<string> Databases()
        {
            return Column("master", "SELECT name, database_id FROM sys.databases").Cast<string>().ToList();
        }

        public void Dispose()
        {
            Stub.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class SqlApiTests : IClassFixture<SqlFixture>, IDisposable
    {
        readonly SqlFixture f;
        readonly string server;

        public SqlApiTests(SqlFixture fixture)
        {
            f = fixture;
            server = f.Stub.Server;
        }

        public void Dispose()
        {
            if (SQLAPI.dbconMap.ContainsKey(1))
            {
                SQLAPI.detachDB();
            }
        }

        static JsonValue Json(string text)
        {
            return JsonValue.Parse(text);
        }

        JsonValue Attach(string mdf = null)
        {
            return Json(SQLAPI.AttachDB(server, true, "", "", false, SqlServerStub.User, SqlServerStub.Password, mdf ?? f.Mdf, f.Ldf));
        }

        static string Attached
        {
            get { return SQLAPI.dbconMap[1].l_fileNameAlone; }
        }

        // "Table:Customers" -> the UI's object list
        static string Objects(params string[] objects)
        {
            return JsonConvert.SerializeObject(objects.Select(o => new DBObjects { Name = o.Split(':')[0], datName = o.Split(':')[1] }));
        }

        [Fact]
        public void S1_ListsTheStandInInstance()
        {
            JsonValue result = Json(SQLAPI.GetSqlServerInfo());
            Assert.Equal(0, (int)result["isError"]);
            JsonValue instance = ((JsonArray)result["SqlServerInfo"]).Single(s => (string)s["ServerName"] == server);
            Assert.Equal("15.0.2000.5", (string)instance["Version"]);
            Assert.True((bool)instance["isLocal"]);
        }

        [Fact]
        public void S2_TestConnectionChecksVersionAndSqlLogin()
        {
            Assert.Equal(0, (int)Json(SQLAPI.TestConnection(server, true, "", "", false, SqlServerStub.User, SqlServerStub.Password, 904, 869))["isError"]);
            Assert.Equal(125004, (int)Json(SQLAPI.TestConnection(server, true, "", "", false, SqlServerStub.User, "wrong", 904, 869))["errorCode"]);
            Assert.Equal(125025, (int)Json(SQLAPI.TestConnection(server, true, "", "", false, SqlServerStub.User, SqlServerStub.Password, 706, 869))["errorCode"]);
        }

        // DirectoryValidate as a program's first SQLAPI call, in a domain of its own
        static void ValidateFirst()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            int errCode;
            domain.SetData("valid", SQLAPI.DirectoryValidate((string)domain.GetData("mdf"), (string)domain.GetData("ldf"), out errCode));
            domain.SetData("errCode", errCode);
        }

        [Fact]
        public void S3_AttachesUnderANewNameAndRejectsANonMdf()
        {
            AppDomain first = AppDomain.CreateDomain("first", null, AppDomain.CurrentDomain.SetupInformation);
            first.SetData("mdf", f.Mdf);
            first.SetData("ldf", f.Ldf);
            first.DoCallBack(ValidateFirst);
            Assert.True((bool)first.GetData("valid"));
            Assert.Equal(0, (int)first.GetData("errCode"));
            AppDomain.Unload(first);

            int errCode;
            Assert.False(SQLAPI.DirectoryValidate(f.Mdf, f.Ldf + ".missing", out errCode));
            Assert.Equal(125033, errCode);
            Assert.Equal(125032, (int)Attach(f.Mdf + ".missing.mdf")["errorCode"]);

            JsonValue result = Attach();
            Assert.Equal(0, (int)result["isError"]);
            Assert.Equal(0, (int)result["isExcelInstalled"]);
            Assert.Matches("^V_Sales_[0-9]+$", Attached);
            Assert.Contains(Attached, f.Databases());
            SQLAPI.detachDB();

            string txt = Path.Combine(f.Folder, "Sales.txt");
            File.WriteAllText(txt, "");
            Assert.Equal(125016, (int)Attach(txt)["errorCode"]);
        }

        [Fact]
        public void S4_PagesThroughTheObjects()
        {
            Attach();
            JsonValue page = Json(SQLAPI.GetDBDetails(1, 2));
            Assert.Equal(5, (int)page["totalObjectCount"]);
            var objects = JsonConvert.DeserializeObject<List<DBObjects>>((string)page["data"]);
            Assert.Equal(new[] { "View CustomerOrders", "Stored Procedure GetCustomer" }, objects.Select(o => o.Name + " " + o.datName));
        }

        [Fact]
        public void S5_FindsObjectsByPrefix()
        {
            Attach();
            var found = JsonConvert.DeserializeObject<List<DBObjects>>((string)Json(SQLAPI.SearchSqlObject("cust"))["data"]);
            Assert.Equal(new[] { "Customers", "CustomerOrders" }, found.Select(o => o.datName));
            Assert.Equal(125021, (int)Json(SQLAPI.SearchSqlObject("zz"))["errorCode"]);
        }

        string Export(int method, int option, string extension)
        {
            string folder = Path.Combine(f.Folder, "export" + method + option);
            Attach();
            JsonValue result = Json(SQLAPI.ExportDB(Objects("Table:Customers"), option == DBConnection.EXPORTASXLS ? folder + "/" : folder, method, option, true));
            Assert.Equal(0, (int)result["result"][0]["errorCode"]);
            return Directory.GetFiles(folder, "*_Customers" + extension, SearchOption.AllDirectories).Single();
        }

        [Fact]
        public void S6_ExportsSchemaDataAndXls()
        {
            string schema = File.ReadAllText(Export(DBConnection.EXPORTSCHEMA, DBConnection.EXPORTASSQL, ".sql"));
            Assert.Contains("CREATE TABLE [dbo].[Customers]", schema);
            Assert.DoesNotContain("INSERT", schema);

            string data = File.ReadAllText(Export(DBConnection.EXPORTASDATA, DBConnection.EXPORTASSQL, ".sql"));
            Assert.Contains("INSERT", data);
            Assert.Contains("N'Bob'", data);

            // a location ending in "/" is named after the .mdf file
            string xlsFile = Export(DBConnection.EXPORTASDATA, DBConnection.EXPORTASXLS, ".xls");
            Assert.Contains(Path.DirectorySeparatorChar + "Sales_", xlsFile);
            Assert.DoesNotContain("INSERT", Encoding.Unicode.GetString(File.ReadAllBytes(xlsFile)));
            using (FileStream xls = File.OpenRead(xlsFile))
            {
                var sheet = new HSSFWorkbook(xls).GetSheet("Customers");
                Assert.Equal("Name", sheet.GetRow(0).GetCell(1).StringCellValue);
                Assert.Equal("Bob", sheet.GetRow(2).GetCell(1).StringCellValue);
                Assert.Equal(2, sheet.GetRow(2).GetCell(0).NumericCellValue);
            }
            Assert.False(SQLAPI.dbconMap.ContainsKey(1));
            // progress polled once the export is over
            Assert.Equal(0, SQLAPI.SqlProgress(0));

            // a name with two different characters a file name can't hold: both are replaced
            string odd = Path.Combine(f.Folder, "Odd.mdf");
            File.Copy(f.Mdf, odd, true);
            Attach(odd);
            f.Execute(Attached, "CREATE TABLE [dbo].[Q1*Q2?] ([Id] int NOT NULL)");
            string oddFolder = Path.Combine(f.Folder, "exportOdd");
            Assert.Equal(0, (int)Json(SQLAPI.ExportDB(Objects("Table:Q1*Q2?"), oddFolder, 1, 1, true))["result"][0]["errorCode"]);
            Assert.Single(Directory.GetFiles(oddFolder, "*_Q142Q263.sql", SearchOption.AllDirectories));

            // the attached database gone from the server: the export fails
            Attach();
            f.Execute("master", "EXEC sp_detach_db N'" + Attached + "'");
            ErrorHandling_SQL.Logger.Open();
            Assert.False(SQLAPI.dbconMap[1].ExportDBObjects("Customers", DBConnection.TABLE, oddFolder, 1, 1));
        }

        JsonValue Restore(string objects, string[] names, bool staging, string database, int method)
        {
            Attach();
            return Json(SQLAPI.ExportDBToSQLServer(objects, JsonConvert.SerializeObject(names), 1, server, staging, SqlServerStub.User, SqlServerStub.Password, database, method));
        }

        [Fact]
        public void S7_RestoresSchemaOrDataAndCopiesAnExistingTable()
        {
            Assert.Equal(0, (int)Restore(Objects("Table:Customers"), new[] { "Customers" }, true, "RestoreSchema", 1)["result"][0]["errorCode"]);
            Assert.Equal(new object[] { 0 }, f.Column("RestoreSchema", "SELECT COUNT(*) FROM [dbo].[Customers]"));

            string all = Objects("Table:Customers", "Table:Orders", "View:CustomerOrders", "Stored Procedure:GetCustomer", "User:report_user");
            JsonValue result = Restore(all, new[] { "Customers", "Orders", "CustomerOrders", "GetCustomer", "report_user" }, false, "RestoreData", 2);
            Assert.All((JsonArray)result["result"], r => Assert.Equal(0, (int)r["errorCode"]));
            Assert.Equal(new object[] { 3 }, f.Column("RestoreData", "SELECT COUNT(*) FROM [dbo].[CustomerOrders]"));
            Assert.Contains("report_user", f.Column("RestoreData", "SELECT name, principal_id FROM sys.database_principals WHERE type IN ('S','U')"));

            Restore(Objects("Table:Customers"), new[] { "Customers" }, true, "RestoreData", 2);
            Assert.Equal(new object[] { "Alice", "Bob" }, f.Column("RestoreData", "SELECT [Name] FROM [dbo].[Customers_restore]"));
            Assert.Equal(2, f.Column("RestoreData", "SELECT [Name] FROM [dbo].[Customers]").Count);

            // a login the target refuses: nothing is restored, and the answer says so
            Attach();
            Assert.Equal(125024, (int)Json(SQLAPI.ExportDBToSQLServer(Objects("Table:Orders"), "[\"Orders\"]", 1, server, true, SqlServerStub.User, "wrong", "RestoreWrong", 1))["result"][0]["errorCode"]);

            // the attached database gone from the server: the restore fails
            Attach();
            f.Execute("master", "EXEC sp_detach_db N'" + Attached + "'");
            ErrorHandling_SQL.Logger.Open();
            Assert.False(SQLAPI.dbconMap[1].RestoreDataToServer("RestoreData", "Customers", DBConnection.TABLE, 1, "Customers", true, null, SqlServerStub.User, SqlServerStub.Password, server, 1));
        }

        [Fact]
        public void S8_ListsUserAndSystemDatabasesApart()
        {
            f.Execute("master", "CREATE DATABASE [Listed]");
            Attach();
            JsonArray lists = (JsonArray)Json(SQLAPI.GetDBList(true, server, false, SqlServerStub.User, SqlServerStub.Password));
            var user = JsonConvert.DeserializeObject<List<string>>((string)lists[0]["DBList"]);
            Assert.Contains("Listed", user);
            Assert.DoesNotContain(Attached, user);
            Assert.DoesNotContain("master", user);
            Assert.Equal(new[] { "master", "tempdb", "model", "msdb" }, JsonConvert.DeserializeObject<List<string>>((string)lists[1]["DBList"]));
        }

        [Fact]
        public void S9_DetachesOnceAttached()
        {
            Attach();
            string name = Attached;

            // a second session shares the attached database; the last one to leave detaches it
            Assert.Equal(0, (int)Attach()["isError"]);
            Assert.Equal(name, Attached);
            Assert.Equal(1, (int)Json(SQLAPI.detachDB())["isError"]);
            Assert.Contains(name, f.Databases());
            Assert.Equal(0, (int)Json(SQLAPI.detachDB())["isError"]);
            Assert.DoesNotContain(name, f.Databases());
            Assert.Equal(125028, (int)Json(SQLAPI.detachDB())["errorCode"]);
        }

        [Fact]
        public void S10_RenamesClashingRestoreNames()
        {
            f.Execute("master", "CREATE DATABASE [Target10]");
            f.Execute("Target10", "CREATE TABLE [dbo].[Customers] ([Id] int NOT NULL)");
            ErrorHandling_SQL.Logger.Open();
            var names = new List<RenameTable> { new RenameTable { Org_Name = "Customers", New_Name = "Customers" }, new RenameTable { Org_Name = "Orders", New_Name = "Orders" } };
            var db = new DBConnection();
            Assert.True(db.RenameObjectCheck(server, "Target10", names));
            db.RenameTableNameAuto(names);
            Assert.Equal(new[] { "Customers_restore", "Orders" }, names.Select(n => n.New_Name));
            Assert.False(db.RenameObjectCheck(server, "Missing10", names));
            Assert.True(db.databaseDoesNotExist);
        }

        [Fact]
        public void S11_RenamesTemporaryDatabasesAndDetachesThem()
        {
            f.Execute("master", "CREATE DATABASE [Temp11]");
            ErrorHandling_SQL.Logger.Open();
            var db = new DBConnection { ServerInstanceDetach = server };
            db.Detach(new List<string> { "Temp11" }, new List<string> { "Real11" });
            Assert.DoesNotContain("Temp11", f.Databases());
            Assert.DoesNotContain("Real11", f.Databases());
        }

        [Fact]
        public void S12_EnablesXpCmdShellAndMapsADrive()
        {
            Attach();
            ErrorHandling_SQL.Logger.Open();
            var db = new DBConnection();
            // a failure shows a MessageBox, so the calls run on a worker the test stops waiting for
            var mapped = Task.Run(() => db.ChangeNetworkDrivePreferences(Attached) && db.SetRemoteDrive("Z", "127.0.0.1", "user", "secret"));
            Assert.True(mapped.Wait(60000) && mapped.Result);
        }
    }
}
