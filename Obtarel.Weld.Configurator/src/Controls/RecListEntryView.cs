/*
 * Shows one weld record: each property setter writes straight into its label, and the backing
 * fields only serve to skip repeated updates. Record and Mode are stored for the caller without
 * changing anything shown.
 */
using System;
using Obtarel.Weld.Configurator.Properties;

namespace Obtarel.Weld.Configurator.Controls {

    public partial class RecListEntryView : System.Windows.Forms.UserControl, IRecListEntryView {

        public RecListEntryView() {
            InitializeComponent();
        }

        public object Record { get; set; }

        string _recId = "";
        /// <summary>
        /// An unchanged id returns early; otherwise the header text is built from
        /// Resources.RecordNumber and the id through FormatWith.
        /// </summary>
        public string RecId { get => _recId; set {
            if (value == _recId) {
                return;
            }
            _recId = value;
            _recordIDLabel.Text = Resources.RecordNumber.FormatWith(_recId);
        } }

        public string RecDescription {
            get { return _recDescriptionLabel.Text; }
            set {
                _recDescriptionLabel.Text = value;
            }
        }

        TimeSpan _duration;
        /// <summary>
        /// The field starts at TimeSpan.Zero, so assigning zero first keeps the N/A text; 65
        /// seconds shows as 00:01:05.
        /// </summary>
        public TimeSpan Duration { get => _duration; set {
            if (_duration == value) {
                return;
            }

            _duration = value;

            _durationLabel.Text = _duration.ToString();
        } }

        DateTime _timeStarted;
        /// <summary>
        /// The text uses the current culture's format; assigning default(DateTime) first keeps the
        /// N/A text.
        /// </summary>
        public DateTime TimeStarted { get => _timeStarted; set {
            if (_timeStarted == value) {
                return;
            }
            _timeStarted = value;

            _timeStartedLabel.Text = _timeStarted.ToString();
        } }

        public string ProjectLabel { get { return _projectLabel.Text; } set { _projectLabel.Text = value; } }

        public string Welder { get { return _welderLabel.Text; } set { _welderLabel.Text = value; } }

        RecViewMode _mode = RecViewMode.EntryView;
        public RecViewMode Mode { get => _mode; set {
            _mode = value;
        } }

        public enum RecViewMode {
            EntryView,
            Downloading,
            DownloadSuccess,
            DownloadError,
        }

    }

}
