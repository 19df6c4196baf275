using System.Collections;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace MapExpansions.Lifecycle;

/// <summary>
/// Canonical texts of the parts of a world state: equal texts build the same thing, so a part with an
/// unchanged text is carried over. The text is the same on every machine and culture, because peers
/// derive networked part keys from it.
/// </summary>
internal static class WorldStateSignatures
{
    internal static string Of(CopyDefinition d) => Text(d);

    internal static string Of(PropertyExtensionDefinition p) => Text(p);

    /// <summary>The copies the extension's surfaces ride on.</summary>
    internal static IReadOnlyCollection<string> Carriers(PropertyExtensionDefinition p) =>
        p.Surfaces.Where(s => !string.IsNullOrEmpty(s?.CopyId)).Select(s => s.CopyId).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>The content of a rule, readable, as it also serves as the made id of a rule without one.</summary>
    internal static string OfRule(ObjectRule r) =>
        $"{r.Effect} {r.Side} {Text(r.Name)} under {Text(r.Parent)} in {Text(r.Area)}" +
        (r.Effect == ObjectEffect.Paint ? $" paint {Text(r.PaintLayer)} width {Text(r.PaintWidth)} strength {Text(r.PaintStrength)} path {Text(r.PaintPath)}" : "");

    /// <summary>
    /// A definition object's text lists its public settable properties and lists, ordered by name.
    /// </summary>
    private static string Text(object value) => value switch
    {
        null => "-",
        string s => "'" + s.Replace("'", "''") + "'",
        float f => f.ToString(CultureInfo.InvariantCulture),
        Vector3 v => $"({Text(v.x)},{Text(v.y)},{Text(v.z)})",
        Vector2 v => $"({Text(v.x)},{Text(v.y)})",
        Bounds b => $"{Text(b.min)}..{Text(b.max)}",
        LocalPoint p => $"{Text(p.Position)}@{Text(p.Yaw)}",
        GridCoordinate g => $"({g.X},{g.Y})",
        bool or int or Enum => Convert.ToString(value, CultureInfo.InvariantCulture),
        IEnumerable list => "[" + string.Join(",", list.Cast<object>().Select(Text)) + "]",
        _ => "{" + string.Join(";", value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.SetMethod != null || typeof(IList).IsAssignableFrom(p.PropertyType))
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => p.Name + "=" + Text(p.GetValue(value)))) + "}",
    };
}
