/*
 * Runs only the newest submitted input on a worker thread, dropping inputs that were superseded
 * and aborting a run that has become outdated. EnqueueWork queues an input and signals an
 * auto-reset event. A single manager thread then wakes and drains the queue down to its last item.
 * Depending on the worker state, it starts a Job thread, swaps the input a just-started job will
 * pick, or aborts a job whose Working handlers are running. Job moves the state through Started,
 * TaskChosen, Working and then Finished or AbortCleanup, raising the matching events, and always
 * returns to Idle; the manager, the job and Dispose share _stateLock.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using log4net;

namespace Obtarel.Threading
{
    /// <summary>
    /// A background worker task that accepts new input queue items while an old request is being processed.
    /// The worker task checks if there are newer inputs in the queue when it has terminated, if so it will be restarted.
    /// The worker task is also aborted if a newer input is found in the queue meanwhile.
    /// </summary>
    /// <typeparam name="Tinput">Type of input data</typeparam>
    /// <typeparam name="Toutput">Type of output data</typeparam>
    public class AbortableBackgroundWorker<Tinput, Toutput>: IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger("AbortableBackgroundWorker");

        /// <summary>
        /// Carries one input through the events of a single run; handlers may store a result in
        /// Output, which this class never reads.
        /// </summary>
        public class WorkerInfo
        {
            private readonly Tinput _input;

            public WorkerInfo(Tinput input)
            {
                _input = input;
            }

            public Tinput Input => _input;

            public Toutput Output { get; set; }

            public override string ToString()
            {
                return "WorkerInfo I:{0}, O:{1}".FormatWith(_input.ToStringSafe(), Output.ToStringSafe());
            }
        }

        /// <summary>
        /// All four events are raised on the job thread. WorkStarted, WorkFinished and WorkAborted
        /// run while _stateLock is held, so the manager waits for them. Working runs without the
        /// lock and is the only phase that gets aborted.
        /// </summary>
        public event Action<WorkerInfo> WorkStarted;
        public event Action<WorkerInfo> Working;
        public event Action<WorkerInfo> WorkFinished;
        public event Action<WorkerInfo> WorkAborted;

        /// <summary>
        /// The declared order matters: after Idle is handled, the manager's "&lt; TaskChosen" test
        /// catches Starting and Started.
        /// </summary>
        private enum WorkerState
        {
            Idle,
            Starting,
            Started,
            TaskChosen,
            Working,
            Finished,
            AbortCleanup
        }

        private readonly Thread _managerThread;
        private readonly object _stateLock = new object();
        /// <summary>
        /// Auto-reset, so several enqueues before the manager wakes collapse into one wake-up;
        /// nothing is lost because the manager drains the whole queue each time.
        /// </summary>
        private readonly AutoResetEvent _newItemEnqueued = new AutoResetEvent(false);
        private readonly ConcurrentQueue<Tinput> _inputQueue = new ConcurrentQueue<Tinput>();

        private Thread _workerThread;

        private volatile bool _stopRequest;
        /// <summary>
        /// Volatile because Job writes it both inside and outside _stateLock (Started and Idle are
        /// set without it).
        /// </summary>
        private volatile WorkerState _state;

        /// <summary>
        /// The input the current or next job runs. It is never cleared, so EnqueueWork keeps
        /// comparing against the last chosen input even after that run ends.
        /// </summary>
        private Tinput _currentData;

        public AbortableBackgroundWorker()
        {
            _managerThread = ThreadManager.CreateNew(ManagerLoop, "AbortableBackgroundWorker.ManagerLoop");
            _managerThread.IsBackground = true;
            _managerThread.Start();
        }

        /// <summary>
        /// Runs as a thread and controls the state of the background workers
        /// </summary>
        private void ManagerLoop()
        {
            Log.Debug("Manager loop started");

            while (!_stopRequest)
            {
                Log.Debug("Waiting for next item");

                // Blocks until EnqueueWork or Dispose signals; the stop flag is rechecked after
                // every wake because Dispose uses the same event.
                _newItemEnqueued.WaitOne();

                Log.Debug("New item enqueued?");

                if (_stopRequest)
                {
                    break;
                }

                // A signal can outlive its item when the manager already drained that item in the
                // previous round; such wakes are skipped.
                if (_inputQueue.Count == 0)
                {
                    Log.Debug("No items in queue");
                    continue;
                }

                // Held for the whole decision, so Job cannot take _currentData or enter its locked
                // steps in between.
                lock (_stateLock)
                {
                    if (_stopRequest)
                        break;

                    if (_state == WorkerState.Idle)
                    {
                        Log.Debug("Current state is Idle, creating new worker thread");

                        // idle: create a new working thread
                        _currentData = GetLastInput();

                        // The continue leaves the lock and goes back to waiting, so a null newest
                        // input starts nothing.
                        if (_currentData == null)
                            continue;

                        _state = WorkerState.Starting;
                        // A new Thread is created for every run, since a Thread object cannot be
                        // started twice.
                        _workerThread = ThreadManager.CreateNew(Job, "AbortableBackgroundWorker.Job");
                        _workerThread.Start();
                    }
                    else if (_state < WorkerState.TaskChosen)
                    {
                        // The job has not yet entered its lock, so replacing _currentData here
                        // makes it run the newest input instead of the one it was started for.
                        Log.Debug("Thread is running but task hasn't been chosen yet, switching to current input");

                        //starting or started
                        _currentData = GetLastInput();
                    }
                    else if (_state == WorkerState.Working)
                    {
                        Log.Debug("Thread is running and working: Abort requested");

                        // Raises ThreadAbortException inside the Working handlers, and the newer
                        // input stays queued. The self-signal makes the manager loop again until
                        // the job is Idle, then that input starts; e.g. input 1 running and input
                        // 2 arriving gives abort, AbortCleanup, Idle, then a job for 2.
                        _workerThread.Abort();
                        _newItemEnqueued.Set();
                    }
                    else
                    {
                        Log.Debug("Thread is finishing, do nothing");

                        // Finished or aborted cleanup: will switch to idle soon
                        // undo newitemenqueued and sleep 
                        _newItemEnqueued.WaitOne(50);
                        _newItemEnqueued.Set();
                    }
                }
            }

            lock (_stateLock)
            {
                Log.Debug("Stopping");

                // Discards pending inputs so nothing queued starts after the stop request.
                GetLastInput();

                if (_state == WorkerState.Working)
                {
                    Log.Debug("Aborting thread");
                    _workerThread.Abort();
                }
            }

            Log.Debug("Manager loop ended");
        }

        /// <summary>
        /// Dequeues until empty and returns the last item taken, or default(Tinput) for an empty
        /// queue; it is only called by the manager thread under _stateLock.
        /// </summary>
        private Tinput GetLastInput()
        {
            Tinput item = default(Tinput);
            while (_inputQueue.Count > 0)
            {
                _inputQueue.TryDequeue(out item);
            }

            return item;
        }

        /// <summary>
        /// Worker thread that can be aborted
        /// </summary>
        private void Job()
        {
            Log.Debug("Job thread started");
            // Written before taking the lock, so until the lock below is acquired the manager may
            // still replace _currentData.
            _state = WorkerState.Started;

            WorkerInfo workerInfo = null;

            try
            {
                try
                {
                    // Choosing the input and raising WorkStarted happen under one lock, so the
                    // manager cannot swap the input or abort during that step.
                    lock (_stateLock)
                    {
                        // A stop request or null input ends the job without raising events; the
                        // finally block still resets the state to Idle.
                        if (_stopRequest)
                            return;

                        if (_currentData == null)
                            return;

                        workerInfo = new WorkerInfo(_currentData);
                        _state = WorkerState.TaskChosen;
                        Log.Debug("Task chosen: ", workerInfo.ToString());
                        OnWorkStarted(workerInfo);
                        Log.Debug("Work started: ", workerInfo.ToString());

                        _state = WorkerState.Working;
                    }

                    Log.Debug("Working: ", workerInfo.ToString());

                    // Runs outside the lock; this is the only stretch in which the manager calls
                    // Abort.
                    OnWorking(workerInfo);

                    // Setting Finished under the lock makes the manager take its waiting branch
                    // instead of aborting a run that is already complete.
                    lock (_stateLock)
                    {
                        Log.Debug("Finishing: ", workerInfo.ToString());

                        _state = WorkerState.Finished;
                        OnWorkFinished(workerInfo);
                    }
                }
                catch (ThreadAbortException)
                {
                    // ThreadAbortException is rethrown automatically at the end of this catch
                    // block, so the outer finally still runs and the thread ends.
                    Log.Debug("Thread aborted");

                    lock (_stateLock)
                    {
                        Log.Debug("Cleanup");

                        _state = WorkerState.AbortCleanup;
                        OnWorkAborted(workerInfo);
                    }
                }
                catch (Exception ex)
                {
                    // Any other handler exception is logged and swallowed; neither WorkFinished
                    // nor WorkAborted is raised for that run.
                    Log.Error(ex);
                }
            }
            finally
            {
                // Runs on every exit path (normal end, early return, abort or error) and without
                // the lock, which is what the manager's 50 ms polling waits for.
                _state = WorkerState.Idle;
            }

            Log.Debug("Job thread finished");
        }

        /// <summary>
        /// Adds a new work item to the queue. Do not call multiple times!
        /// </summary>
        /// <param name="input">The itemToSend to put in the queue and compute</param>
        public void EnqueueWork(Tinput input)
        {
            Log.Debug("Enqueueing new work input");

            // Reads the field once for a stable comparison; an input equal to the one already
            // chosen is ignored while no other input is queued, even if its run has ended.
            var current = _currentData;
            if (current != null && current.Equals(input) && _inputQueue.IsEmpty)
            {
                Log.Debug("This data is already being processed");
                return;
            }

            Log.Debug("Input enqueued");

            _inputQueue.Enqueue(input);
            // Wakes the manager; enqueuing never waits on _stateLock.
            _newItemEnqueued.Set();
        }

        protected virtual void OnWorkStarted(WorkerInfo workerInfo)
        {
            WorkStarted?.Invoke(workerInfo);
        }

        protected virtual void OnWorking(WorkerInfo workerInfo)
        {
            Working?.Invoke(workerInfo);
        }

        protected virtual void OnWorkFinished(WorkerInfo workerInfo)
        {
            WorkFinished?.Invoke(workerInfo);
        }

        protected virtual void OnWorkAborted(WorkerInfo workerInfo)
        {
            WorkAborted?.Invoke(workerInfo);
        }

        private readonly object _disposeLock = new object();
        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first explicit Dispose acts: it sets the stop flag under _stateLock and wakes
        /// the manager, which drains the queue and exits. Threads are not joined, so a running job
        /// may still finish after Dispose returns.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
                return;

            lock (_disposeLock)
            {
                if (_disposed)
                    return;

                lock (_stateLock)
                {
                    _stopRequest = true;
                    _newItemEnqueued.Set();
                }

                _disposed = true;
            }
        }
    }
}
