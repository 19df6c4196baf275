using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;

namespace MapExpansions.World;

/// <summary>
/// Objects the game places through the instancing pipeline are not GameObjects that can be toggled.
/// They are taken out of the draw by moving their entry in the position texture far below the map,
/// in a writable copy that replaces the game's texture.
/// </summary>
internal static class InstancedObjects
{
    /// <summary>
    /// The world height instances are moved to, far below the map, so they are never drawn.
    /// </summary>
    private const float FarBelow = -100000f;

    // How close a texel has to lie to a position, sideways and in height, to count as that position.
    private const float MatchHorizontal = 0.75f;
    private const float MatchVertical = 2f;

    /// <summary>
    /// A renderer counts as instanced when it carries an InstanceWorldObject component.
    /// </summary>
    public static bool IsInstanced(Renderer r)
    {
        return r != null && r.GetComponent<InstanceWorldObject>() != null;
    }

    /// <summary>
    /// Moves the instances at the given positions out of the draw, in writable copies of the baked
    /// position textures. The copies are owned by <paramref name="owner"/>; on its teardown the game's
    /// original textures are put back.
    /// </summary>
    public static int Hide(List<Vector3> found, MapExpansions.Lifecycle.BuiltExpansion owner, string reason)
    {
        var positions = new List<Vector3>();
        // One entry per position, near duplicates count once.
        foreach (var p in found)
        {
            // Positions within 0.1 units of one another (squared distance 0.01) count as one.
            if (!positions.Any(q => (q - p).sqrMagnitude < 0.01f)) positions.Add(p);
        }
        if (positions.Count == 0) return 0;

        InstancingManager manager = Singleton<InstancingManager>.Instance;
        if (manager == null) { Core.Log.Warning($"instancing: no InstancingManager; {positions.Count} instanced objects ({reason}) stay drawn"); return 0; }
        Il2CppSystem.Collections.Generic.List<InstanceObjectData> objects = manager.BackedInstanceObjects;
        if (objects == null || objects.Count == 0) { Core.Log.Warning($"instancing: InstancingManager has no baked objects; {positions.Count} instanced objects ({reason}) stay drawn"); return 0; }

        // Indexed like positions; an entry turns true once any texture moved a texel for it.
        bool[] removed = new bool[positions.Count];
        int copies = 0;
        for (int i = 0; i < objects.Count; i++)
        {
            InstanceObjectData data = objects[i];
            if (data == null || data.PositionData == null) continue;
            try
            {
                copies += HideIn(data, positions, removed, owner, reason);
            }
            catch (Exception ex)
            {
                Core.Log.Error($"instancing: '{data.Id}' could not be changed ({reason}): {ex}");
            }
        }

        int done = removed.Count(x => x);
        string message = $"instancing: {done} of {positions.Count} instanced objects taken out of the draw, {copies} copies ({reason})";
        if (done < positions.Count) Core.Log.Warning(message + "; the rest stay drawn");
        else Core.Log.Msg(message);
        return done;
    }

    private static int HideIn(InstanceObjectData data, List<Vector3> positions, bool[] matched, MapExpansions.Lifecycle.BuiltExpansion owner, string reason)
    {
        Texture2D src = data.PositionData;
        int width = src.width, height = src.height;
        Color[] pixels = Read(src);

        // The texture stores world position minus the origin it was baked around.
        Vector3 offset = data.PositionOffset;
        bool[] taken = new bool[positions.Count];
        int count = 0;
        for (int i = 0; i < pixels.Length; i++)
        {
            Color p = pixels[i];
            Vector3 world = new Vector3(p.r, p.g, p.b) + offset;
            for (int r = 0; r < positions.Count; r++)
            {
                // Within one texture each position moves at most one texel. The break keeps one
                // texel from being counted for two positions.
                if (taken[r]) continue;
                Vector3 d = positions[r] - world;
                // Height is checked with a wider margin than the sideways distance.
                if (Mathf.Abs(d.y) > MatchVertical) continue;
                if (new Vector2(d.x, d.z).magnitude > MatchHorizontal) continue;
                // Written so that the texel's world height becomes FarBelow.
                pixels[i] = new Color(p.r, FarBelow - offset.y, p.b, p.a);
                taken[r] = true;
                // matched is shared across all textures, so a position counts as done when any
                // texture moved it.
                matched[r] = true;
                count++;
                break;
            }
        }
        // Nothing matched, so no copy is made and the game's texture stays in place.
        if (count == 0) return 0;

        Texture2D copy = owner.Own(new Texture2D(width, height, TextureFormat.RGBAFloat, false, true));
        copy.name = src.name + " (MapExpansions)";
        copy.filterMode = src.filterMode;
        copy.wrapMode = src.wrapMode;
        copy.SetPixels(pixels);
        // The copy is kept readable so a later Read can take its pixels directly.
        copy.Apply(updateMipmaps: false, makeNoLongerReadable: false);

        // The original is only put back while our copy is still in place.
        Texture2D original = src;
        data.PositionData = copy;
        owner.OnTeardown.Add(() =>
        {
            // Only our own copy is swapped back; a texture put there by anyone else since stays.
            if (data != null && data.PositionData == copy) data.PositionData = original;
            Core.Log.Msg($"instancing: '{data?.Id}' position data restored");
        });

        Core.Log.Msg($"instancing: '{data.Id}' {count} instances moved out of the draw ({reason}), texture {width}x{height} {src.format}");
        return count;
    }

