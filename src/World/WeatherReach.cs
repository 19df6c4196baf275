using System;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using UnityEngine.VFX;

namespace MapExpansions.World
{
    /// <summary>
    /// The game's weather ends at its own bounds. Inside an expansion past those bounds, the
    /// camera's and the positions' weather lookups are projected back into them, the rain
    /// effects stop reading the game's height map while the camera is in an expansion, and the
    /// weather effects draw over a wider extent.
    /// </summary>
    internal static class WeatherReach
    {
        /// <summary>
        /// How far inside the game's bounds a projected position lands, as a fraction of the half extent.
        /// </summary>
        private const float Inset = 0.98f;

        /// <summary>
        /// The horizontal extent the widened weather effects draw over.
        /// </summary>
        private const float EffectReach = 2400f;

        /// <summary>
        /// The name of a Vector2 property of the rain effects; effects without it are left alone.
        /// </summary>
        private const string MapHeights = "MinMaxHeight";
        private const float RescanSeconds = 1f;

        /// <summary>
        /// The saved heights are dropped so the next entry reads fresh ones; the reporting flags
        /// stay set.
        /// </summary>
        public static void Reset()
        {
            _reported = _mapIgnored = false;
            _gameHeights = null;
        }

        private static bool _reported;
        private static bool _failedReported;
        private static bool _widenedReported;
        private static bool _mapIgnored;
        private static bool _noManagerReported;

        /// <summary>The height map value the game had, restored when the camera leaves.</summary>
        private static Vector2? _gameHeights;

        private static float _nextScan;

        public static void Tick(Vector3 camera)
        {
            var ignore = WeatherCover.InArea(camera);
            // Nothing needs doing while outside an expansion with nothing left to restore.
            if (!ignore && !_mapIgnored) return;
            // A change of state applies at once; otherwise the effects are rescanned once a
            // second.
            if (ignore == _mapIgnored && Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + RescanSeconds;
            try { Apply(ignore); }
            catch (Exception e) { Failed("the rain's height map", e); }
        }

        private static void Apply(bool ignore)
        {
            var manager = NetworkSingleton<EnvironmentManager>.Instance;
            if (manager == null)
            {
                if (!_noManagerReported)
                    Core.Log.Warning("weather reach: no EnvironmentManager; the rain keeps the game's height map");
                _noManagerReported = true;
                return;
            }

            // In an expansion the height map is parked below everything; outside, the value
            // read first is put back.
            int effects = 0;
            foreach (var vfx in manager.GetComponentsInChildren<VisualEffect>(true))
            {
                if (vfx == null || !vfx.HasVector2(MapHeights)) continue;
                var now = vfx.GetVector2(MapHeights);
                // Effects already parked are skipped, so the saved value is always one the game
                // wrote.
                if (ignore && now != BelowEverything)
                {
                    // Only the first value read is kept, and every effect is restored to it.
                    if (!_gameHeights.HasValue) _gameHeights = now;
                    vfx.SetVector2(MapHeights, BelowEverything);
                    effects++;
                }
                else if (!ignore && now == BelowEverything && _gameHeights.HasValue)
                {
                    vfx.SetVector2(MapHeights, _gameHeights.Value);
                    effects++;
                }
            }

            if (ignore != _mapIgnored)
                Core.Log.Msg(
                    $"weather reach: the camera {(ignore ? "entered" : "left")} an expansion, {effects} rain effect(s) {(ignore ? "ignore" : "read")} the game's height map; its heights are {_gameHeights}");
            // Updated even when no effect was found, so the log reports each transition once.
            _mapIgnored = ignore;
        }

        /// <summary>
        /// A position in an expansion but past the game's weather bounds, clamped into them;
        /// anywhere else the game's weather answers as before.
        /// </summary>
        private static bool Project(EnvironmentManager env, Vector3 position, out Vector3 projected)
        {
            projected = position;
            // Only expansion areas are projected; world state areas keep the game's lookup.
            if (!WeatherCover.InArea(position)) return false;

            var t = env._weatherBoundsAnchor != null ? env._weatherBoundsAnchor : env.transform;
            var local = t.InverseTransformPoint(position);
            // The game's bounds are full sizes; only x and z are tested.
            var half = env._weatherBounds * 0.5f;
            if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z) return false;

            // Clamped on the width and the length.
            local.x = Mathf.Clamp(local.x, -half.x * Inset, half.x * Inset);
            local.z = Mathf.Clamp(local.z, -half.z * Inset, half.z * Inset);
            projected = t.TransformPoint(local);
            return true;
        }

        private static void Failed(string what, Exception e)
        {
            // Reported once per run; Reset does not clear this flag.
            if (_failedReported) return;
            _failedReported = true;
            Core.Log.Error(
                $"weather reach: {what} failed; the game's bounds answer, the expansions stay dry: {e}");
        }

        /// <summary>
        /// The manager's state when its weather lookup throws: whether the anchor is set and
        /// how many active volumes are gone; all gone means the old scene is unloading.
        /// </summary>
        private static string LookupState(EnvironmentManager env, out bool tornDown)
        {
            tornDown = false;
            try
            {
                if (env == null) return "the manager is gone";

                var gone = 0;
                var volumes = env._activeWeatherVolumes;
                // A missing list gives -1, which skips the loop and never counts as torn down.
                var count = volumes != null ? volumes.Count : -1;
                for (var i = 0; i < count; i++)
                    if (volumes[i] == null) gone++;

                // Torn down only when there is at least one volume and every one of them is gone.
                tornDown = count > 0 && gone == count;
                return $"anchor set={env._weatherBoundsAnchor != null}, {gone} of {count} active volume(s) gone";
            }
            catch (Exception e)
            {
                return "state unreadable (" + e.Message + ")";
            }
        }

