using MelonLoader;

[assembly: MelonInfo(typeof(MapExpansions.Core), "MapExpansions", "1.0.0", "MapExpansions")]
