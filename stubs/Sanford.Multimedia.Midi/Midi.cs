// Stand-in for the Sanford.Multimedia.Midi package, which is not served here: only the members that
// WiDIWPF calls, handing the real work on to NAudio.Midi (its MidiIn and MidiOut drive the Windows MIDI ports).
using System;
using NAudio.Midi;

namespace Sanford.Multimedia.Midi
{
    /// <summary>
    /// Channel message commands, valued as the high nibble of their MIDI status byte
    /// </summary>
    public enum ChannelCommand
    {
        /// <summary>
        /// Only five commands are named here; the library also names PolyPressure (0xA0) and
        /// ChannelPressure (0xD0), so those arrive as unnamed enum values.
        /// </summary>
        NoteOff = 0x80,
        NoteOn = 0x90,
        Controller = 0xB0,
        ProgramChange = 0xC0,
        PitchWheel = 0xE0
    }

    /// <summary>
    /// A MIDI channel message: command, channel and two data bytes
    /// </summary>
    public class ChannelMessage
    {
        private readonly byte[] bytes;

        /// <summary>
        /// Initializes a new instance of the ChannelMessage class
        /// </summary>
        /// <param name="command">Channel command</param>
        /// <param name="channel">MIDI channel (0-15)</param>
        /// <param name="data1">First data byte</param>
        /// <param name="data2">Second data byte</param>
        public ChannelMessage(ChannelCommand command, int channel, int data1, int data2)
        {
            this.bytes = new byte[] { (byte)((int)command | (channel & 0xF)), (byte)data1, (byte)data2 };
        }

        /// <summary>
        /// Returns the message's three bytes: status, data1, data2
        /// </summary>
        /// <returns>The message bytes</returns>
        public byte[] GetBytes()
        {
            return this.bytes;
        }
    }

    /// <summary>
    /// Event arguments carrying a received channel message
    /// </summary>
    public class ChannelMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the ChannelMessageEventArgs class
        /// </summary>
        /// <param name="message">Received message</param>
        public ChannelMessageEventArgs(ChannelMessage message)
        {
            this.Message = message;
        }

        /// <summary>
        /// The received message
        /// </summary>
        public ChannelMessage Message { get; }
    }

    /// <summary>
    /// Capabilities of a MIDI port
    /// </summary>
    public struct DeviceCapabilities
    {
        /// <summary>
        /// The port's name
        /// </summary>
        public string name;
    }

    /// <summary>
    /// A MIDI output port
    /// </summary>
    public class OutputDevice : IDisposable
    {
        private readonly MidiOut midiOut;

        /// <summary>
        /// Opens the MIDI output port with the given id
        /// </summary>
        /// <param name="id">Port id</param>
        public OutputDevice(int id)
        {
            this.midiOut = new MidiOut(id);
        }

        /// <summary>
        /// Number of MIDI output ports
        /// </summary>
        public static int DeviceCount => MidiOut.NumberOfDevices;

        /// <summary>
        /// Returns the capabilities of a MIDI output port
        /// </summary>
        /// <param name="id">Port id</param>
        /// <returns>The port's capabilities</returns>
        public static DeviceCapabilities GetDeviceCapabilities(int id)
        {
            return new DeviceCapabilities { name = MidiOut.DeviceInfo(id).ProductName };
        }

        /// <summary>
        /// Sends a channel message as one short message
        /// </summary>
        /// <param name="message">Message to send</param>
        public void Send(ChannelMessage message)
        {
            byte[] b = message.GetBytes();
            this.midiOut.Send(b[0] | (b[1] << 8) | (b[2] << 16));
        }

        /// <summary>
        /// Turns off all notes on the port
        /// </summary>
        public void Reset()
        {
            this.midiOut.Reset();
        }

        /// <summary>
        /// Closes the port
        /// </summary>
        public void Close()
        {
            this.midiOut.Close();
        }

        /// <summary>
        /// Releases the port
        /// </summary>
        public void Dispose()
        {
            this.midiOut.Dispose();
        }
    }

    /// <summary>
    /// A MIDI input port
    /// </summary>
    public class InputDevice : IDisposable
    {
        private readonly MidiIn midiIn;

        /// <summary>
        /// Opens the MIDI input port with the given id; messages are raised on the driver's thread
        /// </summary>
        /// <param name="id">Port id</param>
        /// <param name="postEventsOnCreationContext">Kept for the callers' signature</param>
        /// <param name="postDriverCallbackToDelegateQueue">Kept for the callers' signature</param>
        public InputDevice(int id, bool postEventsOnCreationContext, bool postDriverCallbackToDelegateQueue)
        {
            // Both flags are ignored and events always come on NAudio's callback thread, whereas
            // the library can post them to the creating thread's context.
            this.midiIn = new MidiIn(id);
            this.midiIn.MessageReceived += this.MessageReceived;
        }

        /// <summary>
        /// Raised for each channel message that the port receives
        /// </summary>
        public event EventHandler<ChannelMessageEventArgs> ChannelMessageReceived;

        /// <summary>
        /// Number of MIDI input ports
        /// </summary>
        public static int DeviceCount => MidiIn.NumberOfDevices;

        /// <summary>
        /// Returns the capabilities of a MIDI input port
        /// </summary>
        /// <param name="id">Port id</param>
        /// <returns>The port's capabilities</returns>
        public static DeviceCapabilities GetDeviceCapabilities(int id)
        {
            return new DeviceCapabilities { name = MidiIn.DeviceInfo(id).ProductName };
        }

        /// <summary>
        /// Starts receiving messages
        /// </summary>
        public void StartRecording()
        {
            this.midiIn.Start();
        }

        /// <summary>
        /// Stops receiving messages
        /// </summary>
        public void StopRecording()
        {
            this.midiIn.Stop();
        }

        /// <summary>
        /// Resets the port
        /// </summary>
        public void Reset()
        {
            this.midiIn.Reset();
        }

        /// <summary>
        /// Closes the port
        /// </summary>
        public void Close()
        {
            this.midiIn.Close();
        }

        /// <summary>
        /// Releases the port
        /// </summary>
        public void Dispose()
        {
            this.midiIn.Dispose();
        }

        /// <summary>
        /// Raises ChannelMessageReceived for a short message that is a channel message
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Short message received by the port</param>
        private void MessageReceived(object sender, MidiInMessageEventArgs e)
        {
            int status = e.RawMessage & 0xFF;
            if (status >= 0x80 && status <= 0xEF)
            {
                var message = new ChannelMessage((ChannelCommand)(status & 0xF0), status & 0xF, (e.RawMessage >> 8) & 0xFF, (e.RawMessage >> 16) & 0xFF);
                this.ChannelMessageReceived?.Invoke(this, new ChannelMessageEventArgs(message));
            }
        }
    }
}
