using System.Collections;
using System.Reflection;
using System.Text.Json.Nodes;
using UnityEngine;

namespace MapExpansions.Lifecycle;

/// <summary>
/// Layers: JSON overlays on the world states of an expansion. The layer a state names with UseLayer is
/// read when the expansion is built; WorldStates.Restate takes a new one at runtime. A layer reads
/// <code>{ "States": { "&lt;state id&gt;": { ... } } }</code>
/// and each state section sets members of that WorldStateDefinition by their property names:
/// values as in C# (numbers, strings, true/false, enum names, null), a Vector3 or a GridCoordinate as an
/// array of numbers, a Vector2 as [x, z], a LocalPoint as [x, y, z] or [x, y, z, yaw], Bounds as
/// { "Min": [x, y, z], "Max": [x, y, z] }. A list of plain values replaces the list. A list of parts with an
/// Id (Copies, Rules, Moves, PropertyExtensions and, inside them, Boxes, Surfaces, Docks, Fixtures) merges
/// by Id: an entry changes the part with its Id, adds a new one otherwise, and "Remove": true takes it
/// out. A rule without an Id is addressed by its made id; a box without one gets the default id of its kind.
/// </summary>
internal static class Layers
{
    /// <summary>What a layer gave one expansion: the section each state stands in, and the sections not in effect.</summary>
    internal sealed class State
    {
        internal readonly Dictionary<string, JsonNode> Sections = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, JsonNode> RawStates = new(StringComparer.Ordinal);
    }

    private static readonly Dictionary<string, State> Records = new(StringComparer.Ordinal);

    private static readonly MethodInfo ShallowCopy =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static State StateOf(string id) => Records.TryGetValue(id, out var record) ? record : null;

    /// <summary>
    /// Reads the layers the states of a definition name and re-resolves the states with them. Called when
    /// the expansion is built. A state takes its section from the layer it names; a section for another
    /// state counts where that state's own layer has none.
    /// </summary>
    internal static void Load(ExpansionDefinition def)
    {
        var states = new JsonObject();
        foreach (var named in def.WorldStates.Where(s => s?.Layer != null).GroupBy(s => (s.Layer.Assembly, s.Layer.ResourceName)))
        {
            var (assembly, resource) = named.Key;
            var from = $"{assembly?.GetName().Name}:{resource}";
            using var stream = resource == null ? null : assembly?.GetManifestResourceStream(resource);
            if (stream == null)
            {
                Core.Log.Error($"layer: '{def.Id}' has no layer resource {from}; its states keep their declared form");
                continue;
            }
            var root = Parse(def, new StreamReader(stream).ReadToEnd(), from);
            foreach (var id in StateSectionIds(root).ToList())
                if (named.Any(s => s.Id == id) || states[id] == null)
                    states[id] = CloneSection(StateSection(root, id));
        }
        var record = new State();
        Records[def.Id] = record;
        WorldStates.Reresolve(def, new JsonObject { ["States"] = states }, record, "build");
    }

    /// <summary>The layer's root, or null, with the reason logged, when the text is no layer.</summary>
    internal static JsonNode Parse(ExpansionDefinition def, string json, string from)
    {
        try
        {
            var root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("the layer is not a JSON object");
            if (root.Any(p => p.Key != "States") || root["States"] is not (null or JsonObject))
                throw new FormatException("a layer holds only a \"States\" object");
            return root;
        }
        catch (Exception e)
        {
            Core.Log.Error($"layer: '{def.Id}' from {from} cannot be read: {e.Message}");
            return null;
        }
    }

    internal static IEnumerable<string> StateSectionIds(JsonNode root) =>
        root?["States"] is JsonObject states ? states.Select(p => p.Key) : [];

    internal static JsonNode StateSection(JsonNode root, string stateId) => root?["States"]?[stateId];

    /// <summary>A copy without a parent, so it can be kept apart from the root it came from.</summary>
    internal static JsonNode CloneSection(JsonNode section) => section == null ? null : JsonNode.Parse(section.ToJsonString());

    internal static void ForgetState(State record, string stateId)
    {
        record.Sections.Remove(stateId);
        record.RawStates.Remove(stateId);
    }

    internal static void Merge(State record, State scratch)
    {
        foreach (var (id, section) in scratch.Sections)
            record.Sections[id] = section;
    }

    /// <summary>
    /// A new state: the declared one with the layer section over it. The declared state and the definition
    /// are left untouched; a section that cannot be read throws.
    /// </summary>
    internal static WorldStateDefinition ResolveState(ExpansionDefinition def, WorldStateDefinition source, JsonNode section, State scratch)
    {
        var state = (WorldStateDefinition)Clone(source);
        if (section == null)
            return state;
        Overlay(state, section as JsonObject ?? throw new FormatException($"the section of state '{source.Id}' is not an object"), $"state '{source.Id}'");
        if (scratch != null)
            scratch.Sections[source.Id] = CloneSection(section);
        return state;
    }

    /// <summary>The state id of a layer owner "state:&lt;id&gt;"; null for any other owner.</summary>
    internal static string StateOfOwner(string layerOwner) =>
        layerOwner != null && layerOwner.StartsWith("state:", StringComparison.Ordinal) ? layerOwner["state:".Length..] : null;

    /// <summary>The owner label a copy was built with: "state '&lt;id&gt;'" for a state's copy; any other layer owner is its own label.</summary>
    internal static string OwnerLabel(string layerOwner) =>
        StateOfOwner(layerOwner) is { } state ? $"state '{state}'" : layerOwner;

