/*
 * Decides which log4net events pass, combining level thresholds, logger-name prefixes and PMU
 * names found in the rendered message. The configured PMU id lists are turned into the strings
 * PmuLog.GetPmuName gives, and Decide searches the message for them. Its checks run in a fixed
 * order, so an always-ignored PMU is denied even at the highest level.
 */
using log4net.Core;
using log4net.Filter;
using Obtarel.Pmu.Entities;
using Obtarel.Parsing;
using System;
using System.Linq;

namespace Obtarel.Pmu.Concentrator
{
    public class PmuAndLoggerFilter : LevelMatchFilter
    {
        private string[] _specificLoggers;
        private int[] _specificPmus = new int[0];
        private string[] _specificPmuMatches = new string[0];
        private int[] _specificPmusIgnoreAlways = new int[0];
        private string[] _specificPmuIgnoreAlwaysMatches = new string[0];
        
        public PmuAndLoggerFilter() : base()
        {
            // With Fatal as default, the specific-logger path passes only fatal and higher events
            // unless configured lower.
            this.LevelToMatchForSpecificLoggers = Level.Fatal;
            _specificLoggers = new string[0];
        }
        public Level LevelToMatchForSpecificLoggers { get; set; }
        public string SpecificLoggers
        {
            get { return string.Join(",", _specificLoggers); }
            // Entries are trimmed; an empty string gives one empty entry, which every logger name
            // starts with.
            set { _specificLoggers = value.Split(',').Select(s => s.Trim()).ToArray(); }
        }
        public string SpecificPMUs
        {
            get { return CommaSeparatedIntListSerializer.WithDashes.Serialize(_specificPmus, ","); }
            set 
            { 
                _specificPmus = CommaSeparatedIntListSerializer.WithDashes.Deserialize(value).ToArray();
                // Names are computed here once so Decide only compares strings per event.
                _specificPmuMatches = _specificPmus.Select(PmuLog.GetPmuName).ToArray();
            }
        }
        public string SpecificPMUsToIgnoreAlways
        {
            get { return CommaSeparatedIntListSerializer.WithDashes.Serialize(_specificPmusIgnoreAlways, ","); }
            set 
            { 
                _specificPmusIgnoreAlways = CommaSeparatedIntListSerializer.WithDashes.Deserialize(value).ToArray();
                _specificPmuIgnoreAlwaysMatches = _specificPmusIgnoreAlways.Select(PmuLog.GetPmuName).ToArray();
            }
        }

        /// <summary>
        /// Order: ignore-always PMUs are denied, events at LevelToMatch or above are accepted,
        /// messages with " Bt:" or " bt:" pass unless marked duplicate, then the specific loggers
        /// are checked at their own level; everything else is denied.
        /// </summary>
        public override FilterDecision Decide(LoggingEvent loggingEvent)
        {
            string renderedMessage = null;
            // The message is rendered here only when an ignore list exists, and the result is
            // reused below.
            if (_specificPmuIgnoreAlwaysMatches.Length > 0)
            {
                renderedMessage = loggingEvent.RenderedMessage;
                if (renderedMessage.Contains("[Pmu"))
                {
                    for (int i = 0; i < _specificPmuIgnoreAlwaysMatches.Length; i++)
                    {
                        if (renderedMessage.Contains(_specificPmuIgnoreAlwaysMatches[i]))
                            return FilterDecision.Deny;
                    }
                }
            }

            if (loggingEvent.Level >= this.LevelToMatch)
                return FilterDecision.Accept;

            renderedMessage = renderedMessage ?? loggingEvent.RenderedMessage;
            if (renderedMessage.Contains(" Bt:") || renderedMessage.Contains(" bt:"))
            {
                return renderedMessage.Contains(" (duplicate) ") ? FilterDecision.Deny : FilterDecision.Accept;
            }
            if (loggingEvent.Level >= this.LevelToMatchForSpecificLoggers)
            {
                string loggerName = loggingEvent.LoggerName;
                for (int j = 0; j < _specificLoggers.Length; j++)
                {
                    if (loggerName.StartsWith(_specificLoggers[j]))
                    {
                        // From these loggers, messages with no PMU tag always pass and tagged ones
                        // pass unless they name a PMU from SpecificPMUs.
                        if (!renderedMessage.Contains("[Pmu"))
                            return FilterDecision.Accept;
                        for (int i = 0; i < _specificPmuMatches.Length; i++)
                        {
                            if (renderedMessage.Contains(_specificPmuMatches[i]))
                                return FilterDecision.Deny;
                        }
                        return FilterDecision.Accept;
                    }
                }
            }
            return FilterDecision.Deny;
        }
    }
}
