/*
 * Implements IStopwatch through replaceable public delegates; by default Start and Stop do nothing
 * and Elapsed reports zero.
 */
using System;

namespace Obtarel.Diagnostics {
    public class MockStopwatch : IStopwatch {
        public void Start() => OnStart();

        public Action OnStart = () => { };
        public Action OnStop = () => { };
        public Func<TimeSpan> OnElapsed = () => TimeSpan.FromTicks( 0 );

        public void Stop() => OnStop();

        public TimeSpan Elapsed => OnElapsed();
    }
}
