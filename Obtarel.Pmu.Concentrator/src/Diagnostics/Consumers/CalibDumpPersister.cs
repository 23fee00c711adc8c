/*
 * Saves each received calibration dump as a C source file of assignment statements, then
 * acknowledges it to the device. ConsumeItem builds a path in a calibration folder beside the
 * settings file, named from the serial, the context's PMU id and the current UTC time. It writes
 * the text produced by Dump, logs the path, and only then sends CALACK. If any step throws, the
 * exception is logged and no acknowledgement is sent, so the dump has to be requested again. Dump
 * lists voltage ranges, then current ranges, phase by phase, with range labels taken from the two
 * name helpers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using log4net;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Diagnostics.Commands;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.Diagnostics.Consumers
{
    internal class CalibDumpPersister : IConsumer<Messages.CalibDump>, IStoppable
    {
        private static readonly ILog Log = Logger.Get<CalibDumpPersister>();
        
        private readonly IPmuContext _pmuCtx;
        private readonly ICommandDispatcher _cmdDispatcher;
        
        public CalibDumpPersister(IPmuContext pmuCtx, ICommandDispatcher cmdDispatcher)
        {
            _pmuCtx = pmuCtx;
            _cmdDispatcher = cmdDispatcher;
        }

        public void ConsumeItem(Messages.CalibDump dump)
        {
            var log = _pmuCtx.CreateLogger(Log);

            try
            {
                // The folder that holds the settings file is the base under which the calibration
                // folder is created.
                string filename = Path.GetDirectoryName(Core.SettingsHelper<Settings>.Current.SettingsFileName).EnsureEnd('\\');
                var pmuId = _pmuCtx.PmuId;

                filename += "calibration";
                // The folder is created while the path still names only the folder, before the
                // file name is appended.
                PathHelper.EnsureFolderExistsForFolder(filename);
                // The millisecond timestamp keeps repeated dumps from one PMU in separate files.
                // The name uses the context's PMU id, while the header written by Dump uses the id
                // carried in the dump.
                filename += $@"\PMU_SN{dump.Serial}_ID{PmuIdHelper.ConvertToStringNoHash(pmuId)}_" + TimeProvider.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".calib.c";

                var output = Dump(dump);
                File.WriteAllText(filename, output);

                log.Info($"Calib.consts were saved to: {filename}");

                // The acknowledgement goes out only after WriteAllText has returned, so a failed
                // write leaves the dump unacknowledged.
                _cmdDispatcher.SendRequest(new CalibDumpAcknowledgeCommand());
            }
            catch (Exception ex)
            {
                log.Error("Unable to persist calib dump, please retry CALDUMP", ex);
            }
        }

        // https://en.wikipedia.org/wiki/C_data_types
        // https://docs.microsoft.com/en-us/cpp/c-language/c-type-declarations?view=vs-2019
        private string Dump(Messages.CalibDump dump)
        {
            // The invariant culture keeps dots as decimal separators in any locale. G9 gives a
            // float enough digits to round-trip, and the trailing f makes each literal a C float.
            var sb = new StringBuilder();

            sb.AppendFormat(CultureInfo.InvariantCulture, "// CALIB CONST PMU:{0} SN:{1}\r\n", dump.PmuId, dump.Serial);
            sb.AppendLine("// Dump time: " + dump.Timestamp.ToSortableUTCString(false));
            sb.AppendLine("// Downloaded using ALVEDEX " + SvnInfo.FullVersionPlatform);
            sb.AppendLine();
            sb.AppendLine("// voltage");
            sb.AppendLine();
            int phaseCnt = dump.Calib.NumberOfPhases;
            // Within each range, all scale lines come before all offset lines. For example, with 3
            // phases, range 0 writes scale lines for phases 0, 1 and 2 under VOLT_RANGE_1000V,
            // then offset lines for the same three phases.
            for (int urng = 0; urng < Messages.AdcCalib.VOLT_RANGES_NUM; urng++)
            {
                for (int ph = 0; ph < phaseCnt; ph++)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "calib->voltage[VOLT_RANGE_{0}][{1}].scale = {2:G9}f;\r\n",
                        meascfg_get_urange_name(urng), ph, dump.Calib.Voltage[urng, ph].Scale);
                }
                for (int ph = 0; ph < phaseCnt; ph++)
                {
                    // Offset is a short, so it is written as a plain integer with no suffix.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "calib->voltage[VOLT_RANGE_{0}][{1}].offset = {2};\r\n",
                        meascfg_get_urange_name(urng), ph, dump.Calib.Voltage[urng, ph].Offset);
                }

                sb.AppendLine();
            }

            sb.AppendLine("// current");
            sb.AppendLine();

            // Each current range gets four blocks, each covering every phase: scale, offset,
            // phase_offset and phase_slope.
            for (int irng = 0; irng < Messages.AdcCalib.CURR_RANGES_NUM; irng++)
            {
                for (int ph = 0; ph < phaseCnt; ph++)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "calib->current[CURRENT_RANGE_{0}][{1}].scale = {2:G9}f;\r\n",
                        meascfg_get_irange_name(irng), ph, dump.Calib.Current[irng, ph].Scale);
                }
                for (int ph = 0; ph < phaseCnt; ph++)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "calib->current[CURRENT_RANGE_{0}][{1}].offset = {2};\r\n",
                        meascfg_get_irange_name(irng), ph, dump.Calib.Current[irng, ph].Offset);
                }
                
                for (int ph = 0; ph < phaseCnt; ph++)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "calib->current[CURRENT_RANGE_{0}][{1}].phase_offset = {2:G9}f;\r\n",
                        meascfg_get_irange_name(irng), ph, dump.Calib.Current[irng, ph].PhaseOffset);
                }
                for (int ph = 0; ph < phaseCnt; ph++)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "calib->current[CURRENT_RANGE_{0}][{1}].phase_slope = {2:G9}f;\r\n",
                        meascfg_get_irange_name(irng), ph, dump.Calib.Current[irng, ph].PhaseSlope);
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Maps a voltage range index to the label used in the generated identifier; any index
        /// above 2 gives Unknown.
        /// </summary>
        private static string meascfg_get_urange_name(int urng)
        {
            switch (urng)
            {
                case 0: return "1000V";
                case 1: return "300V";
                case 2: return "150V";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Index 0 gives 1A and index 1 gives 20A, covering the CURR_RANGES_NUM of 2; any other
        /// index gives Unknown.
        /// </summary>
        private static string meascfg_get_irange_name(int irng)
        {
            switch (irng)
            {
                case 0: return "1A";
                case 1: return "20A";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Holds nothing that needs releasing, since each dump is handled completely inside
        /// ConsumeItem.
        /// </summary>
        public void Stop() {}
    }

}
