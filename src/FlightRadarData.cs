/*
 * Keeps a shared cache of nearby aircraft, keyed by ICAO address, that is filled in the background
 * from adsb.lol and OpenSky around an observer point. Snapshot returns a copy of the cache at once
 * and may start RefreshAsync without awaiting it. RefreshAsync merges adsb.lol results, then
 * OpenSky results at most every ten minutes, then drops entries older than five minutes. Every
 * cache field is read and written under Gate, and moving the observer by more than 0.01 degree in
 * either coordinate clears the cache. Plotted builds on Snapshot to give dead-reckoned distance
 * and bearing.
 */
using System.Net.Http;
using System.Text.Json;
using System.Globalization;

namespace TorveRia;

public static class FlightRadarData
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Guards Map, both timestamps, _fetching and the observer point; Moved reads _lat and _lon, so
    /// it is only called while this lock is held.
    /// </summary>
    static readonly object Gate = new();
    static readonly Dictionary<string, FlightInfo> Map = new();
    /// <summary>
    /// Local clock, compared only with DateTime.Now; FlightInfo.SeenAt uses UTC instead.
    /// </summary>
    static DateTime _lastFetch = DateTime.MinValue;
    static DateTime _lastOpenSky = DateTime.MinValue;
    /// <summary>
    /// Set in Snapshot and cleared in RefreshAsync's finally, so at most one refresh runs at a
    /// time.
    /// </summary>
    static bool _fetching;
    static double _lat, _lon;
    public const int FetchRadiusKm = 300;

    // Контейнер ICAO -> рейс, но не старше 5 мин; опрос не чаще 45 с
    public static IReadOnlyList<FlightInfo> Snapshot(double lat, double lon)
    {
        // On the first call _lastFetch is MinValue, so a fetch starts immediately.
        bool start = false;
        lock (Gate)
        {
            if (Moved(lat, lon))
            { Map.Clear(); _lastFetch = DateTime.MinValue; _lat = lat; _lon = lon; }
            if (!_fetching && (DateTime.Now - _lastFetch).TotalSeconds >= 45)
            { _fetching = true; start = true; }
        }
        // Started outside the lock and not awaited, so the list returned below usually does not
        // yet contain this fetch's results. Exceptions are swallowed inside RefreshAsync.
        if (start) _ = RefreshAsync(lat, lon);
        lock (Gate) return Map.Values.ToList();
    }

    static async Task RefreshAsync(double lat, double lon)
    {
        try
        {
            var list = await FetchLolAsync(lat, lon, FetchRadiusKm);
            lock (Gate)
            {
                // 取数期间观察点已挪走：旧点的结果不进缓存、也不记取数时刻，新点下次 Snapshot 立即重取
                if (Moved(lat, lon)) return;
                // Stamped even when the fetch returned null, so a failed request also waits the
                // full 45 s before the next attempt.
                _lastFetch = DateTime.Now;
                if (list != null)
                    foreach (var f in list)
                        if (!string.IsNullOrEmpty(f.Icao)) Map[f.Icao] = f;
            }
            // OpenSky is polled at most every 10 minutes
            bool pollOpenSky;
            lock (Gate) pollOpenSky = (DateTime.Now - _lastOpenSky).TotalMinutes >= 10;
            if (pollOpenSky)
            {
                // Stamped before the request, so a failing OpenSky call is also retried only after
                // ten minutes.
                lock (Gate) _lastOpenSky = DateTime.Now;
                var list2 = await FetchOpenSkyAsync(lat, lon, FetchRadiusKm);
                // SeenAt is the parse time, so an OpenSky record fetched after adsb.lol normally
                // replaces the adsb.lol entry; OpenSky records carry empty Reg and Type.
                if (list2 != null) lock (Gate)
                    foreach (var f in list2)
                        if (!string.IsNullOrEmpty(f.Icao) && !Moved(lat, lon) && (!Map.TryGetValue(f.Icao, out var old) || old.SeenAt <= f.SeenAt))
                            Map[f.Icao] = f;
            }
            // Because SeenAt is set when the data is fetched, an aircraft that no feed returns for
            // five minutes falls out of the cache.
            var cutoff = DateTimeOffset.UtcNow.AddMinutes(-5);
            lock (Gate)
                foreach (var k in Map.Where(kv => kv.Value.SeenAt < cutoff).Select(kv => kv.Key).ToList())
                    Map.Remove(k);
        }
        catch { /* пропустим до следующего опроса */ }
        finally { lock (Gate) _fetching = false; }
    }

    // 观察点是否已挪开：Snapshot 据此清空缓存，RefreshAsync 据此丢掉旧点的结果（调用时须持有 Gate）
    static bool Moved(double lat, double lon) => Math.Abs(_lat - lat) > 0.01 || Math.Abs(_lon - lon) > 0.01;

    /// <summary>
    /// Throws on a non-success status or after the 10 s client timeout; both fetchers catch this
    /// and return null.
    /// </summary>
    static async Task<string?> GetAsync(string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd("TorveRia");
        using var resp = await Http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync();
    }

    public static async Task<List<FlightInfo>?> FetchLolAsync(double lat, double lon, int radiusKm)
    {
        try
        {
            // Example: 300 km / 1.852 = 161.99, which is formatted as "162" nautical miles.
            double dist = radiusKm / 1.852; // v2 принимает дистанцию в морских милях
            var json = await GetAsync(string.Format("https://api.adsb.lol/v2/lat/{0}/lon/{1}/dist/{2}",
                                     lat.ToString(Inv), lon.ToString(Inv), dist.ToString("0", Inv)));
            if (json == null) return null;
            using var doc = JsonDocument.Parse(json);
            var list = new List<FlightInfo>();
            if (!doc.RootElement.TryGetProperty("ac", out var ac)) return list;
            foreach (var a in ac.EnumerateArray())
            {
                if (!a.TryGetProperty("lat", out var latEl) || !a.TryGetProperty("lon", out var lonEl)) continue;
                double? alt = null;
                // Non-numeric values leave the field null. Conversions are feet to metres
                // (×0.3048), knots to km/h (×1.852) and ft/min to m/s (×0.00508), so 1000 ft/min
                // becomes 5.08 m/s.
                if (a.TryGetProperty("alt_baro", out var ab) && ab.ValueKind == JsonValueKind.Number) alt = ab.GetDouble() * 0.3048;
                double? spd = a.TryGetProperty("gs", out var gs) && gs.ValueKind == JsonValueKind.Number ? gs.GetDouble() * 1.852 : null;
                double? trk = a.TryGetProperty("track", out var tk) && tk.ValueKind == JsonValueKind.Number ? tk.GetDouble() : null;
                double? vr = a.TryGetProperty("baro_rate", out var vrEl) && vrEl.ValueKind == JsonValueKind.Number ? vrEl.GetDouble() * 0.00508 : null;
                string icao = a.TryGetProperty("hex", out var h) ? (h.GetString() ?? "") : "";
                string cs = a.TryGetProperty("flight", out var fl) ? (fl.GetString() ?? "").Trim() : "";
                string reg = a.TryGetProperty("r", out var rg) ? (rg.GetString() ?? "") : "";
                string t = a.TryGetProperty("t", out var tp) ? (tp.GetString() ?? "") : "";
                // The timestamp is the moment of parsing, not a time reported by the feed.
                list.Add(new FlightInfo(icao, cs, reg, latEl.GetDouble(), lonEl.GetDouble(), alt, spd, trk, vr, t, DateTimeOffset.UtcNow));
            }
            return list;
        }
        catch { return null; }
    }

    // OpenSky anonymous: no registration/type
    public static async Task<List<FlightInfo>?> FetchOpenSkyAsync(double lat, double lon, int radiusKm)
    {
        try
        {
            // Builds a bounding box: 300 km is about 2.70 degrees of latitude. The longitude
            // half-width grows with 1/cos(lat), e.g. 5.41 degrees at latitude 60, and the cosine
            // floor of 0.2 caps it at about 13.5 degrees near the poles.
            double dLat = radiusKm / 111.0;
            double dLon = radiusKm / (111.0 * Math.Max(0.2, Math.Cos(lat * Math.PI / 180)));
            var json = await GetAsync(string.Format("https://opensky-network.org/api/states/all?lamin={0}&lamax={1}&lomin={2}&lomax={3}",
                                     (lat - dLat).ToString(Inv), (lat + dLat).ToString(Inv), (lon - dLon).ToString(Inv), (lon + dLon).ToString(Inv)));
            if (json == null) return null;
            using var doc = JsonDocument.Parse(json);
            var list = new List<FlightInfo>();
            if (!doc.RootElement.TryGetProperty("states", out var states) || states.ValueKind != JsonValueKind.Array) return list;
            foreach (var s in states.EnumerateArray())
            {
                // Every index up to 11 is read below, so shorter rows are skipped.
                if (s.GetArrayLength() < 12) continue;
                var jLon = s[5]; var jLat = s[6];
                if (jLon.ValueKind != JsonValueKind.Number || jLat.ValueKind != JsonValueKind.Number) continue;
                if (s[8].ValueKind == JsonValueKind.True) continue; // on ground
                // Index 7 is used as metres without conversion, and speed at index 9 is multiplied
                // by 3.6 to give km/h.
                double? alt = s[7].ValueKind == JsonValueKind.Number ? s[7].GetDouble() : null;
                double? spd = s[9].ValueKind == JsonValueKind.Number ? s[9].GetDouble() * 3.6 : null;
                double? trk = s[10].ValueKind == JsonValueKind.Number ? s[10].GetDouble() : null;
                double? vr = s[11].ValueKind == JsonValueKind.Number ? s[11].GetDouble() : null;
                // A non-string at index 0 or 1 throws, and the catch then discards the whole list.
                string icao = s[0].GetString() ?? "";
                string cs = (s[1].GetString() ?? "").Trim();
                list.Add(new FlightInfo(icao, cs, "", jLat.GetDouble(), jLon.GetDouble(), alt, spd, trk, vr, "", DateTimeOffset.UtcNow));
            }
            return list;
        }
        catch { return null; }
    }

    // Не последняя известная позиция, а проекция по курсу и скорости вперёд,
    // не более чем на 120 с.
    public static List<(FlightInfo f, double distKm, double bearing)> Plotted(double lat0, double lon0, int radiusKm)
    {
        var now = DateTimeOffset.UtcNow;
        var res = new List<(FlightInfo, double, double)>();
        foreach (var f in Snapshot(lat0, lon0))
        {
            double lat = f.Lat, lon = f.Lon;
            // Age is clamped to 0–120 s, so a timestamp in the future gives no projection.
            double dt = Math.Min(120, Math.Max(0, (now - f.SeenAt).TotalSeconds));
            if (f.SpeedKmh is double v && f.Heading is double hd && dt > 0)
            {
                // Example: at 900 km/h after 60 s, d = 15 km; a heading of 90 moves only
                // longitude, by 15 / (111.32·cos lat0) degrees.
                double d = v * dt / 3600.0; double tr = hd * Math.PI / 180;
                lat += d * Math.Cos(tr) / 110.57;
                lon += d * Math.Sin(tr) / (111.320 * Math.Cos(lat0 * Math.PI / 180));
            }
            // Flat-earth approximation centred on the observer, using the observer's latitude for
            // the longitude scale.
            double dx = (lon - lon0) * 111.320 * Math.Cos(lat0 * Math.PI / 180), dy = (lat - lat0) * 110.57;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // radiusKm can be smaller than FetchRadiusKm, trimming the fetched area.
            if (dist > radiusKm) continue;
            // Atan2(dx, dy) measures from north; adding 360 and taking the modulo maps, for
            // example, -90 to 270 (west).
            double br = (Math.Atan2(dx, dy) * 180 / Math.PI + 360) % 360; // 0 = north, clockwise
            res.Add((f, dist, br));
        }
        // Nearest first.
        res.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        return res;
    }
}
