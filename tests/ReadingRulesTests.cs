/*
 * Calls Program's own members directly and checks that state codes get names, that runtimes in
 * minutes read back in hours, that timestamps count milliseconds from 1970, and how SendTcpData
 * writes its items as FHEM lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BoschIndego2fhem.Tests
{
    /// <summary>
    /// The rules that the readings for FHEM rest on, through Program's own code.
    /// </summary>
    public class ReadingRulesTests
    {
        [Fact]
        public void DeviceMessageNamesTheStateCode()
        {
            Program.IndegoData data = new Program.IndegoData();
            data.State = "258";
            Assert.Equal("Docked", data.DeviceMessage());
            // Every code from 769 to 776 is named the same. The 777 just past that range gives
            // "unknown", and non-numeric text gives the text followed by " unknown".
            for (int code = 769; code <= 776; code++)
            {
                data.State = code.ToString();
                Assert.Equal("Returning to dock", data.DeviceMessage());
            }
            data.State = "777";
            Assert.Equal("unknown", data.DeviceMessage());
            data.State = "abc";
            Assert.Equal("abc unknown", data.DeviceMessage());
        }

        [Fact]
        public void RuntimesInMinutesAreShownInHours()
        {
            Program.IndegoData data = new Program.IndegoData();
            // The value is set in minutes and read back in hours: 150 gives 2.5. Text that is not
            // a number reads back as 0.
            data.RuntimeTotalOperate = "150";
            Assert.Equal(string.Format("{0:0.00} h", 2.5), data.RuntimeTotalOperate);
            data.RuntimeSessionCharge = "abc";
            Assert.Equal(string.Format("{0:0.00} h", 0.0), data.RuntimeSessionCharge);
        }

        [Fact]
        public void TimestampsAreMillisecondsSince1970()
        {
            DateTime expected = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();
            // 86400000 ms is exactly one day, so the result is 2 January 1970, 00:00 UTC,
            // converted to local time.
            Assert.Equal(expected, Program.ConvertIntDateTime(86400000));
        }

        [Fact]
        public void SendTcpDataKeepsEachItemOnOneFhemLine()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BoschIndego2fhem.Properties.Settings.Default["fhemIPPort"] = ((IPEndPoint)listener.LocalEndpoint).Port;

            Program.SendTcpData(new List<string> { "set Indego a;b\n", "setreading Indego x\r\ny\n" });

            using (TcpClient client = listener.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream()))
                Assert.Equal("set Indego a;;b\nsetreading Indego x  y\n", reader.ReadToEnd());
            listener.Stop();
        }
    }
}
