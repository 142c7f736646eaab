using System.Diagnostics;
using System.IO;
using System.Threading;
using DriverCAS_DB2_CI;
using ScaleStandIn;
using Xunit;

namespace DriverCAS_DB2_CI.Tests
{
    // Job 3: RS-232 through a socat pseudo-terminal bridged to the stand-in scale.
    public class Rs232Tests
    {
        [Fact]
        public void WeighsOverSocatPty()
        {
            using var scale = new StandInScale(ScaleType.CI5010_F22_3, 48.2);
            string dir = Directory.CreateTempSubdirectory().FullName;
            string link = Path.Combine(dir, "ttyCAS");
            using var socat = Process.Start("socat", $"pty,raw,echo=0,link={link} tcp:127.0.0.1:{scale.Port}");
            try
            {
                for (int i = 0; i < 100 && !File.Exists(link); i++)
                    Thread.Sleep(50);
                var driver = new DriverCAS();
                driver.ConnectRS232(link, ScaleType.CI5010_F22_3);
                Assert.True(driver.IsRsConnected);
                Assert.Equal(48.2, driver.Update(), 6);
                driver.Disconnect();
            }
            finally
            {
                socat.Kill();
                Directory.Delete(dir, true);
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
