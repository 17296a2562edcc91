using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WiDICLI.Tests
{
    /// <summary>
    /// Drives the engine as MainWindow does, with a UdpClient on 127.0.0.1 playing the device
    /// </summary>
    public class WiDITests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private readonly BlockingCollection<string> midi = new BlockingCollection<string>();
        private readonly BlockingCollection<string> levels = new BlockingCollection<string>();
        private readonly BlockingCollection<string> statuses = new BlockingCollection<string>();
        private readonly WiDI widi = new WiDI();
        /// <summary>
        /// Port 0 lets the OS pick a free port; LocalEndPoint then gives the real address and port
        /// that the engine reports in "Connected to".
        /// </summary>
        private readonly UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// The engine always binds 5008, so the tests need that port free. xUnit runs this class's
        /// tests one at a time, and Dispose frees the port for the next test.
        /// </summary>
        private readonly IPEndPoint engine = new IPEndPoint(IPAddress.Loopback, 5008);

        /// <summary>
        /// Creates the engine with its callbacks recording what it reports
        /// </summary>
        public WiDITests()
        {
            this.widi.SendMidiMessageCallback = (s, d1, d2) => this.midi.Add(s + " " + d1 + " " + d2);
            this.widi.SetStatusMessageCallback = msg => this.statuses.Add(msg);
            this.widi.SetIndicatorLevelCallback = (which, level) => this.levels.Add(which + " " + level);
            // A reply that never comes fails the test after 5 s instead of hanging it.
            this.device.Client.ReceiveTimeout = 5000;
        }

        /// <summary>
        /// Closes the engine and the device
        /// </summary>
        public void Dispose()
        {
            this.widi.Dispose();
            this.device.Dispose();
        }

        /// <summary>
        /// Takes the next value a callback reported, failing after a few seconds
        /// </summary>
        /// <param name="reported">Values a callback reported</param>
        /// <returns>The next value</returns>
        private static string Next(BlockingCollection<string> reported)
        {
            // Each callback has its own queue, so the order of asserts across different queues
            // does not depend on the order in which the engine calls them.
            Assert.True(reported.TryTake(out string value, Wait), "nothing reported");
            return value;
        }

        /// <summary>
        /// A message the device plays reaches the MIDI output callback and the MIDI OUT bar
        /// </summary>
        [Fact]
        public void DeviceMessageReachesMidiOut()
        {
            this.widi.InitializeInstance();
            Assert.Equal("Waiting for a WiDI device on UDP port 5008", Next(this.statuses));

            this.device.Send(new byte[] { 0x90, 60, 100 }, 3, this.engine);

            Assert.Equal("144 60 100", Next(this.midi));
            Assert.Equal("0 100", Next(this.levels));
            Assert.Equal("Connected to " + this.device.Client.LocalEndPoint, Next(this.statuses));
        }

        /// <summary>
        /// A message from the MIDI input reaches the device that announced itself last
        /// </summary>
        [Fact]
        public void MidiInMessageReachesDevice()
        {
            this.widi.InitializeInstance();
            Next(this.statuses);
            using (var earlier = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Empty datagrams only announce a sender. This one is replaced by the device
                // below, proving that the last sender wins.
                earlier.Send(new byte[0], 0, this.engine);
                Assert.Equal("Connected to " + earlier.Client.LocalEndPoint, Next(this.statuses));
            }
            this.device.Send(new byte[0], 0, this.engine);
            Assert.Equal("Connected to " + this.device.Client.LocalEndPoint, Next(this.statuses));

            this.widi.ProcessMidiMsg(0x80, 60, 0);

            IPEndPoint sender = null;
            Assert.Equal(new byte[] { 0x80, 60, 0 }, this.device.Receive(ref sender));
            Assert.Equal("1 0", Next(this.levels));
        }

        /// <summary>
        /// No device, a taken port and a datagram that is not 3 bytes neither throw nor play
        /// </summary>
        [Fact]
        public void ErrorsAreReportedOrIgnored()
        {
            // Without InitializeInstance both client and device are null, so only the level is
            // reported and nothing is sent.
            this.widi.ProcessMidiMsg(0x90, 60, 100);
            Assert.Equal("1 100", Next(this.levels));

            // Holding 5008 makes the second engine's bind fail. It must be released before the
            // engine binds at 555.
            using (var taken = new UdpClient(5008))
            {
                var other = new WiDI { SetStatusMessageCallback = this.widi.SetStatusMessageCallback };
                other.InitializeInstance();
                Assert.StartsWith("WiDI error: ", Next(this.statuses));
                other.Dispose();
            }

            this.widi.InitializeInstance();
            // This 2-byte datagram only claims the device, so the next MIDI callback comes from
            // the 3-byte one.
            this.device.Send(new byte[] { 0x90, 60 }, 2, this.engine);
            this.device.Send(new byte[] { 0x80, 61, 0 }, 3, this.engine);
            Assert.Equal("128 61 0", Next(this.midi));
        }
    }
}
