using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WiDICLI
{
    /// <summary>
    /// Wireless MIDI engine: bridges MIDI messages with a Wi-Fi MIDI device over UDP
    /// </summary>
    public class WiDI : IDisposable
    {
        private const int Port = 5008;

        private UdpClient client;
        /// <summary>
        /// Volatile because the receive thread writes it while ProcessMidiMsg reads it on the
        /// caller's thread. It holds whichever endpoint sent the latest datagram, and stays null
        /// until the first datagram arrives.
        /// </summary>
        private volatile IPEndPoint device;

        /// <summary>
        /// Delegate for sending a MIDI message received from the device
        /// </summary>
        /// <param name="status">MIDI status byte</param>
        /// <param name="data1">First data byte</param>
        /// <param name="data2">Second data byte</param>
        public delegate void SendMidiMessageDelegate(int status, int data1, int data2);

        /// <summary>
        /// Delegate for reporting the engine's status
        /// </summary>
        /// <param name="msg">Status message text</param>
        public delegate void SetStatusMessageDelegate(string msg);

        /// <summary>
        /// Delegate for reporting a level
        /// </summary>
        /// <param name="which">0 for MIDI OUT, 1 for MIDI IN</param>
        /// <param name="level">Level value (0-127)</param>
        public delegate void SetIndicatorLevelDelegate(int which, int level);

        /// <summary>
        /// Callback for each MIDI message that the device plays
        /// </summary>
        public SendMidiMessageDelegate SendMidiMessageCallback;

        /// <summary>
        /// Callback for status changes
        /// </summary>
        public SetStatusMessageDelegate SetStatusMessageCallback;

        /// <summary>
        /// Callback for level changes
        /// </summary>
        public SetIndicatorLevelDelegate SetIndicatorLevelCallback;

        /// <summary>
        /// Opens the UDP port and starts waiting for a device
        /// </summary>
        public void InitializeInstance()
        {
            // All three callbacks are invoked without null checks, so they must be set before this
            // call.
            try
            {
                this.client = new UdpClient(Port);
            }
            catch (Exception e)
            {
                // On failure client stays null and no thread starts; ProcessMidiMsg then reports
                // levels but never sends, since device stays null.
                this.SetStatusMessageCallback("WiDI error: " + e.Message);
                return;
            }
            this.SetStatusMessageCallback("Waiting for a WiDI device on UDP port " + Port);
            new Thread(this.Receive) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Forwards a MIDI message from the MIDI input to the device
        /// </summary>
        /// <param name="status">MIDI status byte</param>
        /// <param name="data1">First data byte</param>
        /// <param name="data2">Second data byte</param>
        public void ProcessMidiMsg(int status, int data1, int data2)
        {
            this.SetIndicatorLevelCallback(1, data2);
            // A single read of the field, so the null check and the send use the same endpoint
            // even if the receive thread replaces it in between.
            IPEndPoint target = this.device;
            if (target != null)
            {
                // The casts keep the low 8 bits, so 300 goes out as 44.
                this.client.Send(new byte[] { (byte)status, (byte)data1, (byte)data2 }, 3, target);
            }
        }

        /// <summary>
        /// Closes the UDP port, which ends the receive thread
        /// </summary>
        public void Dispose()
        {
            // Closing makes the blocked Receive throw, which ends the receive thread through its
            // catch blocks.
            this.client?.Close();
        }

        /// <summary>
        /// Receives datagrams from the device until the port is closed
        /// </summary>
        private void Receive()
        {
            try
            {
                while (true)
                {
                    IPEndPoint sender = null;
                    byte[] datagram;
                    try
                    {
                        datagram = this.client.Receive(ref sender);
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        continue;
                    }
                    // Equals(null) is false, so the first datagram always connects, and any later
                    // sender, even one sending an empty datagram, takes over as the device.
                    if (!sender.Equals(this.device))
                    {
                        this.device = sender;
                        this.SetStatusMessageCallback("Connected to " + sender);
                    }
                    // Datagrams of any other length, such as the empty announcement, only claim
                    // the device.
                    if (datagram.Length == 3)
                    {
                        this.SendMidiMessageCallback(datagram[0], datagram[1], datagram[2]);
                        this.SetIndicatorLevelCallback(0, datagram[2]);
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