    /// <summary>A deep copy of a definition object: its lists and the parts in them are copied too.</summary>
    private static object Clone(object o)
    {
        if (o is CopyDefinition copy)
            return copy.Clone();
        if (o == null || o is string || o.GetType().IsValueType)
            return o;
        var clone = ShallowCopy.Invoke(o, null);
        foreach (var field in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (field.GetValue(o) is not IList list)
                continue;
            var items = (IList)Activator.CreateInstance(list.GetType());
            foreach (var item in list)
                items.Add(Clone(item));
            field.SetValue(clone, items);
        }
        return clone;
    }

    private static void Overlay(object target, JsonObject json, string where)
    {
        foreach (var (name, node) in json)
        {
            if (name is "Id" or "Remove")
                continue;
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            var list = property?.GetValue(target) as IList;
            if (property == null || property.SetMethod == null && list == null)
                throw new FormatException($"{where} has no member '{name}'");
            var type = list?.GetType().GetGenericArguments()[0];
            if (type?.GetProperty("Id") != null)
                MergeList(list, type, node as JsonArray ?? throw new FormatException($"{where} {name} is not a list"), $"{where} {name}");
            else if (property.SetMethod != null)
                property.SetValue(target, Read(property.PropertyType, node, $"{where} {name}"));
            else
            {
                var values = (IList)Read(property.PropertyType, node, $"{where} {name}");
                list.Clear();
                foreach (var value in values)
                    list.Add(value);
            }
        }
    }

    private static void MergeList(IList list, Type type, JsonArray entries, string where)
    {
        foreach (var node in entries)
        {
            var entry = node as JsonObject ?? throw new FormatException($"{where} holds an entry that is not an object");
            var id = (string)Read(typeof(string), entry["Id"], where + " Id");
            var at = -1;
            for (var i = 0; id != null && at < 0 && i < list.Count; i++)
                if (KeyOf(list[i]) == id)
                    at = i;
            if (entry["Remove"] is { } remove && (bool)Read(typeof(bool), remove, where + " Remove"))
            {
                if (at < 0)
                    throw new FormatException($"{where} has no '{id}' to remove");
                list.RemoveAt(at);
                continue;
            }
            var item = at >= 0 ? list[at] : Activator.CreateInstance(type);
            if (at < 0)
                type.GetProperty("Id").SetValue(item, id);
            Overlay(item, entry, $"{where} '{id}'");
            if (at >= 0)
                continue;
            if (item is CopyDefinition copy)
                copy.Added = true;
            if (item is BoxDefinition { Id: null } box)
                box.Id = LayerMerge.BoxId(box.Kind.ToString(), list.Cast<BoxDefinition>().Count(x => x.Kind == box.Kind));
            list.Add(item);
        }
    }

    private static string KeyOf(object item) => item switch
    {
        null => null,
        ObjectRule rule => string.IsNullOrEmpty(rule.Id) ? rule.MadeId() : rule.Id,
        _ => (string)item.GetType().GetProperty("Id").GetValue(item),
    };

    private static object Read(Type type, JsonNode node, string where)
    {
        try
        {
            return Value(type, node);
        }
        catch (Exception e)
        {
            throw new FormatException($"{where}: {e.Message}");
        }
    }

    private static object Value(Type type, JsonNode node)
    {
        var inner = Nullable.GetUnderlyingType(type);
        if (node == null)
            return inner != null || !type.IsValueType ? null : throw new FormatException("null is no value here");
        type = inner ?? type;
        if (type == typeof(string)) return node.GetValue<string>();
        if (type == typeof(bool)) return node.GetValue<bool>();
        if (type == typeof(int)) return node.GetValue<int>();
        if (type == typeof(float)) return node.GetValue<float>();
        if (type.IsEnum)
        {
            var name = node.GetValue<string>();
            return Enum.IsDefined(type, name) ? Enum.Parse(type, name) : throw new FormatException($"'{name}' is no {type.Name}");
        }
        if (type == typeof(Bounds))
        {
            Vector3 a = (Vector3)Value(typeof(Vector3), node["Min"]), b = (Vector3)Value(typeof(Vector3), node["Max"]);
            var bounds = new Bounds();
            bounds.SetMinMax(Vector3.Min(a, b), Vector3.Max(a, b));
            return bounds;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(type);
            foreach (var item in node.AsArray())
                list.Add(Value(type.GetGenericArguments()[0], item));
            return list;
        }
        if (type == typeof(GridCoordinate))
        {
            var xy = node.AsArray().Select(x => x.GetValue<int>()).ToArray();
            return xy.Length == 2 ? new GridCoordinate(xy[0], xy[1]) : throw new FormatException("a grid coordinate is [x, y]");
        }
        if (type != typeof(Vector3) && type != typeof(Vector2) && type != typeof(LocalPoint))
            throw new FormatException($"a {type.Name} cannot be given in a layer");
        var n = node.AsArray().Select(x => x.GetValue<float>()).ToArray();
        if (type == typeof(Vector3))
            return n.Length == 3 ? new Vector3(n[0], n[1], n[2]) : throw new FormatException("a point is [x, y, z]");
        if (type == typeof(Vector2))
            return n.Length == 2 ? new Vector2(n[0], n[1]) : throw new FormatException("a ground point is [x, z]");
        return n.Length is 3 or 4 ? new LocalPoint(n[0], n[1], n[2], n.Length == 4 ? n[3] : 0f) : throw new FormatException("a place is [x, y, z] or [x, y, z, yaw]");
    }
}

internal static class LayerMerge
{
    /// <summary>
    /// The id of an unnamed box: its kind and how many boxes of that kind the copy had before, so
    /// "Panel0" is the first panel. A layer addresses an unnamed box by this id.
    /// </summary>
    internal static string BoxId(string kind, int ordinal) => kind + ordinal;
}