    /// <summary>
    /// The instances one call to <see cref="Hold"/> took out of the draw, for <see cref="Release"/>.
    /// </summary>
    internal sealed class Holding
    {
        public string Reason;
        /// <summary>Every position held, with the set it went into.</summary>
        public readonly List<(HeldSet Set, Vector3 Position)> Entries =
            new List<(HeldSet, Vector3)>();
    }

    /// <summary>
    /// Every position texture currently held. Several holds on the same texture share one set.
    /// </summary>
    private static readonly List<HeldSet> HeldSets = new List<HeldSet>();

    /// <summary>
    /// One position texture with the instances taken off it. Our writable copy is both the result and
    /// what gets torn off again, the texture the game baked is never written.
    /// </summary>
    internal sealed class HeldSet
    {
        public InstanceObjectData Data;
        public Texture2D Base;
        public Color[] BasePixels;
        public Texture2D Copy;
        public readonly List<Vector3> Positions = new List<Vector3>();
    }

    /// <summary>
    /// Takes the instances at the given positions out of the draw and keeps them off until released.
    /// Each held texture is rebuilt from its untouched pixels with every position its set holds.
    /// Returns null when nothing was held.
    /// </summary>
    public static Holding Hold(List<Vector3> found, string reason)
    {
        // Same merging of near duplicates as in Hide.
        var positions = new List<Vector3>();
        foreach (var p in found)
        {
            if (!positions.Any(q => (q - p).sqrMagnitude < 0.01f)) positions.Add(p);
        }
        if (positions.Count == 0) return null;

        InstancingManager manager = Singleton<InstancingManager>.Instance;
        if (manager == null) { Core.Log.Warning($"instancing: no InstancingManager; {positions.Count} instanced objects ({reason}) stay drawn from afar"); return null; }
        Il2CppSystem.Collections.Generic.List<InstanceObjectData> datas = manager.BackedInstanceObjects;
        if (datas == null || datas.Count == 0) { Core.Log.Warning($"instancing: InstancingManager has no baked objects; {positions.Count} instanced objects ({reason}) stay drawn from afar"); return null; }

        var holding = new Holding { Reason = reason };
        bool[] claimed = new bool[positions.Count];
        for (int i = 0; i < datas.Count; i++)
        {
            InstanceObjectData data = datas[i];
            if (data == null || data.PositionData == null) continue;
            try
            {
                // Compared by native pointer, so the same game data is found through any wrapper
                // object.
                HeldSet set = HeldSets.FirstOrDefault(s => s.Data != null && s.Data.Pointer == data.Pointer);
                // The live texture may already be our copy with texels moved away. Matching must
                // run against the pixels from before any hold.
                Color[] basePixels = set?.BasePixels ?? Read(data.PositionData);

                var take = new List<Vector3>();
                for (int r = 0; r < positions.Count; r++)
                {
                    // Since the match is made on base pixels, a position another hold already has
                    // still counts here and is added again.
                    if (FirstTexel(basePixels, data.PositionOffset, positions[r]) < 0) continue;
                    take.Add(positions[r]);
                    claimed[r] = true;
                }
                if (take.Count == 0) continue;

                if (set == null)
                {
                    // Base is captured only when the set is created, while the texture in place is
                    // not yet a copy from this set.
                    set = new HeldSet { Data = data, Base = data.PositionData, BasePixels = basePixels };
                    HeldSets.Add(set);
                }
                foreach (Vector3 p in take)
                {
                    set.Positions.Add(p);
                    holding.Entries.Add((set, p));
                }
                Rebuild(set, reason);
            }
            catch (Exception ex)
            {
                Core.Log.Error($"instancing: '{data.Id}' could not be changed ({reason}): {ex}");
            }
        }

        int done = claimed.Count(x => x);
        string message = $"instancing: {done} of {positions.Count} instanced objects held out of the draw, {holding.Entries.Count} copies ({reason})";
        if (done < positions.Count) Core.Log.Warning(message + "; the rest stay drawn from afar");
        else Core.Log.Msg(message);
        // Null means there is nothing to release.
        return holding.Entries.Count > 0 ? holding : null;
    }

    /// <summary>
    /// Puts the instances of one hold back, everyone else's stay off.
    /// </summary>
    public static void Release(Holding holding)
    {
        if (holding == null) return;
        var touched = new List<HeldSet>();
        foreach ((HeldSet set, Vector3 position) in holding.Entries)
        {
            // Only one entry is taken out per released position. A position held by two holds
            // stays off until both release it.
            int i = set.Positions.FindIndex(p => (p - position).sqrMagnitude < 0.01f);
            if (i < 0) { Core.Log.Warning($"instancing: release ({holding.Reason}): '{set.Data?.Id}' no longer holds {position}"); continue; }
            set.Positions.RemoveAt(i);
            if (!touched.Contains(set)) touched.Add(set);
        }
        foreach (HeldSet set in touched)
        {
            if (set.Positions.Count > 0) Rebuild(set, holding.Reason);
            else { Restore(set, holding.Reason); HeldSets.Remove(set); }
        }
        holding.Entries.Clear();
    }

