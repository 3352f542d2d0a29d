/*
 * A Windows service that checks the phone numbers of active processes against a DND API and writes
 * the results back to SQL Server. The constructor reads config, creates the trace folder and
 * starts a repeating timer. OnStart runs one check at once on a worker thread, and each timer tick
 * starts another run unless the previous thread is still alive. CallAPI finds each process with
 * process_status=1 and Check_DNC=1 and reads the numeric phone numbers from its
 * Process_<pid>_Master table in batches of up to 5000. FilterRecords posts each batch, loads the
 * returned statuses into a temp table and sets Do_Not_Call in CAMPAIGN_<pid>_MAPPING.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using System.Configuration;
using System.IO;
using System.Net;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace ValroVia
{
    public class Service1 : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Ticks every TimerTickMin minutes, and each tick tries to start a CallAPI run.
        /// </summary>
        private System.Timers.Timer timer1;
        /// <summary>
        /// The single worker thread that runs CallAPI; Timer1_Elapsed checks IsAlive on it so that
        /// a tick does not start a second run while one is alive.
        /// </summary>
        private Thread GetThread;
        FunctionClass FunctionClassObj = new FunctionClass();
        string sTracingFolder = "";
        private System.ComponentModel.IContainer components = null;
        public Service1()
        {
            InitializeComponent();
            ServiceName = ConfigurationManager.AppSettings["ServiceName"];
            EventLog.Log = ConfigurationManager.AppSettings["ServiceName"];
            // The interval is minutes times 60000 milliseconds, so 5 gives 300000 ms. A value of 0
            // or less makes the Timer constructor throw, and the service object cannot be created.
            int timerTickMin = FunctionClassObj.StringToInt(ConfigurationManager.AppSettings["TimerTickMin"]);
            // With no TracingFolder set the folder stays empty, no folder is made and the trace
            // files go to the root folder.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["TracingFolder"]))
                sTracingFolder = ConfigurationManager.AppSettings["TracingFolder"];
            if (sTracingFolder != "" && !Directory.Exists(sTracingFolder)) Directory.CreateDirectory(sTracingFolder);

            timer1 = new System.Timers.Timer(timerTickMin * 60000);
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.Timer1_Elapsed);

            // The timer runs from construction, before OnStart is called. AutoReset already
            // defaults to true, so the tick repeats even though it is set after Start.
            timer1.Start();
            timer1.AutoReset = true;
        }

        /// <summary>
        /// Appends one line to dndlog&lt;ddMMyyyy&gt;.txt in the tracing folder, giving one file
        /// per day. The "hh" format has no AM/PM, so a message at 14:05:09 is written as "02:05:09
        /// ...". Every exception is swallowed, so tracing never stops a run.
        /// </summary>
        public void traceWithTime(string message)
        {
            try
            {
                string msg = DateTime.Now.ToString("hh:mm:ss ") + message;
                File.AppendAllText(sTracingFolder + "\\dndlog" + DateTime.Now.ToString("ddMMyyyy") + ".txt", msg + System.Environment.NewLine);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Starts a new CallAPI thread when none exists or the last one has finished; otherwise it
        /// only traces that a run is still going. The traced text already ends in a newline and
        /// traceWithTime adds another, which leaves a blank line in the file.
        /// </summary>
        private void Timer1_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (GetThread != null)
                {
                    if (!GetThread.IsAlive)
                    {
                        GetThread = new Thread(new ThreadStart(CallAPI));
                        GetThread.Start();
                    }
                    else traceWithTime("Receiving Data....." + System.Environment.NewLine);
                }
                else
                {
                    GetThread = new Thread(new ThreadStart(CallAPI));
                    GetThread.Start();
                }
            }
            catch
            {
                // Any failure to create or start the thread is traced with the same text as a busy
                // run, so the two cannot be told apart in the file.
                traceWithTime("Receiving Data....." + System.Environment.NewLine);
            }

        }

        public void CallAPI()
        {
            // Both lookups run before the try, so an exception from them is outside this method's
            // catch.
            DataTable dt = FunctionClassObj.GetData("select pid from process where process_status=1 AND Check_DNC=1");
            DataTable dtCompanySetup = FunctionClassObj.GetData("SELECT ELVARO_API_EMAIL_ID,ELVARO_API_KEY,ELVARO_DND_API FROM Company_Setup");
            try
            {
                for (int k = 0; k < dt.Rows.Count; k++)
                {
                    int pidValue;
                    // Only pids that parse as integers go on, and the pid text is then joined into
                    // table names.
                    if (!int.TryParse(dt.Rows[k]["pid"].ToString(), out pidValue)) continue;
                    if (FunctionClassObj.IsTableExist("Process_" + dt.Rows[k]["pid"].ToString() + "_Master"))
                    {
                        string response = ""; int finalCount = 0; int cntUpdate = 0;
                        // SRNo numbers the kept rows from 1 upward in Master_Id order. Only rows
                        // where ISNUMERIC(Phone_No)=1 are kept.
                        DataTable dtMaster = FunctionClassObj.GetData("SELECT Row_number() OVER(ORDER BY Master_Id) SRNo,Phone_No from process_" + dt.Rows[k]["pid"].ToString() + "_Master WHERE isnumeric(Phone_No)=1");
                        if (dtMaster.Rows.Count > 0)
                        {
                            if (dtMaster.Rows.Count > 5000)
                            {
                                // For example, 12000 rows give cntCheck 2 and three passes. Their
                                // SRNo ranges are 0–4999 (4999 rows), 5000–9999 (5000 rows) and
                                // 10000–14999 (2001 rows), which totals 12000.
                                int cntCheck = dtMaster.Rows.Count / 5000;
                                for (int i = 0; i < cntCheck + 1; i++)
                                {
                                    DataTable dtloop = FunctionClassObj.FilterRecords(dtMaster, "SRNo>=" + 5000 * i + " AND SRNo<" + 5000 * (i + 1));
                                    if (dtloop.Rows.Count > 0)
                                    {
                                        // This is Service1.FilterRecords, the API call, and not
                                        // the row filter on FunctionClassObj of the same name.
                                        FilterRecords(dtloop, out response, out cntUpdate, dt.Rows[k]["pid"].ToString(), dtCompanySetup);
                                        finalCount += cntUpdate;
                                    }

                                }
                            }
                            else
                            {
                                // At 5000 rows or fewer, the whole table is sent in one request.
                                FilterRecords(dtMaster, out response, out cntUpdate, dt.Rows[k]["pid"].ToString(), dtCompanySetup);
                                finalCount = cntUpdate;
                            }

                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception in FilterRecords lands here and ends the whole run, skipping the
                // remaining batches and processes until the next tick.
                traceWithTime("Error :" + ex.Message + ex.InnerException);
            }
        }

        /// <summary>
        /// Builds SQL literal text: null becomes NULL, and any other value has its single quotes
        /// removed (not doubled) and is wrapped in quotes, so O'Neil becomes 'ONeil'.
        /// </summary>
        public string ChecKNull(string str)
        {
            if (str == null) return "NULL"; else return "'" + str.Replace("'", "") + "'";
        }

        /// <summary>
        /// Issues a GET and never throws. On failure the returned text starts with "ELVARO ERROR
        /// :" instead.
        /// </summary>
        public string ExecuteURLInBackground(string URLString)
        {
            string strResponse = string.Empty;
            StreamReader objReader = null;
            try
            {
                HttpWebRequest httpURLRequest = (HttpWebRequest)WebRequest.Create(URLString);
                // A null Proxy sends the request directly, bypassing any system proxy.
                httpURLRequest.Proxy = null;
                HttpWebResponse lresponse = (HttpWebResponse)httpURLRequest.GetResponse();
                objReader = new StreamReader(lresponse.GetResponseStream());
                strResponse = objReader.ReadToEnd();
            }
            catch (Exception err)
            {
                strResponse = "ELVARO ERROR :" + err.Message;
            }
            finally
            {
                if (objReader != null)
                    objReader.Close();
            }

            return strResponse;
        }

        /// <summary>
        /// Runs a first check at once instead of waiting a full timer interval. It assigns
        /// GetThread directly, without the IsAlive check that ticks use.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            traceWithTime("Start");
            GetThread = new Thread(new ThreadStart(CallAPI));
            GetThread.Start();
        }

        /// <summary>
        /// Stops further ticks; a CallAPI thread that is already running is not waited for.
        /// </summary>
        protected override void OnStop()
        {
            traceWithTime("Stop");
            timer1.Stop();
        }

        /*DND API*/
        public void FilterRecords(DataTable dt, out string response, out int CntUpdate, string PID, DataTable dtCompanySetup)
        {
          

            // Only the first Company_Setup row is used. An empty table makes Rows[0] throw, and
            // CallAPI's catch traces that.
            string ELVARO_API_EMAIL_ID = dtCompanySetup.Rows[0]["ELVARO_API_EMAIL_ID"].ToString();
            string ELVARO_API_KEY = dtCompanySetup.Rows[0]["ELVARO_API_KEY"].ToString();
            string ELVARO_DND_API = dtCompanySetup.Rows[0]["ELVARO_DND_API"].ToString();
            CntUpdate = 0;
            response = "";
            // With an empty key, no request is made, the outs stay "" and 0, and only a trace line
            // is written.
            if (ELVARO_API_KEY != "")
            {
                var request = (HttpWebRequest)WebRequest.Create(ELVARO_DND_API);
                request.ContentType = "application/json";
                request.Method = "POST";
                // This setting is process-wide and applies to every later HttpWebRequest. It must
                // be set before GetRequestStream opens the connection.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The request body must be fully written and its stream closed before GetResponse
                // is called, which is why the write sits in this using block.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    APIRequest obj = new APIRequest();
                    obj.apiKey = ELVARO_API_KEY;
                    obj.email = ELVARO_API_EMAIL_ID;
                    // The JSON keys come from the APIRequest property names, so renaming those
                    // properties changes the body sent to the API.
                    obj.phoneNoList = dt.AsEnumerable().Select(row => row["Phone_No"].ToString()).ToList();
                    var json = JsonConvert.SerializeObject(obj);
                    Debug.WriteLine(json);
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // An HTTP error status makes GetResponse throw a WebException, which propagates to
                // CallAPI's catch.
                var httpResponse = (HttpWebResponse)request.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                    // This is a substring test on the raw reply, so any reply that contains
                    // "Success" anywhere, even inside msg, takes this path. A null phoneNoStatus
                    // then makes the foreach throw.
                    if (result.Contains("Success"))
                    {
                        APIResponseSucess GenObj = JsonConvert.DeserializeObject<APIResponseSucess>(result);
                        response = GenObj.msg;
                        DataTable dtNew = new DataTable();
                        // The column order and types match #TEMPDND. SqlBulkCopy without column
                        // mappings maps columns by position, so the two must stay in step.
                        dtNew.Columns.Add("Phone_No", typeof(string));
                        dtNew.Columns.Add("ELVARO_DNC", typeof(bool));
                        foreach (var ph in GenObj.phoneNoStatus)
                        {
                            DataRow r = dtNew.NewRow();
                            r["Phone_No"] = ph.no;
                            r["ELVARO_DNC"] = FunctionClassObj.StringToBoolean(ph.st);
                            dtNew.Rows.Add(r);
                        }
                        dtNew.AcceptChanges();
                        using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString))
                        {
                            con.Open();
                            SqlCommand COM = new SqlCommand();
                            COM.Connection = con;
                            // #TEMPDND is local to this session, so the create, bulk copy and
                            // update must all share con. Numbers longer than 16 characters make
                            // the bulk copy fail.
                            COM.CommandText = "CREATE TABLE #TEMPDND (Phone_No VARCHAR(16),ELVARO_DNC BIT)";
                            COM.ExecuteNonQuery();
                            using (SqlBulkCopy objbulk = new SqlBulkCopy(con))
                            {
                                objbulk.DestinationTableName = "#TEMPDND";
                                objbulk.WriteToServer(dtNew);
                            }
                            // The temp table lives in tempdb, whose collation can differ from the
                            // database's, hence COLLATE DATABASE_DEFAULT on both sides. Each
                            // mapping row whose Customer_Id is the Master_Id of a master row with
                            // a matching number is updated, and CntUpdate is the number of rows
                            // affected.
                            COM.CommandText = "UPDATE CAMPAIGN_" + PID + "_MAPPING SET Do_Not_Call=#TEMPDND.ELVARO_DNC  FROM #TEMPDND,Process_" + PID + "_Master WHERE  #TEMPDND.phone_No   COLLATE DATABASE_DEFAULT = Process_" + PID + "_Master.Phone_No COLLATE DATABASE_DEFAULT AND CAMPAIGN_" + PID + "_MAPPING.Customer_Id = Process_" + PID + "_Master.MAster_Id";
                            CntUpdate = COM.ExecuteNonQuery();
                        }

                        traceWithTime("PID :" + PID + " API Message :" + GenObj.msg + " API Status :" + GenObj.status + " Records :" + GenObj.phoneNoStatus.Count);

                    }
                    else
                    {
                        // On the failure path, only the message is traced; no rows are updated and
                        // CntUpdate stays 0.
                        APIResponseFail GenObj = JsonConvert.DeserializeObject<APIResponseFail>(result);
                        response = GenObj.msg;
                        traceWithTime("PID :" + PID + " API Message :" + GenObj.msg + " API Status :" + GenObj.status);
                    }
                }

            }
            else
                traceWithTime("DND API not available in Company setup");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets ServiceName to "Service1", which the constructor then replaces with the configured
        /// name.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
