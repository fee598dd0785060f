/*
 * Shares one gateway connection and its latest weather reading across all callers in the process,
 * counted by reference. The first AcquireConnection reads live data synchronously, stores it, and
 * starts a timer for background refreshes. Later acquires only raise the count, and the last
 * ReleaseConnection stops the timer and clears every cached value. Timer ticks and RequestRefresh
 * both go through QueueFetch, which runs at most one fetch at a time and discards results from a
 * client that is no longer current. Readers take the lock and get the stored snapshot,
 * per-property update times, or the highest gust of the last two minutes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ASCOM;

namespace BriviLia
{
    internal sealed class EcowittHardware
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds exactly one instance, on the first
        /// read of Instance.
        /// </summary>
        private static readonly Lazy<EcowittHardware> LazyInstance = new Lazy<EcowittHardware>(() => new EcowittHardware());

        /// <summary>
        /// Gust samples are enqueued in arrival order. Purging removes only from the front and
        /// stops at the first sample inside the window.
        /// </summary>
        private sealed class GustSample
        {
            public GustSample(DateTime timestampUtc, double metresPerSecond)
            {
                TimestampUtc = timestampUtc;
                MetresPerSecond = metresPerSecond;
            }

            public DateTime TimestampUtc { get; }
            public double MetresPerSecond { get; }
        }

        /// <summary>
        /// Guards every mutable field below except _fetchInProgress, which is changed only through
        /// Interlocked.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Queue<GustSample> _gustSamples = new Queue<GustSample>();
        /// <summary>
        /// Keys match case-insensitively, so "Temperature" and "temperature" read the same entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastValueUpdateUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private Timer _pollTimer;
        private EcowittClient _client;
        private WeatherSnapshot _snapshot;
        /// <summary>
        /// Counts AcquireConnection calls not yet released. Zero means disconnected, with all
        /// cached state cleared.
        /// </summary>
        private int _connectionCount;
        /// <summary>
        /// Holds 1 while a background fetch runs and 0 otherwise.
        /// </summary>
        private int _fetchInProgress;
        private string _lastError = string.Empty;
        /// <summary>
        /// Set once any snapshot carries pressure, and stays set until the last release.
        /// </summary>
        private bool _pressureSeen;

        private EcowittHardware()
        {
        }

        public static EcowittHardware Instance => LazyInstance.Value;

        public bool IsConnected
        {
            get { lock (_sync) return _connectionCount > 0; }
        }

        public string LastError
        {
            get { lock (_sync) return _lastError; }
        }

        public bool PressureImplemented
        {
            get { lock (_sync) return _pressureSeen; }
        }

        /// <summary>
        /// The network read happens outside the lock so readers are not blocked. Two first callers
        /// may both read. The one that locks second sees a count above zero and only increments it,
        /// discarding its own client.
        /// </summary>
        public void AcquireConnection()
        {
            lock (_sync)
            {
                if (_connectionCount > 0)
                {
                    _connectionCount++;
                    return;
                }
            }

            // A failure here or in the first read throws before the count changes, so a failed
            // acquire leaves the state untouched.
            var settings = DriverSettings.Load();
            if (string.IsNullOrWhiteSpace(settings.GatewayAddress))
                throw new DriverException("Ecowitt gateway address is not configured. Open the ASCOM driver setup first.");

            var client = new EcowittClient(settings.GatewayAddress, settings.HttpTimeoutMilliseconds, settings.TempHumiditySource);
            WeatherSnapshot firstSnapshot;
            try
            {
                firstSnapshot = client.GetLiveData();
            }
            catch (Exception ex)
            {
                throw new DriverException($"Unable to read Ecowitt live data from '{settings.GatewayAddress}'. {ex.Message}", ex);
            }

            lock (_sync)
            {
                if (_connectionCount > 0)
                {
                    _connectionCount++;
                    return;
                }

                _client = client;
                _connectionCount = 1;
                _lastError = string.Empty;
                StoreSnapshotLocked(firstSnapshot);
                // The first timer tick comes one interval after connecting, because the initial
                // snapshot is already stored.
                _pollTimer = new Timer(PollTimerCallback, null, TimeSpan.FromSeconds(settings.PollIntervalSeconds), TimeSpan.FromSeconds(settings.PollIntervalSeconds));
            }
        }

        public void ReleaseConnection()
        {
            lock (_sync)
            {
                // Releases beyond the number of acquires are ignored, so the count never goes
                // negative.
                if (_connectionCount <= 0)
                    return;

                _connectionCount--;
                if (_connectionCount > 0)
                    return;

                if (_pollTimer != null)
                {
                    _pollTimer.Dispose();
                    _pollTimer = null;
                }

                _client = null;
                _snapshot = null;
                _gustSamples.Clear();
                _lastValueUpdateUtc.Clear();
                _lastError = string.Empty;
                _pressureSeen = false;
                // The busy flag stays with a fetch still running, which clears it when it returns,
                // so a fetch for the next connection cannot overlap it.
            }
        }

        /// <summary>
        /// Returns the stored snapshot object itself. The connection check runs first, so a
        /// disconnected caller gets NotConnectedException rather than the no-sample error.
        /// </summary>
        public WeatherSnapshot GetSnapshot()
        {
            lock (_sync)
            {
                EnsureConnectedLocked();
                if (_snapshot == null)
                    throw new DriverException("No Ecowitt weather sample has been received yet.");
                return _snapshot;
            }
        }

        public double? GetTwoMinuteWindGust()
        {
            lock (_sync)
            {
                EnsureConnectedLocked();
                // The purge is measured from the current time, not from the newest sample, so old
                // gusts expire even when fetches stop. For example, with samples at t=0 s and t=90
                // s and a call at t=130 s, the cutoff is 10 s, so only the 90 s sample counts.
                // With no samples left, the result is null.
                PurgeOldGustSamplesLocked(DateTime.UtcNow);
                double? max = null;
                foreach (var sample in _gustSamples)
                {
                    if (max == null || sample.MetresPerSecond > max.Value)
                        max = sample.MetresPerSecond;
                }
                return max;
            }
        }

        public double GetTimeSinceLastUpdate(string propertyName)
        {
            lock (_sync)
            {
                EnsureConnectedLocked();
                // An empty name gives the age of the whole snapshot. An unknown name, or one never
                // reported, gives -1. Ages are clamped at 0 when a timestamp is ahead of the local
                // clock.
                if (string.IsNullOrEmpty(propertyName))
                {
                    if (_snapshot == null || _snapshot.TimestampUtc == default(DateTime))
                        return -1.0;
                    return Math.Max(0.0, (DateTime.UtcNow - _snapshot.TimestampUtc).TotalSeconds);
                }

                if (!_lastValueUpdateUtc.TryGetValue(propertyName, out var last))
                    return -1.0;
                return Math.Max(0.0, (DateTime.UtcNow - last).TotalSeconds);
            }
        }

        public void RequestRefresh()
        {
            lock (_sync)
            {
                EnsureConnectedLocked();
            }
            // Returns at once, and the fetch runs on the thread pool. If a fetch is already
            // running, this request is dropped rather than queued.
            QueueFetch();
        }

        private void PollTimerCallback(object state)
        {
            QueueFetch();
        }

        private void QueueFetch()
        {
            // Sets the flag to 1 only if it was 0, so exactly one caller wins and the rest return.
            if (Interlocked.CompareExchange(ref _fetchInProgress, 1, 0) != 0)
                return;

            Task.Run(() =>
            {
                EcowittClient client = null;
                try
                {
                    lock (_sync)
                    {
                        // The connection may have been released between queueing and running.
                        if (_connectionCount <= 0 || _client == null)
                            return;
                        client = _client;
                    }

                    // Runs without the lock, so readers keep getting the previous snapshot while
                    // the gateway responds.
                    var snapshot = client.GetLiveData();

                    lock (_sync)
                    {
                        // If the last connection was released during the fetch, _client is no
                        // longer this fetch's client, and the result is thrown away so it cannot
                        // refill the cleared state or a later connection.
                        if (_client != client)
                            return;
                        StoreSnapshotLocked(snapshot);
                        _lastError = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    lock (_sync)
                    {
                        // Errors from a client that has since been replaced are not recorded.
                        if (_client == client)
                            _lastError = ex.Message;
                    }
                }
                finally
                {
                    // Runs on the early returns too, so the flag cannot stay stuck at 1.
                    Interlocked.Exchange(ref _fetchInProgress, 0);
                }
            });
        }

        /// <summary>
        /// Called only with _sync held, from AcquireConnection and from a fetch whose client is
        /// still current.
        /// </summary>
        private void StoreSnapshotLocked(WeatherSnapshot snapshot)
        {
            _snapshot = snapshot;

            if (snapshot.PressureHpa != null)
                _pressureSeen = true;

            // A key's time moves only when that value is present. A sensor missing from a reading
            // keeps its last time, or stays absent and reports -1.
            MarkUpdatedLocked("temperature", snapshot.TemperatureC, snapshot.TimestampUtc);
            MarkUpdatedLocked("humidity", snapshot.HumidityPercent, snapshot.TimestampUtc);
            MarkUpdatedLocked("dewpoint", snapshot.DewPointC, snapshot.TimestampUtc);
            MarkUpdatedLocked("pressure", snapshot.PressureHpa, snapshot.TimestampUtc);
            MarkUpdatedLocked("rainrate", snapshot.RainRateMmPerHour, snapshot.TimestampUtc);
            MarkUpdatedLocked("skybrightness", snapshot.SkyBrightnessLux, snapshot.TimestampUtc);
            MarkUpdatedLocked("winddirection", snapshot.WindDirectionDegrees, snapshot.TimestampUtc);
            MarkUpdatedLocked("windspeed", snapshot.WindSpeedMps, snapshot.TimestampUtc);

            if (snapshot.InstantWindGustMps != null)
            {
                _lastValueUpdateUtc["windgust"] = snapshot.TimestampUtc;
                _gustSamples.Enqueue(new GustSample(snapshot.TimestampUtc, snapshot.InstantWindGustMps.Value));
                // Here the window is measured from the sample's own timestamp.
                PurgeOldGustSamplesLocked(snapshot.TimestampUtc);
            }
        }

        private void MarkUpdatedLocked(string propertyName, double? value, DateTime timestampUtc)
        {
            if (value != null)
                _lastValueUpdateUtc[propertyName] = timestampUtc;
        }

        private void PurgeOldGustSamplesLocked(DateTime nowUtc)
        {
            // The comparison is strict, so a sample exactly two minutes old is kept.
            var cutoff = nowUtc.AddMinutes(-2.0);
            while (_gustSamples.Count > 0 && _gustSamples.Peek().TimestampUtc < cutoff)
            {
                _gustSamples.Dequeue();
            }
        }

        private void EnsureConnectedLocked()
        {
            if (_connectionCount <= 0)
                throw new NotConnectedException("APT Ecowitt driver is not connected.");
        }
    }
}