    /// <summary>
    /// Puts the game's texture back for every held set.
    /// </summary>
    public static void ReleaseAll()
    {
        // Restore does not change HeldSets, so iterating it here is fine; the list is cleared
        // afterwards.
        foreach (HeldSet set in HeldSets) Restore(set, "teardown");
        HeldSets.Clear();
    }

    /// <summary>
    /// Swaps the game's texture back in if ours still stands there. Someone exchanging it since is
    /// reported; the copy is destroyed either way.
    /// </summary>
    private static void Restore(HeldSet set, string reason)
    {
        if (set.Data == null)
        {
            Core.Log.Warning($"instancing: a held set is gone ({reason}); nothing to restore");
        }
        else if (set.Copy != null && set.Data.PositionData != set.Copy)
        {
            Core.Log.Warning($"instancing: '{set.Data.Id}' position data was replaced by someone else ({reason}); it stays as it is");
        }
        else
        {
            set.Data.PositionData = set.Base;
            Core.Log.Msg($"instancing: '{set.Data.Id}' position data restored ({reason})");
        }
        if (set.Copy != null) UnityEngine.Object.Destroy(set.Copy);
        set.Copy = null;
    }

    /// <summary>
    /// Bakes a new copy from the undisturbed texture with everything the set holds taken off again,
    /// and makes it the live position data. Only our own previous copy is destroyed, not the game's texture.
    /// </summary>
    private static void Rebuild(HeldSet set, string reason)
    {
        Texture2D src = set.Base;
        // BasePixels is shared by every rebuild of this set. Writing into it would make moved
        // texels permanent, and released positions would never come back.
        Color[] pixels = (Color[])set.BasePixels.Clone();
        Vector3 offset = set.Data.PositionOffset;

        // Each position takes the first texel near it that has not been moved yet.
        int removed = 0;
        // Exactly equal positions from several holds move one texel. Near but unequal ones each
        // move their own.
        foreach (Vector3 position in set.Positions.Distinct())
        {
            int index = FirstTexel(pixels, offset, position);
            if (index < 0) continue;
            // Written so that the texel's world height becomes FarBelow.
            Color p = pixels[index];
            // Same arithmetic as in HideIn: green plus offset.y yields FarBelow, and red and blue
            // keep the texel's sideways place.
            pixels[index] = new Color(p.r, FarBelow - offset.y, p.b, p.a);
            removed++;
        }

        var copy = new Texture2D(src.width, src.height, TextureFormat.RGBAFloat, false, true) { name = src.name + " (MapExpansions rules)" };
        copy.filterMode = src.filterMode;
        copy.wrapMode = src.wrapMode;
        copy.SetPixels(pixels);
        copy.Apply(updateMipmaps: false, makeNoLongerReadable: false);

        // The new copy goes live before the old one is destroyed, so the data never points at a
        // destroyed texture.
        Texture2D previous = set.Copy;
        set.Copy = copy;
        set.Data.PositionData = copy;
        if (previous != null) UnityEngine.Object.Destroy(previous);
        Core.Log.Msg($"instancing: '{set.Data.Id}' {removed} instances held out of the draw ({reason}), texture {src.width}x{src.height}");
    }

    /// <summary>
    /// Index of the first texel that, with <paramref name="offset"/> added, lies near
    /// <paramref name="position"/>; -1 if there is none.
    /// </summary>
    private static int FirstTexel(Color[] pixels, Vector3 offset, Vector3 position)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            Color p = pixels[i];
            Vector3 d = position - (new Vector3(p.r, p.g, p.b) + offset);
            if (Mathf.Abs(d.y) > MatchVertical) continue;
            if (new Vector2(d.x, d.z).magnitude > MatchHorizontal) continue;
            return i;
        }
        return -1;
    }

    /// <summary>
    /// Reads the pixels directly when the texture is readable, otherwise through a temporary render
    /// texture, so the borrowed texture is never written.
    /// </summary>
    private static Color[] Read(Texture2D src)
    {
        if (src.isReadable) return src.GetPixels();

        // A float, linear target keeps the stored positions as plain values, neither clamped to
        // 0..1 nor colour-converted.
        RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
        // The active render texture is switched for ReadPixels and put back in finally.
        RenderTexture prev = RenderTexture.active;
        Texture2D copy = null;
        try
        {
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            copy = new Texture2D(src.width, src.height, TextureFormat.RGBAFloat, false, true);
            copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0, false);
            copy.Apply(false);
            return copy.GetPixels();
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // The temporary texture is used only to get the pixels out and is destroyed on every
            // path.
            if (copy != null) UnityEngine.Object.Destroy(copy);
        }
    }
}
