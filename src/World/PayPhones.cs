#nullable disable

using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.Misc;
using MapExpansions.Lifecycle;
using MapExpansions.Source;
using UnityEngine;

namespace MapExpansions.World;

/// <summary>
/// Replaces the pay phones captured in an expansion with working copies of a
/// pay phone of the main world. A call that was queued before the copies
/// existed is handed to them once the scene is live.
/// </summary>
internal static class PayPhones
{
    /// <summary>
    /// RepointLampSurfaces looks for an extracted copy under a child of this exact name. With any
    /// other name, the lamp surfaces keep their disabled renderers.
    /// </summary>
    private const string IndependentVisual = "MapExpansions independent visual";
    /// <summary>
    /// This holds the copies of every expansion built since the last Clear. SyncQueued walks it.
    /// </summary>
    private static readonly List<Live> Phones = new();
    /// <summary>
    /// This is non-null only while a SyncQueued run is pending. Every exit of that run resets it,
    /// so a later Build can start another.
    /// </summary>
    private static object _sync;

    public static void Build(BuiltExpansion b)
    {
        var all = b.Source?.PayPhones;
        if (all == null || all.Count == 0)
        {
            Core.Log.Msg($"payphones: '{b.Id}' has no pay phones");
            return;
        }

        if (b.Content == null)
        {
            Core.Log.Error($"payphones: '{b.Id}' has no placed content; its {all.Count} pay phones stay without function");
            return;
        }

        var template = Template();
        if (template == null)
        {
            Core.Log.Error($"payphones: the main world has no working pay phone to copy; the {all.Count} pay phones of '{b.Id}' stay without function");
            return;
        }

        var holder = MainCopies.TemplateHolder(b);
        var made = 0;
        foreach (var source in all)
        {
            try
            {
                var stand = Resolve(b.Content.transform, source);
                if (stand == null)
                {
                    Core.Log.Error($"payphones: '{b.Id}' pay phone '{source.Path}' is not in the placed copy; it stays without function");
                    continue;
                }

                if (!stand.gameObject.activeInHierarchy)
                {
                    Core.Log.Msg($"payphones: '{b.Id}' pay phone '{source.Path}' is hidden in the expansion; it is not replaced");
                    continue;
                }

                var phone = Replace(b, template, stand, holder, out var unbatched);
                if (phone == null)
                {
                    continue;
                }

                Phones.Add(new Live
                {
                    Name = $"'{b.Id}' '{source.Path}'",
                    Phone = phone,
                });
                made++;
                Core.Log.Msg(
                    $"payphones: '{b.Id}' '{source.Path}' replaced by a working copy of '{PathOf(template.transform)}' at {phone.transform.position}, {unbatched} batched renderers drawn on their own meshes");
            }
            catch (Exception e)
            {
                Core.Log.Error($"payphones: '{b.Id}' replacing '{source.Path}' failed; it stays without function: {e}");
            }
        }

        // It only counts as success when every captured phone works. Skipped, hidden and failed
        // phones all make this a warning.
        if (made == all.Count)
        {
            Core.Log.Msg($"payphones: '{b.Id}' {made}/{all.Count} pay phones work");
        }
        else
        {
            Core.Log.Warning($"payphones: '{b.Id}' {made}/{all.Count} pay phones work");
        }

        // One pending run serves every expansion built before it executes, because it reads Phones
        // only after its wait.
        if (made > 0 && _sync == null)
        {
            _sync = MelonLoader.MelonCoroutines.Start(SyncQueued());
        }
    }

    public static void Clear()
    {
        if (_sync != null)
        {
            // The pending run is stopped before Phones is emptied, so it never hands calls to
            // released copies.
            MelonLoader.MelonCoroutines.Stop(_sync);
        }

        _sync = null;

        if (Phones.Count > 0)
        {
            Core.Log.Msg($"payphones: {Phones.Count} pay phones of expansions released");
        }

        Phones.Clear();
    }

    /// <summary>The first pay phone of the main world that has its interaction, light and ring sound and is not itself part of an expansion.</summary>
    private static PayPhone Template()
    {
        foreach (var phone in UnityEngine.Object.FindObjectsOfType<PayPhone>())
        {
            if (phone == null)
            {
                continue;
            }

            if (phone.IntObj == null || phone.Light == null || phone.RingSound == null)
            {
                continue;
            }

            // Phones under a root named with this prefix belong to an expansion. They are skipped
            // so that a copy is never made from another copy.
            if (phone.transform.root.name.StartsWith("MapExpansions.", StringComparison.Ordinal))
            {
                continue;
            }

            return phone;
        }

        return null;
    }

    private static Transform Resolve(Transform root, SourcePayPhone source)
    {
        var child = root;
        // The indices walk one child per level. Empty indices leave the content root itself to be
        // checked by name.
        foreach (var index in source.Indices)
        {
            if (index < 0 || index >= child.childCount)
            {
                return null;
            }

            child = child.GetChild(index);
        }

        // The path is the recorded name joined by its children's names; a
        // mismatch means the hierarchy changed since the capture.
        var slash = source.Path.LastIndexOf('/');
        // For "A/B/Phone" this gives "Phone". A path without a slash is the name itself.
        var name = slash < 0 ? source.Path : source.Path.Substring(slash + 1);
        if (child.name != name)
        {
            Core.Log.Warning($"payphones: '{source.Path}' resolves to '{child.name}' in the placed copy; the hierarchy differs from the capture");
            return null;
        }

        return child;
    }

