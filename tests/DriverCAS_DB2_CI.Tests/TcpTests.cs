using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DriverCAS_DB2_CI;
using ScaleStandIn;
using Xunit;

namespace DriverCAS_DB2_CI.Tests
{
    // Weighing, auto-detection and errors over TCP/IP, against the stand-in scale on 127.0.0.1.
    public class TcpTests
    {
        /// <summary>
        /// Mixes fractional weights with a negative and a whole-number one, and each row drives
        /// both theories below.
        /// </summary>
        public static TheoryData<ScaleType, double> Scales => new TheoryData<ScaleType, double>
        {
            { ScaleType.DB2, 123.45 },
            { ScaleType.DB2_NEW, 12.5 },
            { ScaleType.CI5010_F22_3, -3.75 },
            { ScaleType.CI5010_F22_5, 1500 },
        };

        internal static IPEndPoint At(StandInScale scale) => new IPEndPoint(IPAddress.Loopback, scale.Port);

        [Theory, MemberData(nameof(Scales))]
        public void WeighsWithNamedType(ScaleType type, double weight)
        {
            using var scale = new StandInScale(type, weight);
            var driver = new DriverCAS();
            driver.ConnectTCP(At(scale), type, 1000);
            Assert.Equal(weight, driver.Update(), 6);
            driver.Disconnect();
        }

        [Theory, MemberData(nameof(Scales))]
        public void AutoDetectsType(ScaleType type, double weight)
        {
            using var scale = new StandInScale(type, weight);
            var driver = new DriverCAS();
            driver.ConnectTCP(At(scale), ScaleType.Auto, 1000);
            Assert.Equal(type, driver.ScaleType);
            Assert.Equal(weight, driver.Update(), 6);
            driver.Disconnect();
        }

        [Fact]
        public void ConnectsByIpText()
        {
            using var scale = new StandInScale(ScaleType.DB2_NEW, 7.25);
            var driver = new DriverCAS();
            // Text that is not an IP address must fail with FormatException, and the same driver
            // instance must still connect normally afterwards.
            Assert.Throws<FormatException>(() => driver.ConnectTCP("not-an-ip", scale.Port, ScaleType.DB2_NEW, 1000));
            driver.ConnectTCP("127.0.0.1", scale.Port, ScaleType.DB2_NEW, 1000);
            Assert.Equal(7.25, driver.Update(), 6);
            driver.Disconnect();
        }

        [Fact]
        public void NobodyListeningThrows()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener frees a port that was just bound, so a connect to it is
            // refused rather than left waiting.
            listener.Stop();
            Assert.Throws<DriverCAS.DriverCASException>(() =>
                new DriverCAS().ConnectTCP(new IPEndPoint(IPAddress.Loopback, port), ScaleType.DB2, 1000));
        }

        [Fact]
        public void ConnectTimeoutDropsPendingConnect()
        {
            // A listener whose accept queue is full drops new SYNs, so a connect stays pending.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // A backlog of 1 lets the accept queue fill after very few client connects.
            listener.Start(1);
            var at = (IPEndPoint)listener.LocalEndpoint;
            var queued = new List<TcpClient>();
            try
            {
                // Keeps adding clients until one fails to connect within 200 ms; that client is
                // stuck pending and is disposed, leaving the driver's attempt as the only one
                // outstanding.
                do
                    queued.Add(new TcpClient());
                while (queued[^1].ConnectAsync(at.Address, at.Port).Wait(200));
                queued[^1].Dispose();
                var ex = Assert.Throws<DriverCAS.DriverCASException>(() => new DriverCAS().ConnectTCP(at, ScaleType.DB2, 200));
                Assert.Contains("User timeout!", ex.Message);
                // Accepts every queued connection, so Pending afterwards can only report a connect
                // that arrives later.
                while (listener.Pending())
                    queued.Add(listener.AcceptTcpClient());
                // The kernel resends a SYN after about 1 s; a connect left alive would arrive now.
                Thread.Sleep(2500);
                // A false result shows the driver's socket stopped trying once its 200 ms timeout
                // expired.
                Assert.False(listener.Pending());
            }
            finally
            {
                queued.ForEach(c => c.Dispose());
                listener.Stop();
            }
        }

        [Fact]
        public void AutoFindsNoProtocolOnSilentListener()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var driver = new DriverCAS();
                var ex = Assert.Throws<DriverCAS.DriverCASException>(() =>
                    driver.ConnectTCP((IPEndPoint)listener.LocalEndpoint, ScaleType.Auto, 1000));
                // Expects the driver's exact message for Auto finding no protocol; IsTcpConnected
                // being false shows the socket was released after the failure.
                Assert.Equal("Не удалось определить тип весов!", ex.Message);
                Assert.False(driver.IsTcpConnected);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void WrongProtocolFailsUpdate()
        {
            using var scale = new StandInScale(ScaleType.CI5010_F22_5, 2.5);
            var driver = new DriverCAS();
            // The connect with a mismatched type succeeds, and only Update must throw on the
            // mismatch.
            driver.ConnectTCP(At(scale), ScaleType.DB2, 1000);
            Assert.Throws<DriverCAS.DriverCASException>(() => driver.Update());
            driver.Disconnect();
        }
    }
}
