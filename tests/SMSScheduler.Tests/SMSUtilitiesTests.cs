/*
 * Unit tests of the SMSUtilities helpers. InvokeSMSAlert is run in get and json modes against a
 * loopback Gateway, and each of those tests opens and disposes its own listener. MakeWebRequest is
 * checked against a closed port, WriteToFile against the daily log file, and the two base64
 * helpers against fixed inputs.
 */
using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace SMSScheduler.Tests
{
    public class SMSUtilitiesTests
    {
        [Fact]
        public void GetFillsPlaceholdersAndEscapesTheNumberAndMessage()
        {
            using (Gateway gateway = new Gateway())
            {
                // Per the expected query, the spaces around the number are trimmed and '+' becomes
                // %2B. In the message, space, '&' and '/' become %20, %26 and %2F. #GUID and
                // #templateid take the last two arguments, and the user name and password do not
                // appear in the query.
                string reply = SMSUtilities.InvokeSMSAlert(gateway.Url, "user", "secret", " +919876543210 ", "Hi & bye/ok", "get",
                    "to=#to&text=#message&id=#GUID&tpl=#templateid", 0, "a-b_c", "T1");
                Assert.Equal("MessageSent 1", reply);
                Assert.Equal("to=%2B919876543210&text=Hi%20%26%20bye%2Fok&id=a-b_c&tpl=T1", gateway.Requests[0][0]);
            }
        }

        [Fact]
        public void JsonPostsTheMessageIntactWithKeyAndSender()
        {
            using (Gateway gateway = new Gateway())
            {
                gateway.Reply = "{\"status\": \"success\"}";
                // The quote and newline in the message must come through unchanged after the body
                // is parsed as JSON. apikey and senderid are expected at the top level, and the
                // number and message in the first "sms-list" entry.
                string reply = SMSUtilities.InvokeSMSAlert(gateway.Url, "user", "secret", "919876543210", "Say \"hi\"\nnow", "json",
                    "apikey=KEY1&senderid=ALERTS", 0, "", "");
                Assert.Equal(gateway.Reply, reply);
                // StartsWith allows a charset suffix after the media type.
                Assert.StartsWith("application/json", gateway.Requests[0][2]);
                JsonElement body = JsonDocument.Parse(gateway.Requests[0][1]).RootElement;
                Assert.Equal("KEY1", body.GetProperty("apikey").GetString());
                Assert.Equal("ALERTS", body.GetProperty("senderid").GetString());
                JsonElement sms = body.GetProperty("sms-list")[0];
                Assert.Equal("Say \"hi\"\nnow", sms.GetProperty("message").GetString());
                Assert.Equal("919876543210", sms.GetProperty("mobiles").GetString());
            }
        }

        [Fact]
        public void MakeWebRequestToAClosedPortReturnsAnError()
        {
            // FreePort returns a port that was just released, so nothing should be listening. The
            // failure is expected as returned text starting with "ERROR: ", not as an exception.
            Assert.StartsWith("ERROR: ", SMSUtilities.MakeWebRequest("http://127.0.0.1:" + Gateway.FreePort() + "/send?to=1"));
        }

        [Fact]
        public void WriteToFileAppendsATimeStampedLineToTheDailyLog()
        {
            string message = "test line " + Guid.NewGuid();
            SMSUtilities.WriteToFile(message);
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt");
            string[] lines = File.ReadAllLines(path);
            string last = lines[lines.Length - 1];
            Assert.EndsWith(" : " + message, last);
            // Removing the message and the three characters of " : " from the end of the line
            // leaves the time stamp, which must parse as a date.
            Assert.True(DateTime.TryParse(last.Substring(0, last.Length - message.Length - 3), out _));
        }

        [Fact]
        public void IsBase64AcceptsOnlyPaddedUnspacedBase64()
        {
            // Padded input is accepted; input without padding, with an inner space or with
            // characters outside the alphabet is rejected.
            Assert.True(SMSUtilities.IsBase64("aGVsbG8="));
            Assert.False(SMSUtilities.IsBase64("aGVsbG8"));
            Assert.False(SMSUtilities.IsBase64("aGV sbG8"));
            Assert.False(SMSUtilities.IsBase64("@@@@"));
            Assert.False(SMSUtilities.IsBase64(""));
        }

        [Fact]
        public void DecodeUrlBase64MapsTheUrlAlphabetAndPads()
        {
            // "-_8" decodes the same with or without its trailing "=", so missing padding is
            // added. "abcde" has a length of 1 mod 4, which no padding can make valid, so it
            // throws FormatException.
            Assert.Equal(new byte[] { 0xfb, 0xff }, SMSUtilities.DecodeUrlBase64("-_8"));
            Assert.Equal(new byte[] { 0xfb, 0xff }, SMSUtilities.DecodeUrlBase64("-_8="));
            Assert.Empty(SMSUtilities.DecodeUrlBase64(""));
            Assert.Throws<FormatException>(() => SMSUtilities.DecodeUrlBase64("abcde"));
        }
    }
}