        /// <summary>
        /// A throwing weather lookup is reported at most once in this many seconds.
        /// </summary>
        private const float LookupReportSeconds = 10f;
        /// <summary>
        /// Compared exactly against the effects' current value to recognise effects already parked.
        /// </summary>
        private static readonly Vector2 BelowEverything = new(-2000f, -1000f);
        /// <summary>
        /// Negative infinity, so the first throw is reported at once.
        /// </summary>
        private static float _lookupReportedAt = float.NegativeInfinity;
        /// <summary>
        /// Counts every throw, reported or not.
        /// </summary>
        private static int _lookupThrows;

        /// <summary>
        /// Widens each weather effect of a controller to the reach extent once the game has
        /// initialised it with its main volume.
        /// </summary>
        [HarmonyPatch(typeof(WeatherEffectController), "Initialise")]
        private static class EffectPatch
        {
            /// <summary>
            /// A postfix, so it overrides the values the game's Initialise just set.
            /// </summary>
            private static void Postfix(WeatherEffectController __instance, WeatherVolume mainVolume)
            {
                try
                {
                    var size = mainVolume.VolumeSize;
                    size.x += mainVolume.BlendAmount;
                    size.y = 1f;
                    size.z = EffectReach;

                    var bounds = mainVolume.WeatherBounds;
                    // Only the horizontal extent is widened; the height is kept.
                    bounds.x = EffectReach;
                    bounds.z = EffectReach;

                    var handlers = __instance.visualEffects;
                    for (var i = 0; i < handlers.Count; i++)
                    {
                        handlers[i].SetVectorParameterForAll("WeatherOverlapSize", size);
                        handlers[i].SetVectorParameterForAll("WeatherBounds", bounds);
                    }

                    // Logged once, and only for a controller that has effects.
                    if (_widenedReported || handlers.Count == 0) return;
                    _widenedReported = true;
                    Core.Log.Msg(
                        $"weather reach: '{__instance.name}' draws {handlers.Count} effect(s) within {bounds} instead of {mainVolume.WeatherBounds}");
                }
                catch (Exception e)
                {
                    Failed("widening an effect", e);
                }
            }
        }

        /// <summary>
        /// The camera past the game's bounds in an expansion gets the weather of the volume
        /// holding its projected position.
        /// </summary>
        [HarmonyPatch(typeof(EnvironmentManager), "DetermineWeatherVolumeWithTarget")]
        private static class TargetPatch
        {
            private static bool Prefix(EnvironmentManager __instance)
            {
                try
                {
                    var player = __instance.Player;
                    // Returning true leaves the lookup to the game.
                    if (player == null || !Project(__instance, player.position, out var target)) return true;

                    __instance._withinBounds = true;
                    var volumes = __instance._activeWeatherVolumes;
                    for (var i = 0; i < volumes.Count; i++)
                    {
                        var volume = volumes[i];
                        var local = volume.transform.InverseTransformPoint(target);
                        var half = volume.VolumeSize * 0.5f;
                        // The volume is tested in its own local space, on width and length only.
                        if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.z) > half.z) continue;

                        // The first volume holding the target wins.
                        __instance._targetWeatherVolumeIndex = i;
                        __instance._targetWeatherVolume = volume;
                        __instance._currentWeatherConditions = volume.WeatherProfile.Conditions;
                        if (!_reported)
                        {
                            _reported = true;
                            Core.Log.Msg(
                                $"weather reach: the camera at {player.position} is past the weather's bounds, it gets the weather at {target}");
                        }

                        break;
                    }

                    // The game's method is skipped even if no volume holds the target; then the
                    // previous target stays.
                    return false;
                }
                catch (Exception e)
                {
                    Failed("the camera's lookup", e);
                    // On failure the game's own lookup runs.
                    return true;
                }
            }
        }

        /// <summary>
        /// A position's weather lookup uses the projected position; a throwing lookup answers
        /// no profile and is reported now and then.
        /// </summary>
        [HarmonyPatch(typeof(EnvironmentManager), "GetWeatherProfileFromPosition")]
        private static class ProfilePatch
        {
            private static void Prefix(EnvironmentManager __instance, ref Vector3 position)
            {
                try
                {
                    if (Project(__instance, position, out var projected))
                        position = projected;
                }
                catch (Exception e)
                {
                    Failed("a position's lookup", e);
                }
            }

            /// <summary>
            /// A finalizer that returns null swallows the exception, so the caller gets a null
            /// profile instead.
            /// </summary>
            private static Exception Finalizer(EnvironmentManager __instance, Exception __exception,
                ref Il2CppScheduleOne.Core.Weather.WeatherProfile __result)
            {
                if (__exception == null) return null;

                __result = null;
                _lookupThrows++;
                // Throws inside the 10 seconds after a report are only counted.
                if (Time.unscaledTime - _lookupReportedAt < LookupReportSeconds) return null;

                _lookupReportedAt = Time.unscaledTime;
                var state = LookupState(__instance, out var tornDown);
                var line =
                    $"weather reach: the game's weather lookup threw {_lookupThrows} time(s) so far, those entities keep their weather for the frame; {state}: {__exception.Message.Split('\n')[0].Trim()}";
                // A throw while the old scene unloads is expected and logged as a message, not a
                // warning.
                if (tornDown)
                    Core.Log.Msg(line + " (old scene unloading)");
                else
                    Core.Log.Warning(line);
                return null;
            }
        }
    }
}
