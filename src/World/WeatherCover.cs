using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Weather;
using UnityEngine;

namespace MapExpansions.World
{
    /// <summary>
    /// Rain, low clouds and weather sound under the expansions' roofs. Inside an expansion's
    /// ground area, or an area a world state covers, EnvironmentManager.IsPositionUnderCover is
    /// answered with a downward ray of our own; everywhere else the game answers as before.
    /// While the camera stands under such a roof, the rain and cloud renderers under the
    /// EnvironmentManager are switched off, found by their GameObject's name, and the weather
    /// sounds as inside a building.
    /// </summary>
    internal static class WeatherCover
    {
        /// <summary>
        /// The downward ray starts this high above the point and stops this short of it.
        /// </summary>
        private const float RayHeight = 120f;
        /// <summary>
        /// The ray runs 120 - 0.3 = 119.7 units, so a surface within 0.3 above the point, such as
        /// the floor it stands on, never counts as a roof.
        /// </summary>
        private const float Clearance = 0.3f;

        /// <summary>
        /// While the camera stays covered, the effects are searched again this often, in unscaled
        /// seconds.
        /// </summary>
        private const float RescanSeconds = 1f;

        /// <summary>
        /// Lerp factor per second; at 60 fps each frame closes 3 / 60 = 5% of the gap to the target
        /// blend.
        /// </summary>
        private const float SoundBlendSpeed = 3f;

        public static int AreaCount => Areas.Count;

        /// <summary>
        /// Only these two layers can roof a point; colliders on any other layer let the weather
        /// through.
        /// </summary>
        private static readonly int RoofMask = LayerMask.GetMask("Default", "Terrain");

        /// <summary>
        /// The effects the cover switches off: renderers whose GameObject, or one above it, has
        /// one of these names under the EnvironmentManager instance.
        /// </summary>
        private static readonly string[] Effects = { "RainEffect", "LowCloudsMesh" };

        /// <summary>
        /// Axis-aligned world rectangles, with Rect x as world x and Rect y as world z; the owner
        /// text is only used in log lines.
        /// </summary>
        private static readonly List<(string Owner, Rect Area)> Areas = new();

        /// <summary>
        /// Only renderers this class switched off, so ShowEffects never enables one the game had
        /// disabled.
        /// </summary>
        private static readonly List<Renderer> Hidden = new();
        private static bool _cameraCovered;
        /// <summary>
        /// Unscaled time, so the rescan still runs while the game's time scale is zero.
        /// </summary>
        private static float _nextScan;
        private static bool _noManagerReported;

        /// <summary>How far the camera's answer has ramped toward its roof, for the weather sound.</summary>
        private static float _soundBlend;

        /// <summary>The game's blend before we raised it, for the diagnosis.</summary>
        private static float _gameBlend;

        /// <summary>
        /// Cleared once the sound blend settles back to zero, so the next roof can report again.
        /// </summary>
        private static bool _soundReported;
        private static bool _soundFailedReported;

        /// <summary>Every cover query the game made, inside an area or not.</summary>
        private static int _calls;

        /// <summary>The queries answered while a position was inside an area.</summary>
        private static int _queries;

        /// <summary>
        /// Queries inside an area that hit a roof; read against _queries in the log lines.
        /// </summary>
        private static int _covered;

        /// <summary>One line per change instead of one per kind of change.</summary>
        internal static bool LogEveryChange;

        /// <summary>
        /// When false, the game's enclosure blend passes through, but the roof blend still ramps.
        /// </summary>
        internal static bool MuffleSound = true;

