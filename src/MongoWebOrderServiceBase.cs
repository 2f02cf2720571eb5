using System;
using System.Threading;
using Serilog;

namespace MongoWebOrders.Data {
    /// <summary>
    /// Abstract class for use when implementing a basic service with an action being performed on an interval.
    /// </summary>
    public abstract class MongoWebOrderServiceBase : IDisposable {
        private readonly object _workerLocker = new object();
        private readonly Timer _timer;
        private readonly TimeSpan _timerInterval;
        private readonly string _typeName;
        private readonly bool _runAtStartup;

        /// <summary>
        /// Method should guarantee initialization of variables ect. as if the service was restarted.
        /// </summary>
        protected abstract void Initialize();

        /// <summary>
        /// Method called from the action by the interval.
        /// </summary>
        protected abstract void DoWork();

        /// <summary>
        /// True until the first successful Initialize and again after any exception, so a failed
        /// run rebuilds its dependencies on the next tick.
        /// </summary>
        private bool _reinitOnNextRun;
        private int _working;

        protected MongoWebOrderServiceBase(TimeSpan interval, bool runAtStartup=true) {
            _reinitOnNextRun = true;
            // The timer is created disabled; no callback fires until Start sets its due time and
            // period.
            _timer = new Timer(privateDoWork);
            _timerInterval = interval;
            _typeName = GetType().Name;
            _runAtStartup = runAtStartup;
            Log.Information("    MongoWebOrderServiceBase instantiated as " + _typeName + ", with interval " + interval);
        }

        /// <summary>
        /// Start the service
        /// </summary>
        public void Start() {
            Log.Debug("    Service " + _typeName + " starting...");
            _timer.Change(
                          _runAtStartup ? TimeSpan.Zero : _timerInterval,    // Time to first run
                          _timerInterval);                                  // Interval
            if (_runAtStartup) {
                Log.Information("    Service " + _typeName + " started");
            } else {
                Log.Information("    Service " + _typeName + " started (Delayed start by: {0})", _timerInterval);
            }
        }

        /// <summary>
        /// Stop the service
        /// </summary>
        public void Stop() {
            Log.Debug("    Service " + _typeName + " stopping...");
            // An infinite due time and period disable the timer; a callback already running is not
            // interrupted.
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            Log.Information("    Service " + _typeName + " stopped");
        }

        /// <summary>
        /// Do the work
        /// </summary>
        /// <param name="state"></param>
        private void privateDoWork(object state) {
            // The lock makes checking and setting _working one atomic step, so two overlapping
            // timer callbacks can never both start work; the second one returns at once.
            lock (_workerLocker) {
                if (_working > 0) {
                    Log.Debug("Service " + _typeName + " timer elapsed. Already working. Returning");
                    return;
                }
                Log.Debug("Service " + _typeName + " timer elapsed. Begin work...");
                Interlocked.Exchange(ref _working, 1);
            }
            try {
                // Initialize runs on the first tick, and after a failure, rather than in the
                // constructor, so an exception there is caught and retried on the next tick
                // instead of escaping.
                if (_reinitOnNextRun) {
                    Initialize();
                    _reinitOnNextRun = false;
                }
                DoWork();
                Log.Debug("Service " + _typeName + " completed work without throwing errors.");
            } catch (Exception ex) {
                // Log error and return
                Log.Fatal(ex, "Service " + _typeName + " threw an unhandled error. Reinitializing on next run.");
                // Every exception is swallowed here so the timer thread survives and the next tick
                // still runs.
                _reinitOnNextRun = true;
            } finally {
            // Resume
                Log.Debug("Service " + _typeName + " done working. Resetting flag.");
                // Cleared in finally so an exception cannot leave the service stuck in the
                // "already working" state.
                Interlocked.Exchange(ref _working, 0);
            }
        }

        public void Dispose() {
            Log.Information("    Service " + _typeName + " disposing base.");
            // Disposing the timer does not wait for a callback that is already running.
            _timer.Dispose();
        }
    }
}
