/*
 * Detects a gap in wall-clock time, such as a system sleep, using a background thread that sleeps
 * a fixed interval and then checks how much UTC time actually passed. Once an interval overshoots
 * by more than the buffer, the flag is set and the thread ends. The flag stays set until the next
 * Start. Start must come before SleepDetected, which throws otherwise. A monitor can be started
 * again only after Stop has cleared its thread.
 */
using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

public class TimingMonitor : IDisposable
{
    private Thread? _monitoringThread;

    private volatile bool _stopRequested;
    private volatile bool _sleepDetected;
    private bool _disposed;
    private readonly int _sleepTimeMillis;
    private readonly int _maxRunTime;
    private readonly ITimeProvider _timeProvider;

    public TimingMonitor(int sleepTimeMillis = 1000, int bufferTimeMillis = 500, ITimeProvider timeProvider = null)
    {
        _sleepTimeMillis = sleepTimeMillis; 
        // With the defaults, 1000 + 500 = 1500 ms: a measured interval of 1600 ms counts as a
        // sleep, while 1400 ms does not.
        _maxRunTime = _sleepTimeMillis + bufferTimeMillis;
        _timeProvider = timeProvider ?? new SystemTimeProvider();
    }

    public bool SleepDetected()
    {
        if (_monitoringThread == null)
        {
            throw new ThreadStateException("Monitoring thread not started.");
        }
        return _sleepDetected;
    }

    public void Start()
    {
        if (_monitoringThread != null)
        {
            throw new InvalidOperationException("Monitor is already started.");
        }

        _stopRequested = false;
        _sleepDetected = false;

        _monitoringThread = new Thread(() =>
        {
            try
            {
                var lastTimestamp = _timeProvider.UtcNow;

                while (!_stopRequested)
                {
                    Thread.Sleep(_sleepTimeMillis);

                    // Checked again after sleeping, so a Stop during the sleep ends the loop
                    // without taking another time sample.
                    if (_stopRequested)
                        break;

                    var currentTimestamp = _timeProvider.UtcNow;
                    
                    if ((currentTimestamp - lastTimestamp).TotalMilliseconds > _maxRunTime)
                    {
                        _sleepDetected = true;
                        break;
                    }
                    // Each interval is measured from the previous sample, so small delays across
                    // many intervals are never added together.
                    lastTimestamp = currentTimestamp;
                }
            }
            catch (ThreadInterruptedException)
            {
                Log.Debug("Monitoring thread interrupted.");
            }
            catch (Exception ex)
            {
                Log.Error($"Unexpected error while monitoring: {ex.Message}");
            }
        })
        {
            IsBackground = true,
            Name = "TimingMonitorThread"
        };

        _monitoringThread.Start();
    }

    public void Stop()
    {
        Thread thread = _monitoringThread;

        if (thread == null || !thread.IsAlive)
        {
            // A thread that ended by itself, such as after a detected sleep, is cleared too.
            _monitoringThread = null;
            return;
        }

        _stopRequested = true;

        // Waits up to two sleep intervals, enough for the loop to wake and see the stop flag;
        // otherwise Interrupt breaks the sleep with ThreadInterruptedException, which the thread
        // logs.
        if (!_monitoringThread.Join(_sleepTimeMillis * 2))
        {
            Log.Warn("Thread join timeout reached. Interrupting thread...");
            _monitoringThread.Interrupt();
        }
        
        _monitoringThread.Join(); // Guarantee full stop
        _monitoringThread = null;
    }

    public void Dispose()
    {
        if (_disposed) return;

        Stop();
        _disposed = true;
    }
}