        /// <summary>
        /// Inside an expansion or a world state area the game's result is replaced by our ray;
        /// everywhere else, and when our query fails, the game answers.
        /// </summary>
        [HarmonyPatch(typeof(EnvironmentManager), "IsPositionUnderCover")]
        private static class UnderCoverPatch
        {
            /// <summary>
            /// Returning true runs the game's method; returning false skips it and the game gets
            /// __result.
            /// </summary>
            private static bool Prefix(Vector3 position, ref bool __result)
            {
                // Counts every query, including those outside all areas, so _calls is never below
                // _queries.
                _calls++;
                bool? ours;
                try
                {
                    ours = Query(position);
                }
                catch (Exception e)
                {
                    Core.Log.Error($"weather cover: cover query at {position} failed; the game's mask answers: {e}");
                    return true;
                }

                // Null means the position lies outside every area.
                if (ours == null) return true;
                __result = ours.Value;
                return false;
            }
        }

        /// <summary>
        /// Raises the game's enclosure blend to the camera's roof blend, so under a roof the
        /// weather sounds as inside a building; where the game's own blend is higher it passes
        /// through untouched.
        /// </summary>
        [HarmonyPatch(typeof(WeatherVolume), "UpdateVolume")]
        private static class SoundPatch
        {
            /// <summary>
            /// Changing the ref parameters changes the arguments the game's method runs with.
            /// </summary>
            private static void Prefix(ref float enclosureBlend, ref float enclosurePan)
            {
                try
                {
                    // Kept before any change, so the diagnosis shows the game's own value.
                    _gameBlend = enclosureBlend;
                    // The blend is only ever raised. With the game at 0.6 and ours at 0.4, the
                    // game's 0.6 stays.
                    if (!MuffleSound || _soundBlend <= enclosureBlend) return;
                    // Without an enclosure of the game's own, the sound is not panned.
                    if (enclosureBlend <= 0f) enclosurePan = 0f;
                    enclosureBlend = _soundBlend;
                    if (_soundReported) return;
                    _soundReported = true;
                    Change("sound-inside",
                        "weather cover: camera under a roof, the weather sounds as inside a building");
                }
                catch (Exception e)
                {
                    // The first failure only.
                    if (_soundFailedReported) return;
                    _soundFailedReported = true;
                    Core.Log.Error($"weather cover: muffling the weather sound failed; it plays as outside: {e}");
                }
            }
        }

        /// <summary>
        /// Each kind of change is logged once and counted afterwards, unless every change is logged.
        /// </summary>
        private static readonly HashSet<string> LoggedKinds = new();
        private static int _changes;

        private static void Change(string kind, string message)
        {
            if (LogEveryChange)
            {
                Core.Log.Msg(message);
                return;
            }

            // Add returns false for a kind already logged.
            if (LoggedKinds.Add(kind))
                Core.Log.Msg(message + "; further changes of this kind are counted, not logged");
        }

        /// <summary>Every expansion's ground area from its placed definition: its regions' polygons, its ground plates and its connections' interiors.</summary>
        public static void Add(Lifecycle.BuiltExpansion b)
        {
            // The first index this call adds, so the log below lists only this expansion's areas.
            var before = Areas.Count;
            foreach (var region in b.Definition.Regions)
            {
                // Fewer than three points enclose no ground.
                if (region.Polygon.Count < 3)
                {
                    Core.Log.Warning(
                        $"weather cover: '{b.Id}' region {region.Name} has {region.Polygon.Count} points; it gets no cover area");
                    continue;
                }

                var first = b.Frame.ToWorldXZ(region.Polygon[0]);
                // The rectangle is seeded at the first point, because growing an empty Rect at the
                // origin would always take in (0, 0).
                var rect = new Rect(first, Vector2.zero);
                foreach (var local in region.Polygon)
                    rect = Grow(rect, b.Frame.ToWorldXZ(local));
                Areas.Add(($"'{b.Id}' region {region.Name}", rect));
            }

            foreach (var plate in b.Definition.GroundPlates)
                Areas.Add(($"'{b.Id}' ground plate {plate.Name}", b.Frame.ToWorld(plate.LocalArea)));

            // Each connection's interior boxes in world space, as one rectangle around them all.
            foreach (var c in b.Connections)
            {
                // A connection without interior boxes adds no area.
                if (c.Interior.Count == 0) continue;
                var firstBox = c.Interior[0].WorldBounds;
                var rect = Rect.MinMaxRect(firstBox.min.x, firstBox.min.z, firstBox.max.x, firstBox.max.z);
                foreach (var box in c.Interior)
                {
                    var wb = box.WorldBounds;
                    // Both corners of each box are taken in; the boxes' heights are ignored.
                    rect = Grow(Grow(rect, new Vector2(wb.min.x, wb.min.z)), new Vector2(wb.max.x, wb.max.z));
                }

                Areas.Add(($"'{b.Id}' connection {c.Name}", rect));
            }

            for (var i = before; i < Areas.Count; i++)
            {
                var (owner, rect) = Areas[i];
                Core.Log.Msg(
                    $"weather cover: {owner} covers x {rect.xMin:0}..{rect.xMax:0}, z {rect.yMin:0}..{rect.yMax:0}");
            }
        }

