using Sanford.Multimedia.Midi;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using InputDevice = Sanford.Multimedia.Midi.InputDevice;

namespace WiDIWPF
{
    /// <summary>
    /// Main window for WiDI WPF application
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The engine is created in the constructor. Its status and level callbacks go through the
        /// dispatcher, so they may be called from any thread.
        /// </summary>
        private WiDICLI.WiDI widi;
        /// <summary>
        /// MIDI message status types
        /// </summary>
        public enum MidiMessageStatus
        {
            /// <summary>
            /// Values are the high nibble of a channel status byte, as compared after the shift in
            /// SendMidiMessage; e.g. 0x93 is NoteOn on channel 3.
            /// </summary>
            NoteOn = 0x9,
            NoteOff = 0x8,
            ControlChange = 0xB,
            ProgramChange = 0xC,
            PitchWheel = 0xE
        }

        private int outputDeviceId;
        private int inputDeviceId;

        private OutputDevice outputDevice;
        private InputDevice inputDevice;

        /// <summary>
        /// True only after both devices opened and recording started. SendMidiMessage drops
        /// messages while it is false, and closing only releases the devices when it is true.
        /// </summary>
        private bool midiDevicesOpen = false;

        /// <summary>
        /// Initializes a new instance of the MainWindow class
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The setting defaults to -1, meaning no device chosen yet; ContentRendered then opens
            // the settings window instead of opening devices.
            this.outputDeviceId = Properties.Settings.Default.OutputDevice;
            this.inputDeviceId = Properties.Settings.Default.InputDevice;

            this.widi = new WiDICLI.WiDI();
            // Callbacks are assigned before the thread below starts, so they are in place when
            // InitializeInstance runs.
            this.widi.SendMidiMessageCallback = this.SendMidiMessage;
            this.widi.SetStatusMessageCallback = this.SetStatusLabel;
            this.widi.SetIndicatorLevelCallback = this.SetIndicatorLevel;

