/*
 * Looks up a street address for a GpsLocation's coordinates through an online geocoding service,
 * passes the result to a callback and also writes it into the location's Address.
 * UpdateAddressAsync first checks a static cache of earlier results, keyed by the exact
 * latitude/longitude pair, and answers at once only from cached AddressFound entries. Otherwise
 * GeocoderWorker gathers concurrent callers for the same pair, so one lookup serves all of them
 * while that worker exists. When the background lookup ends, every waiting caller is notified
 * under the shared lock, the result is cached and the worker is removed. GetAddress turns this
 * into a blocking call with a three-second limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking
{
    public class ReverseGeocoder
    {
        public static void UpdateAddressAsync(GpsLocation location, Action<string> addressCallback)
        {
            // Invalid locations never reach the cache or the service, and the callback gets an
            // empty string on the calling thread.
            if (location.IsInvalid())
            {
                addressCallback("");
                return;
            }

            // The key uses the exact double values, so two readings that differ in the last digit
            // are cached and queried separately.
            var locationKey = Tuple.Create(location.Latitude, location.Longitude);
            
            GeocoderResult resultFromCache;
            // Only found addresses are served from the cache; a cached UnknownAddress or error
            // result leads to a fresh query, so failed lookups are retried on the next request.
            if (_cachedAddresses.TryGetValue(locationKey, out resultFromCache) && resultFromCache.Type == GeocoderResultType.AddressFound)
            {
                location.Address = resultFromCache.Value;
                addressCallback(resultFromCache.Value);
                return;
            }

            GeocoderWorker.UpdateAsync(location, addressCallback);
        }

        /// <summary>
        /// Returns null if no callback arrives within 3000 ms. After a failed lookup the callback
        /// gets an empty string but Address is not assigned, so the return value is whatever
        /// Address held before.
        /// </summary>
        public static string GetAddress(GpsLocation location)
        {
            using (var signal = new AutoResetEvent(false))
            {
                // On a cache hit or an invalid location the callback runs before WaitOne. The
                // AutoResetEvent then stays signaled, so the wait returns at once.
                UpdateAddressAsync(location, s =>
                {
                    // The callback can fire after the wait timed out and the event was disposed;
                    // swallowing ObjectDisposedException keeps that late call from throwing on the
                    // worker thread.
                    try
                    {
                        // ReSharper disable once AccessToDisposedClosure
                        signal.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                });

                if (!signal.WaitOne(3000))
                {
                    return null;
                }
            }

            return location.Address;
        }

        /// <summary>
        /// One instance exists per coordinate pair while its lookup is running. All of them share
        /// the static _syncLock with the cache bookkeeping.
        /// </summary>
        private class GeocoderWorker
        {
            private static readonly object _syncLock = new object();
            private static readonly Dictionary<Tuple<double, double>, GeocoderWorker> _cachedWorkers = new Dictionary<Tuple<double, double>, GeocoderWorker>();

            public static void UpdateAsync(GpsLocation location, Action<string> addressCallback)
            {
                var locationKey = Tuple.Create(location.Latitude, location.Longitude);

                lock (_syncLock)
                {
                    // An existing worker for the same pair just gains another caller; only a newly
                    // created worker starts a query. The constructor starts its task before the
                    // Add below, but the task needs _syncLock, which this thread holds, so the
                    // caller is always listed before the notification loop runs.
                    var worker = _cachedWorkers.GetOrCreate(locationKey, () => new GeocoderWorker(locationKey));
                    worker._locationsToUpdate.Add(Tuple.Create(location, addressCallback));
                }
            }

            /// <summary>
            /// Pending (location, callback) pairs; read and written only while _syncLock is held.
            /// </summary>
            private readonly List<Tuple<GpsLocation, Action<string>>> _locationsToUpdate = new List<Tuple<GpsLocation, Action<string>>>();

            private GeocoderWorker(Tuple<double, double> location)
            {
                // The network call runs outside the lock, so a slow service does not block other
                // requests; only the notification and bookkeeping take it.
                Task.Factory.StartNew(() =>
                {
                    var result = GetAddressNow(location);

                    lock (_syncLock)
                    {
                        foreach (var record in _locationsToUpdate)
                        {
                            if (result.Type == GeocoderResultType.AddressFound)
                            {
                                record.First.Address = result.Value;
                                record.Second(result.Value);
                            }
                            else
                            {
                                record.Second("");
                            }
                        }

                        // Caching and removal happen in the same locked section. A later caller
                        // therefore either finds this result or creates a new worker, and never
                        // joins a worker whose callbacks have already run.
                        _cachedAddresses[location] = result;
                        _cachedWorkers.Remove(location);
                    }
                });
            }

            /// <summary>
            /// Never throws. It returns AddressFound with the first result's formatted address,
            /// UnknownAddress when the service reports no match, InvalidLocation for any other
            /// status, and UnknownError when the download or parsing throws.
            /// </summary>
            public GeocoderResult GetAddressNow(Tuple<double, double> loc)
            {
                try
                {
                    Log.Info("Querying geocoder API... ");

                    // Invariant culture keeps a dot as the decimal separator, and the format
                    // rounds to at most six decimals: 48.1234567 becomes 48.123457 and 11.5 stays
                    // 11.5.
                    var toStr = new Func<double?, string>(d => d.Value.ToString("0.######", CultureInfo.InvariantCulture));
                    string url = _googleApiUrl.FormatWith(toStr(loc.First), toStr(loc.Second));

                    string jsonOut = "";
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        jsonOut = client.DownloadString(url);
                    }

                    var output = JObject.Parse(jsonOut);
                    var status = (string)output["status"];
                    Log.Info("Result status: ", status);
                    // If the response has no status, the exception thrown here is caught below and
                    // reported as UnknownError.
                    switch (status.ToUpperInvariant())
                    {
                        case "OK":
                            var results = (JArray)output["results"];

                            if (results.Count == 0)
                            {
                                return new GeocoderResult(GeocoderResultType.UnknownAddress, "Unknown address");
                            }

                            // A missing formatted_address gives an empty string that still counts
                            // as AddressFound.
                            var address = ((string)results[0]["formatted_address"]) ?? "";

                            return new GeocoderResult(GeocoderResultType.AddressFound, address);

                        case "ZERO_RESULTS":
                            return new GeocoderResult(GeocoderResultType.UnknownAddress, "Unknown address");

                        default:
                            // OVER_QUERY_LIMIT, REQUEST_DENIED, INVALID_REQUEST
                            Log.Warn("Could not retrieve address from GeoCoder (status: ", status, ")");
                            return new GeocoderResult(GeocoderResultType.InvalidLocation, "Unable to get address");
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }

                return new GeocoderResult(GeocoderResultType.UnknownError, "Unable to get address");
            }
        }


        private static readonly ILog Log = LogManager.GetLogger(typeof(ReverseGeocoder));

        private static readonly string _googleApiUrl = "https://maps.googleapis.com/maps/api/geocode/json?latlng={0},{1}&key=YOUR_API_KEY";

        private static readonly ConcurrentDictionary<Tuple<double, double>, GeocoderResult> _cachedAddresses = new ConcurrentDictionary<Tuple<double, double>, GeocoderResult>();
    }

    /// <summary>
    /// Immutable pair of outcome and text. For outcomes other than AddressFound, Value holds a
    /// fixed message rather than an address.
    /// </summary>
    public class GeocoderResult
    {
        private readonly GeocoderResultType _type;
        private readonly string _value;

        public GeocoderResultType Type { get { return _type; } }
        public string Value { get { return _value; } }

        public GeocoderResult(GeocoderResultType type, string val)
        {
            _type = type;
            _value = val;
        }
    }
}