        /// <summary>
        /// Areas a world state covers, keyed by owner: a state drawing a new area replaces its old one.
        /// </summary>
        private static readonly List<(string Owner, Rect Area)> StateAreas = new();

        public static void AddState(string owner, Bounds volume)
        {
            // Quiet, so a redrawn area logs only its new extent.
            RemoveState(owner, quiet: true);
            // Only the footprint counts; the volume's height is ignored.
            var rect = Rect.MinMaxRect(volume.min.x, volume.min.z, volume.max.x, volume.max.z);
            StateAreas.Add((owner, rect));
            Core.Log.Msg($"weather cover: {owner} covers x {rect.xMin:0}..{rect.xMax:0}, z {rect.yMin:0}..{rect.yMax:0}");
        }

        /// <summary>Removes an owner's area; with no area left at all, the effects come back on.</summary>
        public static void RemoveState(string owner, bool quiet = false)
        {
            var removed = StateAreas.RemoveAll(a => a.Owner == owner);
            if (removed > 0 && !quiet) Core.Log.Msg($"weather cover: {owner} area gone");

            // The effects come back here only when no area of either kind is left; otherwise Tick
            // decides.
            if (removed > 0 && StateAreas.Count == 0 && Areas.Count == 0)
                ShowEffects("world state cover gone");
        }

        private static bool InStateArea(Vector3 p)
        {
            var xz = new Vector2(p.x, p.z);
            foreach (var (_, r) in StateAreas)
                if (r.Contains(xz)) return true;
            return false;
        }

        /// <summary>
        /// Smallest rectangle holding r and p. With r spanning x 0..10 and p.x = -5, the result
        /// spans x -5..10.
        /// </summary>
        private static Rect Grow(Rect r, Vector2 p) =>
            Rect.MinMaxRect(
                Mathf.Min(r.xMin, p.x), Mathf.Min(r.yMin, p.y),
                Mathf.Max(r.xMax, p.x), Mathf.Max(r.yMax, p.y));

        public static void Clear()
        {
            // This runs before the lists are cleared, while Hidden still holds the renderers to
            // switch back on.
            ShowEffects("teardown");
            WeatherReach.Reset();
            if (Areas.Count + StateAreas.Count > 0)
                Core.Log.Msg($"weather cover: teardown, {Areas.Count} areas and {StateAreas.Count} world state areas gone; {_covered} of {_queries} cover queries were under a roof, {_changes} roof changes of the camera");

            Areas.Clear();
            StateAreas.Clear();
            // The once-only warnings for a missing manager or a failed sound stay set across
            // teardowns.
            _changes = _covered = _queries = _calls = 0;
            LoggedKinds.Clear();
            _soundBlend = 0f;
            _soundReported = false;
        }

        /// <summary>
        /// Height is ignored. Rect.Contains includes the min edges and excludes the max edges.
        /// </summary>
        public static bool InArea(Vector3 p)
        {
            var xz = new Vector2(p.x, p.z);
            foreach (var (_, rect) in Areas)
                if (rect.Contains(xz)) return true;
            return false;
        }