            // Initialization runs on a separate thread after a 1.5 s sleep, so the constructor
            // returns and the window can show.
            new Thread(new ThreadStart(() =>
            {
                Thread.Sleep(1500);
                this.widi.InitializeInstance();
            })).Start();
        }

        //
        // WINDOW ACTIONS
        //

        /// <summary>
        /// Shows the settings window
        /// </summary>
        private void ShowSettings()
        {
            SettingsWindow sw = new SettingsWindow();
            sw.configurationDelegate = this.MidiConfigurationChanged;
            sw.ShowDialog();
        }

        /// <summary>
        /// Handles MIDI configuration changes
        /// </summary>
        /// <param name="outputDeviceId">New output device ID</param>
        /// <param name="inputDeviceId">New input device ID</param>
        public void MidiConfigurationChanged(int outputDeviceId, int inputDeviceId)
        {
            // Any open devices are released first, so the same IDs can be opened again.
            if (this.outputDevice != null)
            {
                this.outputDevice.Reset();
                this.outputDevice.Close();
                this.outputDevice = null;
            }
            if (this.inputDevice != null)
            {
                // Recording is stopped before the input device is reset and closed.
                this.inputDevice.StopRecording();
                this.inputDevice.Reset();
                this.inputDevice.Close();
                this.inputDevice = null;
            }
            // Cleared before the attempt, so if opening fails below, outgoing messages are
            // dropped.
            this.midiDevicesOpen = false;

            // A failure is only written to the console. midiDevicesOpen stays false and the
            // settings are not saved, so the previously stored IDs remain.
            try
            {
                this.outputDevice = new OutputDevice(outputDeviceId);
                MidiOutLabel.Content = OutputDevice.GetDeviceCapabilities(outputDeviceId).name;

                this.inputDevice = new InputDevice(inputDeviceId, true, true);
                MidiInLabel.Content = InputDevice.GetDeviceCapabilities(inputDeviceId).name;

                // Saved only after both devices opened, so an ID that fails to open is not
                // persisted.
                Properties.Settings.Default.OutputDevice = outputDeviceId;
                Properties.Settings.Default.InputDevice = inputDeviceId;
                Properties.Settings.Default.Save();

                // The handler is attached before StartRecording, so no message arrives without it.
                this.inputDevice.ChannelMessageReceived += new EventHandler<ChannelMessageEventArgs>(MidiMessageReceived);
                this.inputDevice.StartRecording();
                this.midiDevicesOpen = true;
            }
            catch (Exception e)
            {
                Console.WriteLine("MIDI Error while configuring devices (In: {0} Out: {1}): {2}", inputDeviceId, outputDeviceId, e.Message);
            }
        }

        /// <summary>
        /// Forwards incoming MIDI note messages to the WiDI engine
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Channel message event arguments</param>
        public void MidiMessageReceived(object sender, ChannelMessageEventArgs e)
        {
            // Passes the status byte and the two data bytes in that order.
            this.widi.ProcessMidiMsg(e.Message.GetBytes()[0], e.Message.GetBytes()[1], e.Message.GetBytes()[2]);
        }

        /// <summary>
        /// Callback from WiDI engine to send a MIDI message
        /// </summary>
        /// <param name="status">MIDI status byte</param>
        /// <param name="data1">First data byte</param>
        /// <param name="data2">Second data byte</param>
        public void SendMidiMessage(int status, int data1, int data2)
        {
            // Messages from the engine are discarded without error until devices are open.
            if (!this.midiDevicesOpen)
            {
                return;
            }

            // e.g. status 0xB2 gives eventType 0xB (ControlChange) and channel 2.
            int eventType = (status >> 4) & 0xf;
            int channel = status & 0xf;

            Console.WriteLine("Sending MIDI event: {0} channel: {1} data1: {2} data2: {3}", eventType, channel, data1, data2);
            switch ((MidiMessageStatus)eventType)
            {
                case MidiMessageStatus.NoteOn:
                    this.outputDevice.Send(new ChannelMessage(ChannelCommand.NoteOn, channel, data1, data2));
                    break;
                case MidiMessageStatus.NoteOff:
                    this.outputDevice.Send(new ChannelMessage(ChannelCommand.NoteOff, channel, data1, data2));
                    break;
                case MidiMessageStatus.ControlChange:
                    this.outputDevice.Send(new ChannelMessage(ChannelCommand.Controller, channel, data1, data2));
                    break;
                case MidiMessageStatus.ProgramChange:
                    // Program change carries one data byte, so the second is sent as 0.
                    this.outputDevice.Send(new ChannelMessage(ChannelCommand.ProgramChange, channel, data1, 0));
                    break;
                case MidiMessageStatus.PitchWheel:
                    this.outputDevice.Send(new ChannelMessage(ChannelCommand.PitchWheel, channel, data1, data2));
                    break;
                // Any other type, such as 0xA or 0xD, is logged and not sent.
                default:
                    Console.WriteLine("Unknown MIDI message {0} on channel {1}", eventType, channel);
                    break;
            }
        }

        /// <summary>
        /// Updates the status label with a message (called from WiDI thread)
        /// </summary>
        /// <param name="msg">Status message text</param>
        public void SetStatusLabel(string msg)
        {
            // Invoke blocks the calling thread until the UI thread has applied the text.
            StatusLabel.Dispatcher.Invoke(new Action(() => StatusLabel.Content = msg));
        }

        /// <summary>
        /// Updates the level indicator from the WiDI engine
        /// </summary>
        /// <param name="which">0 for output, any other value for input</param>
        /// <param name="level">Level value (0-127 typically)</param>
        public void SetIndicatorLevel(int which, int level)
        {
            // Only 0 selects the output indicator; 1 and every other value update the input
            // indicator.
            switch (which)
            {
                case 0:
                    OutLevelIndicator.Dispatcher.Invoke(new Action(() => OutLevelIndicator.Value = level));
                    break;
                case 1:
                default:
                    InLevelIndicator.Dispatcher.Invoke(new Action(() => InLevelIndicator.Value = level));
                    break;
            }
        }

        /// <summary>
        /// Handles mouse down to enable window dragging
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Mouse event arguments</param>
        private void Main_Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Handles close button click - disposes resources and exits
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Terminating...");
            // The engine is disposed before the devices it sends to are closed.
            this.widi.Dispose();

            if (midiDevicesOpen)
            {
                this.outputDevice.Close();
                this.outputDevice.Dispose();
                this.outputDevice = null;

                this.inputDevice.Close();
                this.inputDevice.Dispose();
                this.inputDevice = null;
            }

            this.Close();
            // Exit ends the process even if other foreground threads, such as the initialization
            // thread, are still running.
            Environment.Exit(0);
        }

        /// <summary>
        /// Handles window loaded event, enables window blur effect
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void Main_Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowBlurEffet.EnableBlur(this);
        }

        /// <summary>
        /// Handles window content rendered - checks for MIDI devices or shows settings
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void Main_Window_ContentRendered(object sender, EventArgs e)
        {
            // Without at least one device of each kind, the window closes before any settings or
            // device opening.
            if (OutputDevice.DeviceCount == 0 || InputDevice.DeviceCount == 0)
            {
                MessageBox.Show("Your PC needs at least one input and one output MIDI device.", "MIDI", MessageBoxButton.OK);
                this.Close();
                return;
            }
            // -1 for either ID means no saved choice, so the user must pick both in settings.
            if (outputDeviceId == -1 || inputDeviceId == -1)
            {
                ShowSettings();
            }
            else
            {
                this.MidiConfigurationChanged(outputDeviceId, inputDeviceId);
            }
        }

        /// <summary>
        /// Handles settings button click
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowSettings();
        }
    }
}
