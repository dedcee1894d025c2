/*
 * Provides a start/stop button whose look and click behavior follow Mode. Setting Mode swaps the
 * button's style. A click raises Started in Start mode and Stopped in Stop mode, and does nothing
 * in any other mode. Time writes straight to the timer label, and the control starts at "00:00"
 * and disabled.
 */
using CommonHelpers.ServiceLocator;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CommonHelpers.LoggingService;

namespace TorviTro
{
    public partial class RecordingControl : UserControl, INotifyPropertyChanged
    {
        public event EventHandler Stopped;

        public event EventHandler Started;

        public event PropertyChangedEventHandler PropertyChanged;

        RecordingControlMode currentMode;

        /// <summary>
        /// The style is applied before the field is stored; FindResource throws if the named style
        /// is missing from the application resources.
        /// </summary>
        public RecordingControlMode Mode
        {
            get => currentMode;
            set
            {
                ChangeMode(value);
                currentMode = value;
            }
        }

        private string time;

        /// <summary>
        /// Updates the label directly without raising PropertyChanged.
        /// </summary>
        public string Time { get { return time; } set { time = value; lblTimer.Content = time; } }

        public RecordingControl()
        {
            InitializeComponent();

            Time = "00:00";
            Mode = RecordingControlMode.Disabled;
            ChangeMode(Mode);
        }

        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The control never changes Mode on its own; after handling Started, a caller has to set
        /// Mode to Stop for the next click to raise Stopped.
        /// </summary>
        void StartStopRecording_Click(object sender, RoutedEventArgs e)
        {
            switch (currentMode)
            {
                case RecordingControlMode.Start:
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("RecordingControl RecordControlMode.Start");
                    Started?.Invoke(this, new EventArgs());
                    break;

                case RecordingControlMode.Stop:
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("RecordingControl RecordControlMode.Stop");
                    Stopped?.Invoke(this, new EventArgs());
                    break;
            }
        }

        /// <summary>
        /// Every value other than Start and Stop gets the disabled style.
        /// </summary>
        void ChangeMode(RecordingControlMode newMode)
        {
            switch (newMode)
            {
                case RecordingControlMode.Start:
                    StartStopRecording.Style = (Style)Application.Current.FindResource("StartButtonStyle");
                    break;

                case RecordingControlMode.Stop:
                    StartStopRecording.Style = (Style)Application.Current.FindResource("StopButtonStyle");
                    break;

                default:
                    StartStopRecording.Style = (Style)Application.Current.FindResource("DisabledButtonStyle");
                    break;
            }
        }
    }
}
