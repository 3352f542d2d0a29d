/*
 * Runs Service1 against the TdsServer and DndApi servers that the StandIns fixture starts once for
 * the test class, then checks each DND pass by reading the campaign mapping tables back over
 * SqlClient and reading the day's trace file. xUnit builds StandIns once and builds DndPassTests
 * anew for each test. Each constructor records how long the trace file already is, so Trace
 * returns only what that test appended. Given resets the API key and campaign 1's Do_Not_Call
 * first, but the database is still shared, so a test that adds rows must remove them itself.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ValroVia;
using ValroVia.Stubs;
using Xunit;

/// <summary>
/// Both stand-ins, started as start.sh starts them, on a new database filled from src/Schema.sql
/// and stubs/sample.sql, and one service with the service's own settings.
/// </summary>
public class StandIns
{
    public readonly Service1 Service;

    public StandIns()
    {
        // Resolves src and stubs two folders above the test output folder.
        string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../..");
        string db = Path.Combine(Path.GetTempPath(), "valrovia-tests.db");
        // File.Delete does nothing when the file is absent. Deleting first gives each run a new
        // database, so the plain CREATE TABLE of campaign 9 in the batch test does not meet a
        // table left by an earlier run.
        File.Delete(db);
        TdsServer sqlServer = new TdsServer(db);
        sqlServer.RunFile(Path.Combine(root, "src/Schema.sql"));
        sqlServer.RunFile(Path.Combine(root, "stubs/sample.sql"));
        // The ports are fixed and both servers run on background threads, so they last until the
        // test process ends.
        sqlServer.Start(1433);
        DndApi.Start(8086, "dnd@example.com", "sample-key", Path.Combine(root, "stubs/register.txt"));
        Service = new Service1();
    }
}

public class DndPassTests : IClassFixture<StandIns>
{
    readonly Service1 service;
    /// <summary>
    /// The name is dndlog followed by the day, month and four-digit year, so a test reads the file
    /// of the day on which its instance was built.
    /// </summary>
    readonly string traceFile = Path.Combine(ConfigurationManager.AppSettings["TracingFolder"], "dndlog" + DateTime.Now.ToString("ddMMyyyy") + ".txt");
    readonly long traceStart;

    public DndPassTests(StandIns standIns)
    {
        service = standIns.Service;
        traceStart = File.Exists(traceFile) ? new FileInfo(traceFile).Length : 0;
    }

    static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;

    static DataTable Sql(string text, params object[] values)
    {
        SqlDataAdapter da = new SqlDataAdapter(text, ConnectionString);
        for (int i = 0; i < values.Length; i++) da.SelectCommand.Parameters.AddWithValue("@p" + i, values[i]);
        DataTable dt = new DataTable();
        da.Fill(dt);
        return dt;
    }

    /// <summary>
    /// The API key in Company_Setup, and campaign 1's Do_Not_Call cleared.
    /// </summary>
    static void Given(string apiKey)
    {
        Sql("UPDATE Company_Setup SET ELVARO_API_KEY=@p0", apiKey);
        Sql("UPDATE CAMPAIGN_1_MAPPING SET Do_Not_Call=NULL");
    }

    static string Mapping(int pid)
    {
        // Pairs each Customer_Id with its Do_Not_Call value. A null prints as nothing, so bits
        // True, False, null and True give "1:True 2:False 3: 4:True".
        return string.Join(" ", Sql("SELECT Customer_Id, Do_Not_Call FROM CAMPAIGN_" + pid + "_MAPPING ORDER BY Customer_Id").Rows.Cast<DataRow>().Select(row => row[0] + ":" + row[1]));
    }

    string Trace()
    {
        using (FileStream file = File.OpenRead(traceFile))
        {
            // Skips the bytes that were there before this test began.
            file.Position = traceStart;
            return new StreamReader(file).ReadToEnd();
        }
    }

    [Fact]
    public void Pass_MarksTheNumbersOnTheRegisterOfActiveCheckedCampaignsOnly()
    {
        Given("sample-key");
        service.CallAPI();
        // 9810000001 and 9810000004 are on the register; 'no number' is not numeric, so not sent.
        Assert.Equal("1:True 2:False 3: 4:True", Mapping(1));
        Assert.Equal("1:", Mapping(2));
        string trace = Trace();
        Assert.Contains("PID :1 API Message :3 numbers checked API Status :Success Records :3", trace);
        // Campaign 3 has no master table: skipped, with no error.
        Assert.DoesNotContain("PID :3", trace);
        Assert.DoesNotContain("Error", trace);
    }

    [Fact]
    public void Pass_SendsMoreThan5000NumbersInBatches()
    {
        Given("sample-key");
        Sql("CREATE TABLE Process_9_Master (Master_Id INT PRIMARY KEY, Phone_No VARCHAR(20))");
        Sql("CREATE TABLE CAMPAIGN_9_MAPPING (Customer_Id INT, Do_Not_Call BIT)");
        DataTable master = new DataTable(), mapping = new DataTable();
        master.Columns.Add("Master_Id", typeof(int));
        master.Columns.Add("Phone_No", typeof(string));
        mapping.Columns.Add("Customer_Id", typeof(int));
        // Master ids 1 to 12000 get the numbers 9700000001 to 9700012000. Each mapping row sets
        // only Customer_Id, so its Do_Not_Call starts null.
        for (int i = 1; i <= 12000; i++)
        {
            master.Rows.Add(i, (9700000000L + i).ToString());
            mapping.Rows.Add(i);
        }
        using (SqlBulkCopy copy = new SqlBulkCopy(ConnectionString))
        {
            copy.DestinationTableName = "Process_9_Master";
            copy.WriteToServer(master);
            copy.DestinationTableName = "CAMPAIGN_9_MAPPING";
            copy.WriteToServer(mapping);
        }
        Sql("INSERT INTO process (pid, process_status, Check_DNC) VALUES (@p0, 1, 1)", 9);
        // The finally removes process 9 even when the pass throws, so passes in other tests do not
        // send its 12000 numbers again.
        try
        {
            service.CallAPI();
        }
        finally
        {
            Sql("DELETE FROM process WHERE pid=@p0", 9);
        }
        // The expected value is a long because TdsServer sends integer results as Int64. A boxed
        // Int32 would not equal 12000L.
        Assert.Equal(12000L, Sql("SELECT COUNT(*) FROM CAMPAIGN_9_MAPPING WHERE Do_Not_Call=0").Rows[0][0]);
        // The space after 9 keeps a line of pid 90 or above out. Each line is cut to the text from
        // "Records :" on.
        string[] batches = Trace().Split('\n').Where(line => line.Contains("PID :9 ")).Select(line => line.Substring(line.IndexOf("Records :")).Trim()).ToArray();
        // The three batches add up to 12000.
        Assert.Equal(new[] { "Records :4999", "Records :5000", "Records :2001" }, batches);
    }

    [Fact]
    public void Pass_WithAReplyWithoutSuccess_TracesItAndChangesNothing()
    {
        // The register server answers Fail with this message when the key differs from sample-key.
        Given("wrong-key");
        service.CallAPI();
        Assert.Equal("1: 2: 3: 4:", Mapping(1));
        Assert.Contains("PID :1 API Message :Invalid email or apiKey API Status :Fail", Trace());
    }

    [Fact]
    public void Pass_WithNoApiKey_SendsNothing()
    {
        Given("");
        service.CallAPI();
        Assert.Equal("1: 2: 3: 4:", Mapping(1));
        string trace = Trace();
        Assert.Contains("DND API not available in Company setup", trace);
        Assert.DoesNotContain("PID :", trace);
    }

    [Fact]
    public void StartRunsAPassAndStopTraces()
    {
        Given("sample-key");
        // OnStart and OnStop are not public, so the test calls them by reflection, and OnStart
        // gets an empty argument array.
        typeof(Service1).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[0] });
        // Polls every 200 ms, for at most 100 tries, until campaign 1's line appears.
        for (int i = 0; i < 100 && !Trace().Contains("PID :1 "); i++) Thread.Sleep(200);
        typeof(Service1).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
        Assert.Equal("1:True 2:False 3: 4:True", Mapping(1));
        // The text this test appended must begin with an hh:mm:ss Start line and end with an
        // hh:mm:ss Stop line.
        Assert.Matches(@"^\d\d:\d\d:\d\d Start\r?\n(.*\n)*\d\d:\d\d:\d\d Stop\r?\n$", Trace());
    }

    [Fact]
    public void ExecuteURLInBackground_ReturnsTheBodyOrTheError()
    {
        // This is the body DndApi sends when the request is null or carries no phone list.
        Assert.Equal("{\"status\":\"Fail\",\"msg\":\"No phone numbers sent\"}", service.ExecuteURLInBackground("http://127.0.0.1:8086/dnd"));
        Assert.StartsWith("ELVARO ERROR :", service.ExecuteURLInBackground("http://127.0.0.1:1/"));
    }

    [Fact]
    public void GetData_GivesAnEmptyTableWhenTheQueryFails()
    {
        Assert.Equal(0, new FunctionClass().GetData("SELECT pid FROM no_such_table").Rows.Count);
    }
}
