// Stand-in for a WiDI wireless MIDI device: announces itself to WiDI on UDP port 5008, sends the
// MIDI messages typed on standard input and prints the ones WiDI sends back.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WiDIDevice
{
    /// <summary>
    /// Console program playing a WiDI device
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Sends each typed line "status data1 data2" to WiDI at HOST until the end of input
        /// </summary>
        /// <param name="args">HOST, the PC running WiDI</param>
        /// <returns>0, or 1 without HOST</returns>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: WiDIDevice HOST");
                return 1;
            }

            var client = new UdpClient();
            client.Send(new byte[0], 0, args[0], 5008);
            new Thread(() => Print(client)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var message = new byte[3];
                if (parts.Length != 3 || !byte.TryParse(parts[0], out message[0]) || !byte.TryParse(parts[1], out message[1]) || !byte.TryParse(parts[2], out message[2]))
                {
                    Console.Error.WriteLine("not a MIDI message (status data1 data2, each 0-255): {0}", line);
                    continue;
                }
                client.Send(message, 3, args[0], 5008);
            }
            return 0;
        }

        /// <summary>
        /// Prints every datagram received from WiDI as "status data1 data2"
        /// </summary>
        /// <param name="client">The device's UDP socket</param>
        private static void Print(UdpClient client)
        {
            IPEndPoint sender = null;
            while (true)
            {
                try
                {
                    Console.WriteLine(string.Join(" ", client.Receive(ref sender)));
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                }
            }
        }
    }
}
