/*
 * Db runs single SQL statements on the same "SMSScheduler" connection string that the service
 * reads, binding values in order as @p0, @p1 and so on. Reset empties the tables, and the insert
 * helpers return the generated ids for later lookups. Status and TrayState join a row's columns
 * into one string, so each assertion can compare a single value. Gateway is an HttpListener on a
 * free loopback port, served by a background thread that records each request under a lock and
 * answers with the current Reply.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SMSScheduler.Tests
{
    /// <summary>
    /// The database that the README sets up, emptied before each test that uses it.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Value i binds as "p" + i. ExecuteScalar returns the first column of the first row, or
        /// null if there is no row, so Status of an unknown id gives null.
        /// </summary>
        public static object Scalar(string sql, params object[] values)
        {
            using (NpgsqlConnection con = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["SMSScheduler"].ConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, values[i]);
                con.Open();
                return cmd.ExecuteScalar();
            }
        }

        public static void Reset()
        {
            // Empties all three tables in one statement and restarts their identity sequences, so
            // ids begin again in every test.
            Scalar("TRUNCATE EventTransaction, AlertTray, SMSGateway RESTART IDENTITY");
        }

        public static int Gateway(string url, string remark, string parameters)
        {
            // The cast needs the generated id to come back as a 32-bit integer; the user name and
            // password are fixed.
            return (int)Scalar("INSERT INTO SMSGateway (URL, User_Name, Password, Remark, Parameters) VALUES (@p0, 'user', 'secret', @p1, @p2) RETURNING Gateway_Id", url, remark, parameters);
        }

        /// <summary>Inserts a tray row whose Schedule_Date is now plus the given SQL interval, or null.</summary>
        public static int Tray(string fromNow)
        {
            // A null interval becomes SQL NULL. LOCALTIMESTAMP plus NULL is NULL, so the tray gets
            // no Schedule_Date; "-1 minute" gives a date one minute ago.
            return (int)Scalar("INSERT INTO AlertTray (Schedule_Date) VALUES (LOCALTIMESTAMP + CAST(@p0 AS interval)) RETURNING TrayId", (object)fromNow ?? DBNull.Value);
        }

        public static int Transaction(int gatewayId, object trayId, string alertTo, string creationFromNow = "0 seconds")
        {
            // trayId is an object, so callers can pass a tray id or null. The default "0 seconds"
            // makes Creation_Date now, and "-3 days" backdates it.
            return (int)Scalar("INSERT INTO EventTransaction (Gateway_Id, TrayId, Alert_To, Message, GUID, SMSTemplate_Id, Creation_Date) VALUES (@p0, @p1, @p2, 'Hello', 'guid-1', 'tpl-1', LOCALTIMESTAMP + CAST(@p3 AS interval)) RETURNING Transaction_Id",
                gatewayId, trayId ?? DBNull.Value, alertTo, creationFromNow);
        }

        public static string Status(int transactionId)
        {
            // COALESCE stops a null Remark from making the whole concatenation NULL; status 0 with
            // no remark reads "0 ".
            return (string)Scalar("SELECT Status || ' ' || COALESCE(Remark, '') FROM EventTransaction WHERE Transaction_Id = @p0", transactionId);
        }

        public static string TrayState(int trayId)
        {
            // Same pattern for a tray, for example "1 1 SMS Sending Start Successfully" once a
            // tray has been started.
            return (string)Scalar("SELECT IsStarted || ' ' || Status || ' ' || COALESCE(Remark, '') FROM AlertTray WHERE TrayId = @p0", trayId);
        }
    }

    /// <summary>
    /// A loopback gateway that records each request and answers with the reply that the test sets.
    /// </summary>
    public sealed class Gateway : IDisposable
    {
        /// <summary>Each request as its raw query, body and content type.</summary>
        public readonly List<string[]> Requests = new List<string[]>();
        /// <summary>
        /// Points at /send, while the listener prefix is the root, so requests to any path on the
        /// port are served.
        /// </summary>
        public readonly string Url;
        /// <summary>
        /// Read by the serving thread when each answer is written, so tests set it before
        /// triggering the request.
        /// </summary>
        public string Reply = "MessageSent 1";
        private readonly HttpListener listener = new HttpListener();

        public Gateway()
        {
            // HttpListener prefixes must end with '/'.
            string root = "http://127.0.0.1:" + FreePort() + "/";
            Url = root + "send";
            listener.Prefixes.Add(root);
            listener.Start();
            // Background thread, so a listener still waiting does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Blocks until a request arrives; once Dispose closes the listener it throws,
                    // and the catch ends the loop.
                    HttpListenerContext context = listener.GetContext();
                    string rawUrl = context.Request.RawUrl;
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (Requests)
                        Requests.Add(new[] { rawUrl.Substring(rawUrl.IndexOf('?') + 1), body, context.Request.ContentType });
                    // Disposing the writer closes the output stream, which completes the response
                    // the client waits for.
                    using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
                        writer.Write(Reply);
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and then released by
            // Stop.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Closing makes the blocked GetContext throw, which stops Serve.
            listener.Close();
        }
    }
}
