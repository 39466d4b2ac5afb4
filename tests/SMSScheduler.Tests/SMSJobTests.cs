/*
 * Tests that run SMSJob against real tables and a loopback Gateway, then check the status and
 * remark written back. xUnit builds a new instance for each test, so the constructor and Dispose
 * bracket every test with a reset database and a fresh listener. Most tests insert rows, run one
 * poll directly and read Db.Status, which returns the status and remark joined by a space.
 */
using Quartz.Impl;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SMSScheduler.Tests
{
    /// <summary>
    /// The poll over rows in PostgreSQL, through EventTransactionBL as the service uses it. The tests
    /// of one class run one at a time, each from empty tables.
    /// </summary>
    public class SMSJobTests : IDisposable
    {
        private readonly Gateway gateway = new Gateway();
        private readonly int getGateway;

        public SMSJobTests()
        {
            Db.Reset();
            // The "get" gateway with #to and #message placeholders that most rows in these tests
            // send through.
            getGateway = Db.Gateway(gateway.Url, "get", "to=#to&message=#message");
        }

        public void Dispose()
        {
            gateway.Dispose();
        }

        private static void Poll()
        {
            // Runs one poll synchronously with no job context, so the assertions after it see
            // every row it wrote.
            new SMSJob().Execute(null).Wait();
        }

        [Fact]
        public async Task JobSchedulerStartPollsAtOnce()
        {
            // A null tray makes this an immediate alert.
            int id = Db.Transaction(getGateway, null, "919876543210");
            JobScheduler.Start();
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                // Checks every 200 ms for up to about 8 seconds while the status still starts with
                // "0", so the test passes as soon as the scheduler's first run updates the row.
                while (Db.Status(id).StartsWith("0") && clock.Elapsed.TotalSeconds < 8)
                    Thread.Sleep(200);
                Assert.Equal("1 Sms Send Successfully", Db.Status(id));
            }
            finally
            {
                // Shuts the default scheduler down, waiting for running jobs, so no scheduler
                // keeps polling tables that later tests reset.
                await (await StdSchedulerFactory.GetDefaultScheduler()).Shutdown(true);
            }
        }

        [Fact]
        public void ImmediateAlertIsMarkedFromTheReply()
        {
            // Each reply is set before its row is inserted and polled. A reply starting with
            // "ERROR" is expected to give status 2 with the reply as remark, for example "2 ERROR:
            // invalid number"; the other replies give "1 Sms Send Successfully".
            foreach (string reply in new[] { "MessageSent 7", "SUBMIT_ACCEPTED", "ERROR: invalid number" })
            {
                gateway.Reply = reply;
                int id = Db.Transaction(getGateway, null, "919876543210");
                Poll();
                Assert.Equal(reply.StartsWith("ERROR") ? "2 " + reply : "1 Sms Send Successfully", Db.Status(id));
            }
            // Three requests in total, one per poll: rows already marked sent are not sent again.
            Assert.Equal(3, gateway.Requests.Count);
        }

        [Fact]
        public void ScheduledTrayAlertIsSentOnlyOnceItsDateHasPassed()
        {
            // Schedule_Date one minute in the past for the first tray and one day ahead for the
            // second.
            int pastTray = Db.Tray("-1 minute"), futureTray = Db.Tray("1 day");
            int past = Db.Transaction(getGateway, pastTray, "919876543210");
            int future = Db.Transaction(getGateway, futureTray, "919876543211");
            Poll();
            // Both trays are expected to be marked started, but only the transaction of the past
            // tray is sent; the future one stays "0 ", status 0 with an empty remark.
            Assert.Equal("1 1 SMS Sending Start Successfully", Db.TrayState(pastTray));
            Assert.Equal("1 1 SMS Sending Start Successfully", Db.TrayState(futureTray));
            Assert.Equal("1 Sms Send Successfully", Db.Status(past));
            Assert.Equal("0 ", Db.Status(future));
            Assert.Single(gateway.Requests);
            Assert.Contains("to=919876543210", gateway.Requests[0][0]);
        }

        [Fact]
        public void UnscheduledTrayAlertExpiresAfterTwoDays()
        {
            // Created three days ago on a tray with no Schedule_Date, so it is expected to be
            // marked -99 instead of being sent.
            int old = Db.Transaction(getGateway, Db.Tray(null), "919876543210", "-3 days");
            int fresh = Db.Transaction(getGateway, Db.Tray(null), "919876543211");
            Poll();
            Assert.Equal("-99 2 days before Old Data status changed", Db.Status(old));
            Assert.Equal("1 Sms Send Successfully", Db.Status(fresh));
            Assert.Single(gateway.Requests);
        }

        [Fact]
        public void MalformedJsonGatewayFailsAndTheNextRowIsStillSent()
        {
            // A json-mode gateway whose parameters hold no key=value pair; its row is expected to
            // fail with status 2, and the poll still goes on to send the next row.
            int broken = Db.Transaction(Db.Gateway(gateway.Url, "json", "apikey"), null, "919876543210");
            int next = Db.Transaction(getGateway, null, "919876543211");
            Poll();
            Assert.Equal("2 ", Db.Status(broken));
            Assert.Equal("1 Sms Send Successfully", Db.Status(next));
        }
    }
}