        /// <summary>A downward ray onto the Default and Terrain layers, triggers ignored.</summary>
        public static bool IsCovered(Vector3 p) =>
            Physics.Raycast(p + Vector3.up * RayHeight, Vector3.down, RayHeight - Clearance, RoofMask,
                QueryTriggerInteraction.Ignore);

        /// <summary>Our answer inside an area, null where the game answers.</summary>
        internal static bool? Query(Vector3 p)
        {
            if (!InArea(p) && !InStateArea(p)) return null;

            var covered = IsCovered(p);
            // Counts only queries inside an area.
            _queries++;
            if (covered) _covered++;
            // Logged once after each teardown, because Clear resets _queries.
            if (_queries == 1)
                Core.Log.Msg($"weather cover: first cover query in an expansion at {p}: {(covered ? "under a roof" : "open sky")}");
            return covered;
        }

        public static void Tick()
        {
            // With no areas, the effects are not switched back on here; RemoveState and Clear do
            // that.
            if (Areas.Count == 0 && StateAreas.Count == 0)
            {
                _soundBlend = 0f;
                return;
            }

            var cam = Camera.main;
            if (cam == null)
            {
                _soundBlend = 0f;
                ShowEffects("no main camera");
                return;
            }

            var camera = cam.transform.position;
            // The reach only follows expansion areas; world state areas alone never trigger it.
            if (Areas.Count > 0) WeatherReach.Tick(camera);

            // Inside a tunnel the camera counts as covered.
            var tunnel = Connections.TunnelShadows.CameraInside;
            // && binds tighter than ||, so a tunnel covers on its own and the ray is cast only
            // inside an area.
            var under = tunnel || (InArea(camera) || InStateArea(camera)) && IsCovered(camera);

            // Lerp clamps its factor at 1, so below about 3 fps the blend jumps straight to its
            // target.
            _soundBlend = Mathf.Lerp(_soundBlend, under ? 1f : 0f, Time.deltaTime * SoundBlendSpeed);
            // The lerp only approaches zero, so it is snapped to zero here to let the sound count
            // as outside.
            if (_soundBlend < 0.001f)
            {
                _soundBlend = 0f;
                if (_soundReported)
                    Change("sound-outside", "weather cover: camera under open sky, the weather sounds as outside again");
                _soundReported = false;
            }

            if (under)
            {
                // The first frame, then a rescan once a second for effects that appeared meanwhile.
                if (!_cameraCovered || Time.unscaledTime >= _nextScan)
                    HideEffects();
                // Returning here keeps a covered camera from reaching ShowEffects.
                return;
            }

            if (_cameraCovered) ShowEffects(OpenSky);
        }

        private static void HideEffects()
        {
            // Read before the flag is set, so only the first frame under a roof counts as a
            // change.
            var first = !_cameraCovered;
            _cameraCovered = true;
            // Set even when the manager is missing, so the search is retried at most once a
            // second.
            _nextScan = Time.unscaledTime + RescanSeconds;
            var manager = NetworkSingleton<EnvironmentManager>.Instance;
            if (manager == null)
            {
                if (!_noManagerReported)
                    Core.Log.Warning("weather cover: no EnvironmentManager; rain and low clouds stay under the roof");
                _noManagerReported = true;
                return;
            }

            var count = 0;
            // Inactive children are included, so effects that are switched off at the moment are
            // caught too.
            foreach (var r in manager.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are already off are skipped, so a rescan never adds a renderer to
                // Hidden twice.
                if (r == null || !r.enabled || !IsEffect(r.transform)) continue;
                r.enabled = false;
                Hidden.Add(r);
                count++;
            }

            // Rescans are not counted as roof changes.
            if (first)
            {
                _changes++;
                Change("effects-off", $"weather cover: camera under a roof, {count} rain and cloud renderers off");
            }
            else if (count > 0)
                Change("effects-appeared", $"weather cover: {count} rain and cloud renderers appeared under the roof; off as well");
        }

