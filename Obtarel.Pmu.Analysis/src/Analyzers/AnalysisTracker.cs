/*
 * Turns the per-frame results of one analyzer into event statuses for one rule. A single live
 * status is updated for each result that is not NA. The first Invalid result moves it from
 * NoIssues to EventStarted, and later results keep it EventActive. Once a valid result's error
 * stays below the hysteresis-reduced threshold for longer than the time hysteresis, a copy marked
 * EventFinished is returned and the live state goes back to NoIssues. Every yielded status is a
 * clone, and the live state persists across Analyze calls.
 */
using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Diagnostics;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public class AnalysisTracker
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(AnalysisTracker));
		private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(AnalysisTracker));

		private readonly AnalyzerStatus _currentStatus;
		private readonly AnalyzerStatus _initialStatus;
		private IDataAnalyzer _analyzer;
		private AnalysisRule _rule;

		public IDataAnalyzer Analyzer {
			get { return _analyzer; } 
			set { _analyzer = value; }
		}

		public AnalysisRule Rule { 
			get { return _rule; } 
			set { _rule = value; } 
		}

		public AnalysisTracker(AnalysisRule rule, IDataAnalyzer analyzer)
		{
			_rule = rule;
			_analyzer = analyzer;

			//this one is reused and continously updated 
			_currentStatus = new AnalyzerStatus
			{
				Rule = rule,
				CurrentStatus = IssueStatus.NoIssues,
			};

			//this one is a reference state for reset
			_initialStatus = _currentStatus.Clone();
		}

		public void ResetIssueStatus()
        {
			_currentStatus.CopyFrom(_initialStatus);
		}

		public IEnumerable<IAnalyzerStatus> Analyze(FrameGetter data)
		{
			using (Profile.Step("Analyze"))
			{
				_currentStatus.Rule = _rule;

				foreach (IAnalysisResult currentResult in _analyzer.Analyze(data))
				{
					//do not process NA results at all
					if (currentResult.Type == AnalysisResultType.NA)
						continue;

					// Aliases the live status; it becomes a separate object only when an event
					// finishes.
					AnalyzerStatus analyzerStatus = _currentStatus;

					_currentStatus.CurrentResult = currentResult;

					if (currentResult.Type == AnalysisResultType.Invalid)
					{
						analyzerStatus.UtcTimeEnded = currentResult.TimeExaminedUTC;

						if (analyzerStatus.CurrentStatus == IssueStatus.NoIssues)
						{
							analyzerStatus.FirstResult = currentResult;
							analyzerStatus.UtcTimeStarted = currentResult.TimeExaminedUTC;
							analyzerStatus.CurrentStatus = IssueStatus.EventStarted;
							analyzerStatus.PeakResult = currentResult;
						}
						else
						{
							analyzerStatus.CurrentStatus = IssueStatus.EventActive;
							// The peak keeps the result with the largest AbsError seen during the
							// event.
							if (analyzerStatus.PeakResult.AbsError < currentResult.AbsError)
								analyzerStatus.PeakResult = currentResult;
						}
					}
					else if (analyzerStatus.CurrentStatus != IssueStatus.NoIssues)
					{
						analyzerStatus.CurrentStatus = IssueStatus.EventActive;

						if (analyzerStatus.UtcTimeEnded == DateTime.MinValue) 
							analyzerStatus.UtcTimeEnded = analyzerStatus.UtcTimeStarted;

						// On a valid result the end time moves only while it still equals the
						// start time or after a gap of over five minutes, so the time hysteresis
						// normally counts from the last Invalid result.
						if (analyzerStatus.UtcTimeEnded == analyzerStatus.UtcTimeStarted || LongTimeSinceLastValidSample(currentResult))
							analyzerStatus.UtcTimeEnded = currentResult.TimeExaminedUTC;

						// Example: ValueHysteresis 10 and ErrorThreshold 2.0 give a multiplier of
						// 0.9, so AbsError must drop below 1.8.
						double hysteresisMultiplier = 1.0 - analyzerStatus.Rule.ValueHysteresis / 100;

						if (currentResult.AbsError < analyzerStatus.Rule.ErrorThreshold * hysteresisMultiplier)
						{
							if ((currentResult.TimeExaminedUTC - analyzerStatus.UtcTimeEnded).TotalSeconds >
								analyzerStatus.Rule.TimeHysteresis)
							{
								//creates a copy of current state and clears current state
								analyzerStatus = _currentStatus.Clone();
								analyzerStatus.CurrentStatus = IssueStatus.EventFinished;

								_currentStatus.CurrentStatus = IssueStatus.NoIssues;
                                _currentStatus.CurrentResult = null; // display fix
                                _currentStatus.PeakResult = null; // display fix

							}
						}
					}

					// Cloned so that later updates to the live status do not alter statuses
					// already handed out.
					yield return analyzerStatus.Clone();
				}
			}
		}

		private bool LongTimeSinceLastValidSample(IAnalysisResult result)
		{
			if (!result.PreviousTimeExaminedUTC.HasValue)
				return false;

			return (result.TimeExaminedUTC - result.PreviousTimeExaminedUTC.Value).TotalMinutes > 5;
		}

		/// <summary>
		/// Sets both the live state and the reset reference, so a later ResetIssueStatus returns to
		/// this status.
		/// </summary>
		public void SetCurrentStatus(AnalyzerStatus analyzerStatus)
		{
			_initialStatus.CopyFrom(analyzerStatus);
			_currentStatus.CopyFrom(analyzerStatus);
		}
	}
}