    /// <summary>
    /// Copies the template under the holder, moves the copy into the place the
    /// capture recorded, hides the captured stand and activates the copy.
    /// </summary>
    private static PayPhone Replace(BuiltExpansion b, PayPhone template, Transform stripped, Transform holder, out int unbatched)
    {
        unbatched = 0;
        // The copy stays under the holder until every check passes, and only then takes the
        // stand's place.
        var go = UnityEngine.Object.Instantiate(template.gameObject, holder);
        go.name = stripped.name;
        try
        {
            // A networked object could not work as a local copy.
            if (go.GetComponentsInChildren<NetworkObject>(true).Length > 0)
            {
                throw new InvalidOperationException($"the main world's pay phone '{PathOf(template.transform)}' carries a networked object; a local copy of it would not work");
            }

            // Statically batched renderers draw from the combined batch mesh,
            // which does not follow the copy.
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr.isPartOfStaticBatch)
                {
                    unbatched++;
                }
            }

            // Those renderers get independent copies drawing their own meshes,
            // and the lamp surfaces on them are pointed at those copies.
            if (unbatched > 0)
            {
                IndependentCopies.Extract(b, template.transform, go, true, new List<UnityEngine.Object>());
                RepointLampSurfaces(go);
            }

            // A copied lightmap index names a slot of the main world's lightmaps,
            // which does not match the copy's place; indices of 65534 and above
            // are the engine's special values and stay.
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // -1 marks the renderer as not lightmapped. An index of 3 becomes -1, while 65534
                // and 65535 are left unchanged.
                if (mr.lightmapIndex >= 0 && mr.lightmapIndex < 65534)
                {
                    mr.lightmapIndex = -1;
                }
            }
        }
        catch
        {
            // DestroyImmediate keeps a failed copy out of the hierarchy at once. The rethrow lets
            // Build log it and leave it out of the count.
            UnityEngine.Object.DestroyImmediate(go);
            throw;
        }

        stripped.gameObject.SetActive(false);
        // After the rename, the stand no longer matches its recorded name. Resolving the same path
        // again fails the name check.
        stripped.name += " (stripped)";
        // worldPositionStays is false and the local values are copied afterwards, so the copy
        // takes the stand's exact pose under the same parent.
        go.transform.SetParent(stripped.parent, false);
        go.transform.localPosition = stripped.localPosition;
        go.transform.localRotation = stripped.localRotation;
        go.transform.localScale = stripped.localScale;
        // Activation comes last, after the copy has taken its place.
        go.SetActive(true);

        var phone = go.GetComponent<PayPhone>();
        if (phone == null)
        {
            Core.Log.Error($"payphones: '{b.Id}' copy '{go.name}' lost its pay phone script");
        }

        return phone;
    }

    /// <summary>
    /// Repoints each lamp surface of the copy that sits on a disabled renderer
    /// to the independent copy extracted for it; with none, the surface keeps
    /// the renderer it has.
    /// </summary>
    private static void RepointLampSurfaces(GameObject go)
    {
        foreach (var lamp in go.GetComponentsInChildren<ToggleableLight>(true))
        {
            var surfaces = lamp.lightSurfacesMeshes;
            if (surfaces == null)
            {
                continue;
            }

            for (var i = 0; i < surfaces.Length; i++)
            {
                var surface = surfaces[i];
                // Only surfaces on disabled renderers are repointed. Enabled ones already show.
                if (surface == null || surface.enabled)
                {
                    continue;
                }

                var visual = surface.transform.Find(IndependentVisual);
                if (visual != null)
                {
                    var copy = visual.GetComponent<MeshRenderer>();
                    if (copy != null)
                    {
                        surfaces[i] = copy;
                        continue;
                    }
                }

                Core.Log.Warning($"payphones: lamp '{lamp.name}' of '{go.name}' switches the disabled renderer '{surface.name}'; its glow does not show");
            }
        }
    }

    /// <summary>
    /// After the scene's calls and their queues are live, gives each copy that
    /// has no queued call the one that is queued.
    /// </summary>
    private static System.Collections.IEnumerator SyncQueued()
    {
        // Two frames pass before the queue is read, so the scene's calls and their queues are live
        // by then.
        yield return null;
        yield return null;

        var manager = Il2CppScheduleOne.DevUtilities.Singleton<CallManager>.Instance;
        if (manager == null)
        {
            Core.Log.Warning("payphones: no call manager; the copies wait for the next queued call");
            _sync = null;
            yield break;
        }

        var call = manager.QueuedCallData;
        if (call == null)
        {
            Core.Log.Msg($"payphones: no call is queued; {Phones.Count} copies ring with the next one");
            _sync = null;
            yield break;
        }

        int synced = 0;
        foreach (var live in Phones)
        {
            // A copy that already has its own queued call keeps it.
            if (live.Phone == null || live.Phone.QueuedCall != null)
            {
                continue;
            }

            live.Phone.QueuedCall = call;
            // This runs right after the assignment, so the copy's state follows the call it was
            // just given.
            live.Phone.UpdateCallState();
            synced++;
        }

        Core.Log.Msg($"payphones: the queued call '{call.name}' was given to {synced} copies that missed it");
        _sync = null;
    }

    /// <summary>
    /// The names run from the root downwards and are joined by '/', so root "World" with child
    /// "Phone" gives "World/Phone".
    /// </summary>
    internal static string PathOf(Transform t)
    {
        var names = new List<string>();
        for (var p = t; p != null; p = p.parent)
        {
            names.Add(p.name);
        }

        names.Reverse();
        return string.Join("/", names);
    }

    private sealed class Live
    {
        public string Name;
        public PayPhone Phone;
    }
}
