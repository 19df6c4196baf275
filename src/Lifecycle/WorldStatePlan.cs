namespace MapExpansions.Lifecycle;

/// <summary>What a state transition carries over from the previous state instead of removing and rebuilding it.</summary>
internal static class WorldStatePlan
{
    internal readonly record struct Extension(string Id, string Signature, IReadOnlyCollection<string> CarrierCopies, bool Damaged);

    internal readonly record struct Copy(string Id, string Signature);

    /// <summary>
    /// A copy is kept when the next state has it with the same signature. An extension is kept when the
    /// next state has it with the same signature, it is not damaged and none of the state copies its
    /// surfaces ride on is rebuilt.
    /// </summary>
    internal static (HashSet<string> Extensions, HashSet<string> Copies) Plan(IEnumerable<Extension> previousExtensions,
        IEnumerable<Copy> previousCopies, IEnumerable<Extension> nextExtensions, IEnumerable<Copy> nextCopies)
    {
        var nextCopy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in nextCopies)
            nextCopy.TryAdd(c.Id, c.Signature);
        var stateCopies = new HashSet<string>(nextCopy.Keys, StringComparer.Ordinal);
        var copies = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in previousCopies)
        {
            stateCopies.Add(c.Id);
            if (c.Signature != null && nextCopy.TryGetValue(c.Id, out var next) && next == c.Signature)
                copies.Add(c.Id);
        }
        var nextExtension = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in nextExtensions)
            nextExtension.TryAdd(e.Id, e.Signature);
        // A carrier that is no state copy (a copy of the definition itself) is never rebuilt.
        var extensions = previousExtensions
            .Where(e => !e.Damaged && e.Signature != null && nextExtension.TryGetValue(e.Id, out var next) && next == e.Signature &&
                        (e.CarrierCopies ?? []).All(c => copies.Contains(c) || !stateCopies.Contains(c)))
            .Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        return (extensions, copies);
    }

    /// <summary>
    /// Null when a surface's binding is sound, else what is wrong with it. A surface on a copy goes onto a
    /// box of a copy of the state or the definition (unnamed boxes under the empty id), and that box must
    /// be a block: a panel has no collider to hold items. A standalone surface names no box.
    /// </summary>
    internal static string SurfaceBindingError(string surfaceId, string copyId, string boxId,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, bool>> templateBoxKinds)
    {
        if (string.IsNullOrEmpty(copyId))
            return string.IsNullOrEmpty(boxId) ? null : $"surface '{surfaceId}' names box '{boxId}' but no copy";
        if (!templateBoxKinds.TryGetValue(copyId, out var boxes))
            return $"surface '{surfaceId}' is bound to copy '{copyId}', which neither the state nor the definition has";
        if (!boxes.TryGetValue(boxId ?? "", out var block))
            return $"surface '{surfaceId}' is bound to box '{boxId}', which copy '{copyId}' does not have";
        return block ? null : $"surface '{surfaceId}' is bound to panel '{boxId}' of copy '{copyId}'; a surface needs a block";
    }
}