        /// <summary>A renderer belongs to one of the effect GameObjects, on its own or above it.</summary>
        private static bool IsEffect(Transform t)
        {
            // The walk goes up to the root, so an ancestor with an effect name anywhere above
            // counts.
            for (; t != null; t = t.parent)
                foreach (var name in Effects)
                    if (t.name == name) return true;
            return false;
        }

        private static void ShowEffects(string why)
        {
            // This makes repeated calls harmless: once the renderers are back on, it does nothing.
            if (!_cameraCovered) return;
            _cameraCovered = false;
            var back = 0;
            var destroyed = 0;
            foreach (var r in Hidden)
            {
                // A destroyed Unity object compares equal to null; it is counted and left alone.
                if (r == null)
                {
                    destroyed++;
                    continue;
                }

                r.enabled = true;
                back++;
            }

            Hidden.Clear();
            var line = $"weather cover: {why}, {back} rain and cloud renderers on again";
            if (destroyed > 0) line += $", {destroyed} destroyed meanwhile";
            // Only the camera leaving its roof counts as a change; teardown and other reasons are
            // always logged.
            if (why == OpenSky)
            {
                _changes++;
                Change("effects-on", line);
            }
            else
                Core.Log.Msg(line);
        }

        /// <summary>
        /// ShowEffects compares its reason against this text to tell Tick's call apart from the
        /// others.
        /// </summary>
        private const string OpenSky = "camera under open sky";

        /// <summary>
        /// Casts a fresh ray at p on every call.
        /// </summary>
        public static string Describe(Vector3 p) =>
            $"weather cover: {Areas.Count} areas, {StateAreas.Count} world state areas; at {p} {(InArea(p) ? "in an expansion" : InStateArea(p) ? "in a world state area" : "outside the expansions")}, {(IsCovered(p) ? "under a roof" : "open sky")}; camera effects {(_cameraCovered ? "off" : "on")}; {_covered} of {_queries} entity queries under a roof, {_calls} cover queries in all; {_changes} roof changes{(LogEveryChange ? " (each logged)" : "")}; " +
            $"sound blend {_soundBlend:0.00}{(MuffleSound ? "" : " (muffling off)")}, {GameSound()}";

        /// <summary>What the game's own sound rig holds: the highest enclosure blend of the weather effect controllers, the loudest rain sound and the loudest playing sound under the manager.</summary>
        private static string GameSound()
        {
            try
            {
                var manager = NetworkSingleton<EnvironmentManager>.Instance;
                if (manager == null) return "no EnvironmentManager";

                var blend = 0f;
                foreach (var wc in manager.GetComponentsInChildren<WeatherEffectController>(true))
                    if (wc != null) blend = Mathf.Max(blend, wc._enclosureBlend);

                var loudVol = 0f;
                var rainVol = 0f;
                var loudName = "none";
                foreach (var src in manager.GetComponentsInChildren<AudioSource>(true))
                {
                    if (src == null || !src.isPlaying) continue;
                    // Rain sources are found by a case-insensitive "Rain" in their GameObject's
                    // name.
                    if (src.gameObject.name.IndexOf("Rain", StringComparison.OrdinalIgnoreCase) >= 0)
                        rainVol = Mathf.Max(rainVol, src.volume);
                    // On equal volumes the first source stays the loudest; silent sources are
                    // never named.
                    if (src.volume <= loudVol) continue;
                    loudVol = src.volume;
                    loudName = src.gameObject.name;
                }

                return
                    $"game enclosure blend {blend:0.00} (its own enclosures {_gameBlend:0.00}), rain volume {rainVol:0.000}, loudest weather sound {loudName} at volume {loudVol:0.000}";
            }
            catch (Exception e)
            {
                Core.Log.Warning("weather cover: reading the weather sound failed: " + e.Message);
                return "weather sound unreadable";
            }
        }
    }
}
