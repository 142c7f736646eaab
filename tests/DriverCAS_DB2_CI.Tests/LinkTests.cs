using DriverCAS_DB2_CI;
using ScaleStandIn;
using Xunit;

// One test at a time: the driver polls its connect in a busy loop and times each reply by a
// 100 ms pause, so tests running side by side on a small machine starve one another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriverCAS_DB2_CI.Tests
{
    // Link status and disconnect.
    public class LinkTests
    {
        const string NoConnect = "Не был вызван метод Connect перед вызовом метода Update.";

        [Fact]
        public void UpdateWithoutConnectThrows()
        {
            var driver = new DriverCAS();
            Assert.Equal(NoConnect, Assert.Throws<DriverCAS.DriverCASException>(() => driver.Update()).Message);
            driver.Disconnect();
            Assert.Equal(NoConnect, Assert.Throws<DriverCAS.DriverCASException>(() => driver.Update()).Message);
        }

        [Fact]
        public void StatusFollowsConnectAndDisconnect()
        {
            using var scale = new StandInScale(ScaleType.DB2, 1);
            var driver = new DriverCAS();
            driver.ConnectTCP(TcpTests.At(scale), ScaleType.DB2, 1000);
            Assert.True(driver.IsConnected);
            Assert.True(driver.IsTcpConnected);
            driver.Disconnect();
            Assert.False(driver.IsConnected);
            Assert.False(driver.IsTcpConnected);
            Assert.Equal(NoConnect, Assert.Throws<DriverCAS.DriverCASException>(() => driver.Update()).Message);
        }
    }
}
