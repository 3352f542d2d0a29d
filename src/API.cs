/*
 * Plain data types that Newtonsoft.Json maps to and from the JSON of the DND API. The service
 * serializes APIRequest as the POST body. It reads the reply as APIResponseSucess when the reply
 * text contains "Success", and as APIResponseFail otherwise.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace ValroVia
{
    public class APIRequest
    {
        public string email { get; set; }
        public string apiKey { get; set; }
        /// <summary>
        /// Filled from the Phone_No column of one batch, so it holds at most 5000 numbers.
        /// </summary>
        public List<string> phoneNoList { get; set; }
    }

    public class PhoneNoStatu
    {
        public string no { get; set; }
        /// <summary>
        /// Status text for the number in no; the service turns it into the ELVARO_DNC bit through
        /// FunctionClassObj.StringToBoolean.
        /// </summary>
        public string st { get; set; }
    }
    public class PhoneNo
    {
        public string no { get; set; }
    }
    public class APIResponseSucess
    {
        public string status { get; set; }
        public string msg { get; set; }
        public List<PhoneNoStatu> phoneNoStatus { get; set; }
    }
    public class APIResponseFail
    {
        public string status { get; set; }
        public string msg { get; set; }
    }

    public class Record
    {
        public string name { get; set; }
        public string email { get; set; }
        public string caller_number { get; set; }
        public string dropped_from { get; set; }
        public string campaign_name { get; set; }
    }

    public class RootObject
    {
        public string status { get; set; }
        public List<Record> data { get; set; }
    }

    
}
