/*
 * Sends SMS through an HTTP gateway and writes the service log. InvokeSMSAlert chooses between a
 * JSON POST built by MakeWebRequestJSON and a GET whose query is filled from a template and sent
 * by MakeWebRequest. It returns the gateway's raw reply, which SMSJob scans for success words.
 * Network errors are caught in these helpers and show up only as an empty or 'ERROR: ' reply.
 * WriteToFile appends timestamped lines to a per-day file.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SMSScheduler
{
    public class SMSUtilities
    {

        /// <summary>
        /// Sets SecurityProtocol for the whole process to TLS 1.1 and 1.2. InvokeSMSAlert calls it
        /// before every send, replacing what SMSJob.InitSSL set.
        /// </summary>
        public static void InitSSL()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11
                                               | System.Net.SecurityProtocolType.Tls12;
        }

        public static bool IsBase64(string base64String)
        {
            try
            {
                // Reject empty strings, lengths that are not a multiple of 4, and strings containing whitespace
                if (string.IsNullOrEmpty(base64String) || base64String.Length % 4 != 0
                   || base64String.Contains(" ") || base64String.Contains("\t") || base64String.Contains("\r") || base64String.Contains("\n"))
                    return false;

                // Try to decode the string to see if it's valid Base64
                Convert.FromBase64String(base64String);
                return true;
            }
            catch
            {
                // If any exception is thrown during decoding, it's not a valid Base64 string
                return false;
            }
        }

        public static byte[] DecodeUrlBase64(string s)
        {
            // Maps URL-safe characters to the standard alphabet and pads with '=' to a multiple of
            // 4. For example, "ab-_cd" (length 6) becomes "ab+/cd==", length 4 * ((6 + 3) / 4) =
            // 8.
            s = s.Replace('-', '+').Replace('_', '/').PadRight(4 * ((s.Length + 3) / 4), '=');
            return Convert.FromBase64String(s);
        }

        public static string InvokeSMSAlert(string SMSGatewayURL, string userId, string Password
            , string ToNo, string Message, string MethodType, string Parameters, int TrayId, string GUID, string templateid)
        {
            InitSSL();
            string SvcResponce = "";
            string webURL = "";
            try
            {
                // MethodType comes from the row's Remark column. A case-sensitive "json" anywhere
                // in it selects the JSON POST, and anything else selects the templated GET.
                if (MethodType.Contains("json"))
                {
                    // Parameters is read by position: with "k=A&s=B", A is the API key and B the
                    // sender id, and the names are ignored. Fewer than two pairs, or a pair
                    // without '=', throws; the catch below logs it and an empty string is
                    // returned.
                    string[] namesArray = Parameters.Split('&');
                    string API = namesArray[0].Split('=')[1].Trim();
                    string Display = namesArray[1].Split('=')[1].Trim();
                    SvcResponce = MakeWebRequestJSON(SMSGatewayURL, API, ToNo, Message, Display);
                }
                else
                {
                    string Msg = Uri.EscapeDataString(Message);
                    // The message text and the number are percent-escaped, so a leading "+" is not
                    // read as a space. The GUID and template id are substituted as they are.
                    Parameters = Parameters.Replace("#to", Uri.EscapeDataString(ToNo.Trim())).Replace("#message", Msg).Replace("#GUID", GUID).Replace("#templateid", templateid);
                    // The filled-in Parameters becomes the whole query string. Because the message
                    // was escaped first, a "#GUID" typed in a message arrives as %23GUID and is
                    // not replaced.
                    webURL = SMSGatewayURL + "?" + Parameters;
                    // Only the base gateway URL is logged, not the query holding the number and
                    // text.
                    SMSUtilities.WriteToFile("URL ---> " + SMSGatewayURL);
                    SvcResponce = MakeWebRequest(webURL);
                    SMSUtilities.WriteToFile("Response ---> " + SvcResponce);
                }
            }
            catch (Exception ex)
            {
                SMSUtilities.WriteToFile("Service Exception: " + ex.Message);
            }
            return SvcResponce;
        }

        protected static string MakeWebRequestJSON(string SMSGatewayURL, string APIKey, string to, string message, string display)
        {
            string responseFromServer = "";
            try
            {

                // The body is built by concatenation, and only the message passes through
                // JsonEscape.
                string jsonPayload = "{ \"apikey\": \"" + APIKey + "\", \"senderid\": \"" + display + "\", \"unicode\": \"yes\", \"message-type\": \"sms\", \"sms-list\": [{ \"message\": \"" + JsonEscape(message) + "\", \"mobiles\": \"" + to + "\" }] }";
                using (var client = new System.Net.WebClient())
                {
                    client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                    client.Encoding = System.Text.Encoding.UTF8;
                    // UploadString POSTs the UTF-8 body and returns the reply text; any failure is
                    // logged and leaves an empty string.
                    responseFromServer = client.UploadString(SMSGatewayURL, "POST", jsonPayload);
                }
            }
            catch (Exception ex)
            {
                WriteToFile("JSON API ERROR: " + ex.Message);
            }
            return responseFromServer;

        }

        private static string JsonEscape(string value)
        {
            if (value == null)
                return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ')
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string MakeWebRequest(string strURL)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(strURL);
                httpWebRequest.Method = "GET";

                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToFile("HTTP ERROR: " + ex.Message);
                // Errors come back as text starting with 'ERROR: ' instead of an exception, so the
                // caller always gets a string to test.
                return "ERROR: " + ex.Message;
            }
        }

        public static void WriteToFile(string message)
        {
            // Every error, such as a locked or unwritable file, is swallowed, so a logging failure
            // never reaches callers.
            try
            {
                string logFolderPath = AppDomain.CurrentDomain.BaseDirectory + @"\Logs";
                if (!Directory.Exists(logFolderPath))
                    Directory.CreateDirectory(logFolderPath);

                // One file per local day, named ServiceLog_ plus year, month and day joined by
                // underscores, in a Logs folder under the base directory. Each call opens it,
                // appends one timestamped line and closes it.
                string logFilePath = Path.Combine(logFolderPath, "ServiceLog_" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt");

                using (StreamWriter writer = File.AppendText(logFilePath))
                {
                    writer.WriteLine(DateTime.Now.ToString() + " : " + message);
                }
            }
            catch { }
        }
    }
}
