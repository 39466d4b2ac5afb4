/*
 * Quartz job that works through pending SMS rows. Each run fetches them from EventTransactionBL
 * and decides per row whether to send now, leave it for a later run or expire it. It sends through
 * SMSUtilities.InvokeSMSAlert and records the outcome with UpdateTransaction. The whole batch runs
 * synchronously inside Execute, which returns an already completed task. An exception while
 * handling one row is logged and stored against that row, and the loop goes on to the next.
 * InitSSL and its certificate callback change process-wide ServicePointManager settings.
 */
using BusinessLogicLayer;
using Quartz;
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace SMSScheduler
{
    /// <summary>
    /// Quartz does not start a second run of this job while one is still running, so a batch that
    /// outlasts the 10-second trigger interval delays the next run rather than overlapping it.
    /// </summary>
    [DisallowConcurrentExecution]
    public class SMSJob : IJob
    {
        /// <summary>
        /// Installs a process-wide certificate validation callback and enables TLS 1.0, 1.1 and 1.2
        /// for ServicePointManager, then returns an empty string. SMSUtilities.InitSSL runs before
        /// every send and overwrites SecurityProtocol with TLS 1.1 and 1.2 only.
        /// </summary>
        public static string InitSSL()
        {
            ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                                               | System.Net.SecurityProtocolType.Tls11
                                               | System.Net.SecurityProtocolType.Tls12;
            return "";
        }

        /// <summary>
        /// Accepts a server certificate only when the framework reported no SSL policy errors, such
        /// as a name mismatch or a broken chain.
        /// </summary>
        private static bool RemoteServerCertificateValidationCallback(object sender, X509Certificate certificate,
            X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public Task Execute(IJobExecutionContext context)
        {
            SMSUtilities.WriteToFile("SMS Sending Start  ------->");
            BusinessLogicLayer.EventTransactionBL ob = new BusinessLogicLayer.EventTransactionBL();
            System.Data.DataSet ds = new System.Data.DataSet();
            try
            {
                // If this call fails, or the result has no first table, the outer catch takes over
                // and nothing is sent this run.
                ds = ob.GetPendingSMS();
                foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
                {
                    try
                    {
                        // A non-zero TrayId means the row is tracked in the alert tray. A zero
                        // TrayId sends immediately.
                        if (Convert.ToInt32(dr["TrayId"]) != 0)
                        {
                            if (dr["Schedule_Date"] != DBNull.Value)
                            {
                                // The tray entry is marked as started on every run, even while the
                                // schedule date is still in the future; only the send itself waits
                                // for the date.
                                ob.UpdateAlertTray(Convert.ToInt32(dr["TrayId"]), 1, 1, "SMS Sending Start Successfully");
                                DateTime sc_Date = Convert.ToDateTime(dr["Schedule_Date"]);
                                // A future Schedule_Date leaves the transaction untouched, so the
                                // row stays pending and is tried again on a later run.
                                if (sc_Date <= DateTime.Now)
                                {
                                    string msg = SMSUtilities.InvokeSMSAlert(dr["URL"].ToString().Trim(), dr["User_Name"].ToString().Trim(), dr["Password"].ToString().Trim(), dr["Alert_To"].ToString().Trim(), dr["Message"].ToString().Trim(), dr["Remark"].ToString().Trim(), dr["Parameters"].ToString().Trim(), Convert.ToInt32(dr["TrayId"]), dr["GUID"].ToString(), dr["SMSTemplate_Id"].ToString());
                                    // Success is a case-sensitive substring test for any of three
                                    // gateway replies. Anything else is stored as status 2 with
                                    // the raw reply, including an empty string from a failed JSON
                                    // call or an 'ERROR: ' text from a failed GET.
                                    if (msg.Contains("MessageSent") || msg.Contains("success") || msg.Contains("SUBMIT_ACCEPTED"))
                                    {
                                        ob.UpdateTransaction(Convert.ToInt32(dr["Transaction_Id"]), 1, "Sms Send Successfully");
                                    }
                                    else
                                    {
                                        SMSUtilities.WriteToFile("Issue in sms Job ------->  Transaction_Id ------->" + Convert.ToInt32(dr["Transaction_Id"]).ToString() + "ClientMessage------->" + msg);
                                        ob.UpdateTransaction(Convert.ToInt32(dr["Transaction_Id"]), 2, msg);
                                    }
                                }
                            }
                            else
                            {
                                // Unscheduled tray rows expire by age. A row created 3 days ago
                                // satisfies creation_Date <= now minus 2 days, so it gets status
                                // -99 and is skipped without sending. One created 1 day ago goes
                                // on to be sent.
                                DateTime creation_Date = Convert.ToDateTime(dr["Creation_Date"]);
                                SMSUtilities.WriteToFile("SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(dr["Transaction_Id"]).ToString() + "Creation_Date------->" + creation_Date.ToString());
                                if (creation_Date <= DateTime.Now.AddDays(-2))
                                {
                                    SMSUtilities.WriteToFile("SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(dr["Transaction_Id"]).ToString() + "Creation_Date------->" + creation_Date.ToString());
                                    ob.UpdateTransaction(Convert.ToInt32(dr["Transaction_Id"]), -99, "2 days before Old Data status changed");
                                    continue;
                                }
                                // Only rows that passed the age check get their tray entry marked
                                // as started.
                                ob.UpdateAlertTray(Convert.ToInt32(dr["TrayId"]), 1, 1, "SMS Sending Start Successfully");
                                string msg = SMSUtilities.InvokeSMSAlert(dr["URL"].ToString().Trim(), dr["User_Name"].ToString().Trim(), dr["Password"].ToString().Trim(), dr["Alert_To"].ToString().Trim(), dr["Message"].ToString().Trim(), dr["Remark"].ToString().Trim(), dr["Parameters"].ToString().Trim(), Convert.ToInt32(dr["TrayId"]), dr["GUID"].ToString(), dr["SMSTemplate_Id"].ToString());
                                if (msg.Contains("MessageSent") || msg.Contains("success") || msg.Contains("SUBMIT_ACCEPTED"))
                                {
                                    ob.UpdateTransaction(Convert.ToInt32(dr["Transaction_Id"]), 1, "Sms Send Successfully");
                                }
                                else
                                {
                                    SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(dr["Transaction_Id"]).ToString() + "ClientMessage------->" + msg);
                                    ob.UpdateTransaction(Convert.ToInt32(dr["Transaction_Id"]), 2, msg);
                                }
                            }
                        }
                        else
                        {
                            // TrayId 0 is sent straight away, with no tray update, no schedule
                            // check and no age limit.
                            string msg = SMSUtilities.InvokeSMSAlert(dr["URL"].ToString().Trim(), dr["User_Name"].ToString().Trim(), dr["Password"].ToString().Trim(), dr["Alert_To"].ToString().Trim(), dr["Message"].ToString().Trim(), dr["Remark"].ToString().Trim(), dr["Parameters"].ToString().Trim(), Convert.ToInt32(dr["TrayId"]), dr["GUID"].ToString(), dr["SMSTemplate_Id"].ToString());
                            if (msg.Contains("MessageSent") || msg.Contains("success") || msg.Contains("SUBMIT_ACCEPTED"))
                            {
                                ob.UpdateTransaction(Convert.ToInt32(dr["Transaction_Id"]), 1, "Sms Send Successfully");
                            }
                            else
                            {
                                SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(dr["Transaction_Id"]).ToString() + "ClientMessage------->" + msg);
                                ob.UpdateTransaction(Convert.ToInt32(dr["Transaction_Id"]), 2, msg);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from this row, such as a non-numeric TrayId or an
                        // unparsable date, is recorded against its transaction as status 2 with
                        // the exception text.
                        SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->" + Convert.ToInt32(dr["Transaction_Id"]).ToString() + "ClientMessage------->" + ex.Message);
                        ob.UpdateTransaction(Convert.ToInt32(dr["Transaction_Id"]), 2, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Batch-level failures have no transaction to record against, so they are only
                // logged.
                SMSUtilities.WriteToFile("Issue in SMS Job ------->  Transaction_Id ------->0ClientMessage------->" + ex.Message);
                SMSUtilities.WriteToFile("Issue in SMS Job -------> " + ex.Message);
            }
            // All work above is synchronous, so completion is reported only after every row has
            // been handled.
            return Task.CompletedTask;
        }
    }
}
