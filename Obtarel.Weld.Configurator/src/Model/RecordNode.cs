/*
 * Wraps one weld record as a tree node and works out every display string once, in the
 * constructor, so the column getters below only return stored values. The text, icon, torch and
 * both times are set for each record. Channel, project, procedure, pass, welder and channel type
 * are filled only when the record is an IpRecord whose first block is an Stx text block parsed by
 * HeaderContentsParser; otherwise they stay null. The nested Comparer sorts nodes by any of these
 * string properties, looked up by name.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Obtarel.Weld.Communication.Parsers;
using Obtarel.Weld.Configurator.Properties;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Configurator.Model
{
    public class RecordNode : Node
    {
        private readonly IObtarelWeldRecord _record;

        public IObtarelWeldRecord Record
        {
            get { return _record; }
        }

        private readonly HeaderContentsParser _parser = new HeaderContentsParser();

        private readonly string _channelName;
        private readonly string _projectName;
        private readonly string _procedureName;
        private readonly string _torch;
        private readonly string _pass;
        private readonly string _welder;
        private readonly string _startTime;
        private readonly string _stopTime;
        private readonly string _channelType;
        private readonly string _text;
        private readonly Image _image;

        /// <summary>
        /// Every early return below leaves the remaining readonly fields at null, not at the
        /// NotAvailable text.
        /// </summary>
        public RecordNode(IObtarelWeldRecord record)
        {
            _record = record;
            _text = GetRecID(_record);
            _image = GetImage(record);

            _torch = "T" + record.Header.TorchNumber;
            // The zero-padded invariant pattern makes the ordinal string sort in Comparer match
            // chronological order.
            _startTime = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}", _record.Header.StartTime);
            _stopTime = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}", _record.Header.StopTime);

            var ipRecord = record as IpRecord;
            if(ipRecord == null)
                return;

            // Only the first block is inspected; an Stx text block later in the list is ignored.
            var textBlock = ipRecord.Blocks.FirstOrDefault() as TextBlock;
            if (textBlock == null)
                return;

            if (textBlock.Type != TextBlockType.Stx)
                return;

            var info = _parser.Parse(textBlock);
            _channelName = ValueOrNA(info.ChannelName);
            _projectName = ValueOrNA(info.ProjectName);
            _procedureName = ValueOrNA(info.ProcedureName);
            _pass = ValueOrNA(info.Pass);
            _welder = ValueOrNA(info.WelderName);
            _channelType = GetChannelType(ipRecord.Header.ChannelType);
        }

        private string GetChannelType(ChannelType channelType)
        {
            var converter = new ChannelTypeTypeConverter();
            return converter.ConvertToString(channelType);
        }

        /// <summary>
        /// Null or empty parsed values become the NotAvailable resource text, so the column shows a
        /// placeholder instead of a blank.
        /// </summary>
        private string ValueOrNA(string value)
        {
            if (value.IsNullOrEmpty())
                return Resources.NotAvailable;

            return value;
        }

        private string GetRecID(IObtarelWeldRecord record)
        {
            // The "000" format pads to at least three digits: friendly number 7 gives "R007", and
            // 1234 gives "R1234".
            return "R{0:000}".FormatWith(record.Header.GetFriendlyRecordNumber());
        }


        /// <summary>
        /// RawData and RawDataCatchUp records get the printer icon, Waveform records get the
        /// waveform icon, and any other type gets no icon.
        /// </summary>
        private Image GetImage(IObtarelWeldRecord record)
        {
            if (record.Header.RecordType == RecordType.RawData
                || record.Header.RecordType == RecordType.RawDataCatchUp)
                return Resources.Printer;

            if (record.Header.RecordType == RecordType.Waveform)
                return Resources.Waveform;

            return null;
        }

        #region SubItems

        public string Channel
        {
            get { return _channelName; }
        }

        public string Project
        {
            get { return _projectName; }
        }

        public string Procedure
        {
            get { return _procedureName; }
        }

        public string Torch
        {
            get { return _torch; }
        }

        public string Pass
        {
            get { return _pass; }
        }

        public string Welder
        {
            get { return _welder; }
        }

        public string StartTime
        {
            get { return _startTime; }
        }

        public string StopTime
        {
            get { return _stopTime; }
        }

        public string ChannelType
        {
            get { return _channelType; }
        }

        #endregion

        /// <summary>
        /// The getter always returns the ID fixed at construction, so a value set through the
        /// setter is stored in the base but never read back here.
        /// </summary>
        public override string Text
        {
            get { return _text; }
            set { base.Text = value; }
        }

        public Image Icon
        {
            get { return _image; }
        }

        #region Nested type: Comparer

        public class Comparer : IComparer
        {
            private readonly string _property;
            private readonly SortOrder _order;
            private readonly IPropertyAccessor _accessor;

            /// <summary>
            /// The accessor is resolved once per comparer by property name on RecordNode, so the
            /// name must match one of its public properties.
            /// </summary>
            public Comparer(string property, SortOrder order)
            {
                _property = property;
                _order = order;

                _accessor = PropertyAccessorCache.GetAccessor(typeof(RecordNode), property);
            }

            public int Compare(object x, object y)
            {
                // Values are read with "as string", so a null or non-string value becomes null,
                // and string.Compare orders null before any string.
                var fromNodeValue = _accessor.Get(x) as string;
                var toNodeValue = _accessor.Get(y) as string;

                // Ordinal comparison orders by character codes, so it is case-sensitive and
                // independent of culture.
                var result = string.Compare(fromNodeValue, toNodeValue, StringComparison.Ordinal);
                if (_order == SortOrder.Descending)
                    result = -result;

                return result;
            }
        }

        #endregion
    }
}
