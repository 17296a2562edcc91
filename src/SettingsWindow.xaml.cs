using Sanford.Multimedia.Midi;
using System.Windows;
using System.Windows.Input;
using InputDevice = Sanford.Multimedia.Midi.InputDevice;

namespace WiDIWPF
{
    /// <summary>
    /// Window for configuring MIDI device settings
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Delegate for when MIDI configuration has changed
        /// </summary>
        /// <param name="outputId">New output device ID</param>
        /// <param name="inputId">New input device ID</param>
        public delegate void MidiConfigurationChangedDelegate(int outputId, int inputId);

        /// <summary>
        /// Callback for MIDI configuration changes
        /// </summary>
        public MidiConfigurationChangedDelegate configurationDelegate;

        /// <summary>
        /// Initializes a new instance of the SettingsWindow class
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            // Owning the dialog keeps it above the main window.
            this.Owner = Application.Current.MainWindow;

            var outputId = Properties.Settings.Default.OutputDevice;
            var inputId = Properties.Settings.Default.InputDevice;

            for (int i = 0; i < OutputDevice.DeviceCount; i++)
            {
                // Items are inserted at index i, so a combo box index equals the device ID. The OK
                // button passes SelectedIndex on directly as the ID.
                OutputDevicesComboBox.Items.Insert(i, OutputDevice.GetDeviceCapabilities(i).name);
            }

            // A saved ID is selected only if that device still exists; otherwise nothing is
            // selected.
            if (outputId != -1 && outputId < OutputDevice.DeviceCount)
            {
                OutputDevicesComboBox.SelectedIndex = outputId;
            }

            for (int i = 0; i < InputDevice.DeviceCount; i++)
            {
                InputDevicesComboBox.Items.Insert(i, InputDevice.GetDeviceCapabilities(i).name);
            }

            if (inputId != -1 && inputId < InputDevice.DeviceCount)
            {
                InputDevicesComboBox.SelectedIndex = inputId;
            }
        }

        /// <summary>
        /// Handles Cancel button click
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing without the delegate leaves the open devices and saved settings unchanged.
            Close();
        }

        /// <summary>
        /// Handles OK button click, applies the configuration changes
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The delegate may be unset; the window closes either way. With nothing selected,
            // SelectedIndex is -1 and that value is passed on.
            if (configurationDelegate != null)
            {
                configurationDelegate(OutputDevicesComboBox.SelectedIndex, InputDevicesComboBox.SelectedIndex);
            }
            Close();
        }

        /// <summary>
        /// Handles window loaded event, enables window blur effect
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void Settings_Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowBlurEffet.EnableBlur(this);
        }

        /// <summary>
        /// Handles mouse down to enable window dragging
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void Settings_Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }
    }
}
