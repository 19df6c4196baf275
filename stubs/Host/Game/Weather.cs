// Stand-in for the game's weather (Il2CppScheduleOne.Weather, .Core.Weather): volumes of weather inside the weather bounds, the player's target volume, cover and enclosure sound, rain effects.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Weather
{
    /// <summary>The weather a profile brings.</summary>
    public class WeatherConditions : Il2CppObjectBase
    {
        public string Name;
    }

    public class WeatherProfile : Il2CppObjectBase
    {
        public WeatherConditions Conditions = new();
    }
}

namespace Il2CppScheduleOne.Weather
{
    /// <summary>A box of weather (width and length tested in its own space).</summary>
    public class WeatherVolume : MonoBehaviour
    {
        public Vector3 VolumeSize;
        public float BlendAmount;
        public Vector3 WeatherBounds;
        public WeatherProfile WeatherProfile;

        internal bool Holds(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            return Mathf.Abs(local.x) <= VolumeSize.x * 0.5f && Mathf.Abs(local.z) <= VolumeSize.z * 0.5f;
        }

        /// <summary>Hands the enclosure at the listener to the weather effect controllers' sound.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVolume(float enclosureBlend, float enclosurePan)
        {
            var manager = NetworkSingleton<EnvironmentManager>.Instance;
            if (manager == null) return;
            foreach (var c in manager.GetComponentsInChildren<WeatherEffectController>(true))
            {
                c._enclosureBlend = enclosureBlend;
            }
        }
    }

    /// <summary>A set of visual effects sharing parameters.</summary>
    public class WeatherEffectHandler : Il2CppObjectBase
    {
        public readonly Dictionary<string, Vector3> Vectors = new();

        public void SetVectorParameterForAll(string name, Vector3 value) => Vectors[name] = value;
    }

    /// <summary>Draws a volume's rain and clouds and plays its sound.</summary>
    public class WeatherEffectController : MonoBehaviour
    {
        public float _enclosureBlend;
        public Il2CppSystem.Collections.Generic.List<WeatherEffectHandler> visualEffects = new();

        /// <summary>Sizes the effects to the volume.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialise(WeatherVolume mainVolume)
        {
            foreach (var h in visualEffects)
            {
                h.SetVectorParameterForAll("WeatherOverlapSize", mainVolume.VolumeSize);
                h.SetVectorParameterForAll("WeatherBounds", mainVolume.WeatherBounds);
            }
        }
    }

    /// <summary>
    /// The weather: volumes within the bounds around the anchor (full sizes, width and length only); the player's
    /// target volume each frame, whose sound gets the enclosure blend at the player.
    /// </summary>
    public class EnvironmentManager : NetworkSingleton<EnvironmentManager>
    {
        public Transform _weatherBoundsAnchor;
        public Vector3 _weatherBounds;
        public Il2CppSystem.Collections.Generic.List<WeatherVolume> _activeWeatherVolumes = new();
        public Transform Player;
        public bool _withinBounds;
        public int _targetWeatherVolumeIndex = -1;
        public WeatherVolume _targetWeatherVolume;
        public WeatherConditions _currentWeatherConditions;

        private bool WithinBounds(Vector3 position)
        {
            var anchor = _weatherBoundsAnchor != null ? _weatherBoundsAnchor : transform;
            var local = anchor.InverseTransformPoint(position);
            return Mathf.Abs(local.x) <= _weatherBounds.x * 0.5f && Mathf.Abs(local.z) <= _weatherBounds.z * 0.5f;
        }

        /// <summary>Something solid above the position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPositionUnderCover(Vector3 position) =>
            Physics.Raycast(position, Vector3.up, 1000f, -1, QueryTriggerInteraction.Ignore);

        /// <summary>The player's volume: the first active volume holding the player, inside the bounds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DetermineWeatherVolumeWithTarget()
        {
            if (Player == null) return;
            var p = Player.position;
            _withinBounds = WithinBounds(p);
            if (!_withinBounds) return;
            for (var i = 0; i < _activeWeatherVolumes.Count; i++)
            {
                var v = _activeWeatherVolumes[i];
                if (v == null || !v.Holds(p)) continue;
                _targetWeatherVolumeIndex = i;
                _targetWeatherVolume = v;
                _currentWeatherConditions = v.WeatherProfile?.Conditions;
                return;
            }
        }

        /// <summary>The profile of the first volume holding the position; none outside the bounds. Throws on a destroyed volume.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WeatherProfile GetWeatherProfileFromPosition(Vector3 position)
        {
            if (!WithinBounds(position)) return null;
            for (var i = 0; i < _activeWeatherVolumes.Count; i++)
            {
                var v = _activeWeatherVolumes[i];
                if (v == null) throw new NullReferenceException($"weather volume {i} is destroyed");
                if (v.Holds(position)) return v.WeatherProfile;
            }
            return null;
        }

        public void Update()
        {
            DetermineWeatherVolumeWithTarget();
            if (_targetWeatherVolume != null) _targetWeatherVolume.UpdateVolume(0f, 0f);
        }
    }
}
