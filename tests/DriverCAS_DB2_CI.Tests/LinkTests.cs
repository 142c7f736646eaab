using DriverCAS_DB2_CI;
using Xunit;

namespace DriverCAS_DB2_CI.Tests
{
    // Job 5: link status and disconnect.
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
    }
}
