// DND API stand-in: a small HTTP server on 127.0.0.1 that answers the service's POST (APIRequest)
// from a register of DND numbers, a file with one number a line.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ValroVia.Stubs
{
    public static class DndApi
    {
        public static void Start(int port, string email, string apiKey, string registerFile)
        {
            HashSet<string> register = new HashSet<string>(File.ReadAllLines(registerFile).Select(line => line.Trim()));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    APIRequest request = JsonConvert.DeserializeObject<APIRequest>(new StreamReader(context.Request.InputStream).ReadToEnd());
                    object reply;
                    if (request == null || request.phoneNoList == null)
                        reply = new APIResponseFail { status = "Fail", msg = "No phone numbers sent" };
                    else if (request.email != email || request.apiKey != apiKey)
                        reply = new APIResponseFail { status = "Fail", msg = "Invalid email or apiKey" };
                    else
                        reply = new APIResponseSucess
                        {
                            status = "Success",
                            msg = request.phoneNoList.Count + " numbers checked",
                            phoneNoStatus = request.phoneNoList.Select(no => new PhoneNoStatu { no = no, st = register.Contains(no) ? "1" : "0" }).ToList()
                        };
                    byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
