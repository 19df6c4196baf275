namespace MapExpansions.World;

/// <summary>
/// Per collider pointer: how many state leases hold it out of its collider groups, and the groups it
/// was taken out of, so the last release can hand them back.
/// </summary>
internal sealed class ColliderDetachLedger<TCollider, TGroup>
{
    internal sealed class Entry
    {
        internal TCollider Collider;
        internal readonly List<TGroup> Groups = [];
        internal int Holds;
        // Taken out for good: the last release hands nothing back.
        internal bool Permanent;
    }

    private readonly Dictionary<IntPtr, Entry> _entries = [];

    internal int Count => _entries.Count;

    /// <summary>One more hold; true only when the pointer was not held before.</summary>
    internal bool Retain(IntPtr pointer)
    {
        if (_entries.TryGetValue(pointer, out var entry)) { entry.Holds++; return false; }
        _entries[pointer] = new Entry { Holds = 1 };
        return true;
    }

    /// <summary>A pointer the ledger does not hold is ignored.</summary>
    internal void MarkPermanent(IntPtr pointer)
    {
        if (_entries.TryGetValue(pointer, out var entry)) entry.Permanent = true;
    }

    /// <summary>One group membership of a retained pointer; a collider in two groups is recorded twice.</summary>
    internal void Record(IntPtr pointer, TCollider collider, TGroup group)
    {
        var entry = _entries[pointer];
        entry.Collider = collider;
        entry.Groups.Add(group);
    }

    /// <summary>
    /// Drops one hold. The last one removes the entry and returns it, unless the collider was taken
    /// out for good; an unknown pointer gives null.
    /// </summary>
    internal Entry Release(IntPtr pointer)
    {
        if (!_entries.TryGetValue(pointer, out var entry) || --entry.Holds > 0) return null;
        _entries.Remove(pointer);
        return entry.Permanent ? null : entry;
    }

    internal void Clear() => _entries.Clear();
}
