using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DriverCAS_DB2_CI;
using ScaleStandIn;
using Xunit;

namespace DriverCAS_DB2_CI.Tests
{
    // RS-232 through a socat pseudo-terminal bridged to a TCP port on 127.0.0.1.
    public class Rs232Tests
    {
        static void OverPty(int port, Action<string> body)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string link = Path.Combine(dir, "ttyCAS");
            using var socat = Process.Start("socat", $"pty,raw,echo=0,link={link} tcp:127.0.0.1:{port}");
            try
            {
                // Polls up to 100 times at 50 ms, about 5 s, for socat to create the link; if it
                // never appears, the body still runs and fails at connect.
                for (int i = 0; i < 100 && !File.Exists(link); i++)
                    Thread.Sleep(50);
                body(link);
            }
            finally
            {
                // Runs even when the body throws, so socat never outlives the test; the recursive
                // delete also removes the link.
                socat.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void WeighsOverSocatPty()
        {
            using var scale = new StandInScale(ScaleType.CI5010_F22_3, 48.2);
            OverPty(scale.Port, link =>
            {
                var driver = new DriverCAS();
                driver.ConnectRS232(link, ScaleType.CI5010_F22_3);
                Assert.True(driver.IsRsConnected);
                Assert.Equal(48.2, driver.Update(), 6);
                driver.Disconnect();
            });
        }

        [Fact]
        public void FailedAutoDetectClosesPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                OverPty(((IPEndPoint)listener.LocalEndpoint).Port, link =>
                {
                    var driver = new DriverCAS();
                    // The bare listener accepts but never replies, so no protocol is recognised
                    // and the connect must throw; IsRsConnected being false then shows the port
                    // was closed on that failure.
                    Assert.Throws<DriverCAS.DriverCASException>(() => driver.ConnectRS232(link, ScaleType.Auto));
                    Assert.False(driver.IsRsConnected);
                });
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void MissingPortThrows()
        {
            Assert.Throws<DriverCAS.DriverCASException>(() =>
                new DriverCAS().ConnectRS232("/nonexistent/ttyCAS", ScaleType.DB2));
        }
    }
}
