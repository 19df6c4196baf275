using System;
using System.Collections.Generic;
using MapExpansions.Lifecycle;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MapExpansions.World;

/// <summary>
/// Paints terrain texels over the copied area and hands them back exactly.
/// Changed texels are the ground's own splat weights lerped towards the wanted layer, which takes up
/// whatever the other channels leave of 255. Texels outside the cover keep the bytes the game wrote.
/// Not destroying terrain: the visible mesh, physics and every other trait of the
/// terrain object are left alone.
/// </summary>
internal static class StatePaint
{
    /// <summary>
    /// Leases that painted fully and are not yet disposed, oldest first. Reset walks this list
    /// backwards, so overlapping paints unwind in reverse order.
    /// </summary>
    private static readonly List<Lease> Active = [];

    /// <summary>
    /// One terrain's share of a lease. Original and Changed run row-major over Region, one entry
    /// per texel. Only texels flagged in Changed are ever written back.
    /// </summary>
    internal sealed class Painted
    {
        internal Terrain Terrain;
        internal string TerrainName;
        internal int Texture;
        internal RectInt Region;
        internal Color32[] Original;
        internal bool[] Changed;
        internal int Texels;
    }

    /// <summary>What a paint reserved; put it back with Dispose.</summary>
    internal sealed class Lease : IDisposable
    {
        internal readonly List<Painted> Painted = [];
        internal string Owner;

        public void Dispose()
        {
            // Last in, first out: in an overlap the earlier lease still holds what it wrote.
            var failed = new List<string>();
            for (int i = Painted.Count - 1; i >= 0; i--)
            {
                var painted = Painted[i];
                try
                {
                    if (painted.Terrain == null || painted.Terrain.terrainData == null) { Core.Log.Msg($"terrain paint: {Owner}: '{painted.TerrainName}' is gone; nothing to put back"); Painted.RemoveAt(i); continue; }
                    var now = Read(painted.Terrain.terrainData, painted.Texture, painted.Region);
                    // Only flagged texels get their old bytes back. The rest keep what is there
                    // now, so another lease's paint outside this cover survives.
                    for (int t = 0; t < now.Length && t < painted.Changed.Length; t++) if (painted.Changed[t]) now[t] = painted.Original[t];
                    Write(painted.Terrain.terrainData, painted.Texture, painted.Region, now);
                    painted.Terrain.terrainData.SyncTexture(TerrainData.AlphamapTextureName);
                    Core.Log.Msg($"terrain paint: {Owner}: {painted.Texels} texels back on '{painted.TerrainName}'");
                }
                catch (Exception ex)
                {
                    // A previous failed restore can leave a target render texture active; the
                    // next readback must not inherit that.
                    RenderTexture.active = null;
                    failed.Add("'" + painted.TerrainName + "': " + ex.Message);
                }
                // The entry goes even when its restore failed, so a second Dispose does not try it
                // again. The failure is reported once, by the throw below.
                Painted.RemoveAt(i);
            }
            // Leaving Active before the throw means Reset never retries a lease that has already
            // reported.
            Active.Remove(this);
            if (failed.Count > 0) throw new InvalidOperationException($"terrain paint: {Owner}: not all texels came back ({string.Join("; ", failed)})");
        }
    }

    /// <summary>
    /// Paints every main terrain the rule names that lies under the stamp. A throw while painting
    /// first hands back what was already painted.
    /// </summary>
    internal static Lease Apply(BuiltExpansion b, SceneIndex index, ObjectRule rule, string owner)
    {
        if (index == null) throw new InvalidOperationException($"{owner}: painting needs a scene index");
        if (string.IsNullOrEmpty(rule.PaintLayer)) throw new InvalidOperationException($"{owner}: painting needs a terrain layer name");
        var main = index.Of(WorldSide.Main, b) ?? throw new InvalidOperationException($"{owner}: painting has no main-world index");
        Rect area = PaintRect(rule);
        // A path with a non-negative width always gives a box at least one metre a side, so this
        // mainly catches an empty or inverted Area.
        if (area.width <= 0f || area.height <= 0f) throw new InvalidOperationException($"{owner}: painting needs an area or a path");

        var lease = new Lease { Owner = owner };
        int hit = 0;
        try
        {
            foreach (var terrain in main.Terrains)
            {
                if (terrain == null || terrain.terrainData == null || !SceneIndex.Matches(terrain.transform, rule.Name ?? "", rule.Parent)) continue;
                Vector3 pos = terrain.transform.position, size = terrain.terrainData.size;
                // The rect's y is world z. A terrain's footprint runs from its position over its
                // size.
                if (!area.Overlaps(Rect.MinMaxRect(pos.x, pos.z, pos.x + size.x, pos.z + size.z))) continue;
                hit++;
                Painted p = Paint(terrain, rule, area, owner);
                lease.Painted.Add(p);
                Core.Log.Msg($"terrain paint: {owner}: {p.Texels} texels of '{rule.PaintLayer}' on '{terrain.name}' " +
                             $"(x {area.xMin:0.0}..{area.xMax:0.0}, z {area.yMin:0.0}..{area.yMax:0.0})");
            }
        }
        catch { lease.Dispose(); throw; } // the texels already painted go back before the error leaves
        // This is reached only when nothing was painted, so no texels need handing back.
        if (hit == 0) throw new InvalidOperationException($"{owner}: no main terrain named '{rule.Name}' lies under the paint");
        Active.Add(lease);
        return lease;
    }

    /// <summary>Hands back every paint still active, newest first.</summary>
    internal static void Reset()
    { for (int i = Active.Count - 1; i >= 0; i--) { try { Active[i].Dispose(); } catch (Exception ex) { Core.Log.Warning(ex.Message); } } Active.Clear(); }

    /// <summary>
    /// Catmull-Rom through the stamp, eight steps per leg plus the last point. With fewer than
    /// three points the smooth list is a copy of the list.
    /// </summary>
    private static List<Vector2> Smooth(List<Vector2> points)
    {
        if (points.Count < 3) return [.. points];
        var smooth = new List<Vector2>();
        for (int i = 0; i + 1 < points.Count; i++)
        {
            // Clamped indices repeat the first and last point, so the curve starts and ends on the
            // stamp.
            Vector2 p0 = points[Mathf.Max(i - 1, 0)], p1 = points[i], p2 = points[i + 1], p3 = points[Mathf.Min(i + 2, points.Count - 1)];
            // At t = 0 the formula gives p1 exactly, so every stamp point lies on the curve. Three
            // points give 2 × 8 + 1 = 17 samples.
            for (int s = 0; s < 8; s++)
            {
                float t = s / 8f, t2 = t * t, t3 = t2 * t;
                smooth.Add(0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3));
            }
        }
        smooth.Add(points[^1]);
        return smooth;
    }

    /// <summary>The ground a stamp needs: its box, or the path widened by half the paint width and a margin.</summary>
    private static Rect PaintRect(ObjectRule rule)
    {
        if (rule.PaintPath.Count == 0) return Rect.MinMaxRect(rule.Area.min.x, rule.Area.min.z, rule.Area.max.x, rule.Area.max.z);
        // Cover's stroke reaches up to 0.6 of the width, and its noisy edge up to 0.6 of the fade width more. Width 4
        // gives up = 2.4 + 0.96 + 0.5 = 3.86 around the smoothed curve, which may swing outside the stamp points.
        float up = rule.PaintWidth * .6f + .6f * Mathf.Max(rule.PaintWidth * .4f, .25f) + .5f; // plus half a metre for the sample edges
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        foreach (Vector2 point in Smooth(rule.PaintPath))
        { minX = Mathf.Min(minX, point.x - up); maxX = Mathf.Max(maxX, point.x + up); minZ = Mathf.Min(minZ, point.y - up); maxZ = Mathf.Max(maxZ, point.y + up); }
        return Rect.MinMaxRect(minX, minZ, maxX, maxZ);
    }

    /// <summary>
    /// How strongly the point at <paramref name="x"/>/<paramref name="z"/> is overpainted: 0 outside, up to the rule's strength inside.
    /// A box fades out towards its elliptic edge; a path fades out at its noisy sides.
    /// </summary>
    private static float Cover(ObjectRule rule, List<Vector2> path, float x, float z)
    {
        float along, across, noise;
        if (rule.PaintPath.Count == 0)
        {
            Vector3 center = rule.Area.center, extents = rule.Area.extents;
            // dx and dz reach 1 on the ellipse inscribed in the box. The .01 floor keeps a flat
            // box from dividing by zero.
            float dx = (x - center.x) / Mathf.Max(extents.x, .01f), dz = (z - center.z) / Mathf.Max(extents.z, .01f);
            // Extents of 10 × 5 give along 5 at the centre and 0 on the ellipse.
            along = (1f - Mathf.Sqrt(dx * dx + dz * dz)) * Mathf.Min(extents.x, extents.z);
        }
        else
        {
            float nearest = float.MaxValue;
            Vector2 here = new(x, z);
            // A single point has no leg, and the loop below then does nothing.
            if (path.Count == 1) nearest = Vector2.Distance(here, path[0]);
            for (int i = 0; i + 1 < path.Count; i++)
            {
                Vector2 a = path[i], b = path[i + 1] - a;
                // A zero-length leg from repeated points projects onto its start instead of
                // dividing by zero.
                float t = b.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(here - a, b) / b.sqrMagnitude);
                nearest = Mathf.Min(nearest, Vector2.Distance(here, a + b * t));
            }
            // The stroke's half width wanders with low-frequency noise, and its edge gets finer noise on top.
            float reach = 0.8f + 0.4f * Mathf.PerlinNoise(x * .45f + 71.3f, z * .45f + 3.9f);
            // Positive inside the stroke: width 4, reach 1 and 1.5 m from the path give along 0.5.
            along = rule.PaintWidth * .5f * reach - nearest;
            across = (Mathf.PerlinNoise(x * 1.7f + 31.3f, z * 1.7f + 17.9f) - .5f) * .8f + (Mathf.PerlinNoise(x * 4.3f + 11.7f, z * 4.3f + 41.1f) - .5f) * .4f;
            float fin = Mathf.Max(rule.PaintWidth * .4f, .25f); // the width of the fade across the stroke
            // Across stays within about ±0.6, so the edge shifts by up to 0.6 fin either way. With
            // width 4, fin is 1.6, and along 0.5 with across 0 gives stroke ≈ 0.31.
            float stroke = Mathf.Clamp01((along + across * fin) / fin);
            // Squaring softens the start of the fade. The second factor mottles the paint to
            // between about 0.8 and 1 of full.
            return stroke * stroke * (.8f + .2f * Mathf.PerlinNoise(x * 3.1f + 5.1f, z * 3.1f + 9.7f)) * Mathf.Clamp01(rule.PaintStrength);
        }
        noise = (Mathf.PerlinNoise(x * 1.7f + 31.3f, z * 1.7f + 17.9f) - .5f) * .5f;
        // A box fades over a quarter of the paint width, or 0.4 m when the width is 0, and never
        // over less than 0.2 m.
        float fadeWidth = Mathf.Max(rule.PaintWidth > 0 ? rule.PaintWidth * .25f : .4f, .2f);
        float fade = Mathf.Clamp01((along + noise * fadeWidth) / fadeWidth);
        float mottle = .8f + .2f * Mathf.PerlinNoise(x * 3.1f + 5.1f, z * 3.1f + 9.7f);
        return fade * mottle * Mathf.Clamp01(rule.PaintStrength);
    }

    private static Painted Paint(Terrain t, ObjectRule rule, Rect rect, string owner)
    {
        var td = t.terrainData;
        int idx = LayerIndex(td, rule.PaintLayer, out string names);
        if (idx < 0) throw new InvalidOperationException($"{owner}: terrain '{t.name}' has no layer '{rule.PaintLayer}' (layers: {names})");
        int res = td.alphamapResolution;
        Vector3 pos = t.transform.position, size = td.size;
        // Floor and ceil widen the cover to whole texels, clamped to the alphamap. With res 512
        // and size 1000, world x 100 past the terrain corner maps to 51.2, so x0 is 51.
        int x0 = Mathf.Clamp(Mathf.FloorToInt((rect.xMin - pos.x) / size.x * res), 0, res - 1), x1 = Mathf.Clamp(Mathf.CeilToInt((rect.xMax - pos.x) / size.x * res), 0, res - 1);
        int y0 = Mathf.Clamp(Mathf.FloorToInt((rect.yMin - pos.z) / size.z * res), 0, res - 1), y1 = Mathf.Clamp(Mathf.CeilToInt((rect.yMax - pos.z) / size.z * res), 0, res - 1);
        // The bounds are inclusive, hence the +1.
        var region = new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1);

        // Four layers share one RGBA splat texture, so layer 5 would be texture 1, channel g.
        int texture = idx / 4, channel = idx % 4;
        // This throws before anything is written, so this terrain needs no restore. Past it,
        // texture is 0.
        if (td.alphamapTextureCount > 1) throw new InvalidOperationException($"{owner}: terrain '{t.name}' has {td.alphamapTextureCount} splat textures; painting handles one");
        var path = Smooth(rule.PaintPath);
        Color32[] original = Read(td, texture, region), pixels = new Color32[original.Length];
        var changed = new bool[original.Length];
        int painted = 0;
        for (int ty = 0; ty < region.height; ty++)
        {
            // Samples sit at texel centres, hence the half.
            float z = pos.z + (region.y + ty + .5f) / res * size.z;
            for (int tx = 0; tx < region.width; tx++)
            {
                float x = pos.x + (region.x + tx + .5f) / res * size.x;
                int i = ty * region.width + tx;
                Color32 now = original[i];
                float cover = Cover(rule, path, x, z);
                // Since .004 × 255 ≈ 1, a smaller cover could not move a weight by a whole byte.
                // Such texels stay unflagged and are never written back.
                if (cover <= .004f) { pixels[i] = now; continue; } // nothing here; the texel keeps the ground's own weights
                painted++; changed[i] = true;
                var w = new float[] { now.r / 255f, now.g / 255f, now.b / 255f, now.a / 255f };
                for (int c = 0; c < 4; c++) w[c] = Mathf.Lerp(w[c], c == channel ? 1f : 0f, cover);
                // Whatever the other three weights leave is the wanted layer's; this keeps the weights summing to 255.
                var bytes = new byte[4]; int taken = 0;
                for (int c = 0; c < 4; c++) if (c != channel) { bytes[c] = (byte)Mathf.RoundToInt(w[c] * 255f); taken += bytes[c]; }
                // Painting into r with g, b and a rounded to 100, 60 and 0 leaves r = 95. The
                // clamp stops the byte wrapping when the rounded others pass 255.
                bytes[channel] = (byte)Mathf.Clamp(255 - taken, 0, 255);
                pixels[i] = new Color32(bytes[0], bytes[1], bytes[2], bytes[3]);
            }
        }
        Write(td, texture, region, pixels);
        td.SyncTexture(TerrainData.AlphamapTextureName);
        return new Painted { Terrain = t, TerrainName = t.name, Texture = texture, Region = region, Original = original, Changed = changed, Texels = painted };
    }

    private static int LayerIndex(TerrainData td, string wanted, out string names)
    {
        var layers = td.terrainLayers;
        var list = new List<string>();
        int found = -1;
        for (int i = 0; layers != null && i < layers.Length; i++)
        {
            // A missing layer still takes its slot as "", so indices stay in step with the splat
            // channels. The first match wins, with case ignored.
            string n = layers[i] != null ? layers[i].name : "";
            list.Add(n);
            if (found < 0 && n.Equals(wanted, StringComparison.OrdinalIgnoreCase)) found = i;
        }
        names = string.Join(", ", list);
        return found;
    }

    /// <summary>The texels of <paramref name="region"/>, row-major, read back through a temporary render texture.</summary>
    private static Color32[] Read(TerrainData td, int texture, RectInt region)
    {
        var source = td.GetAlphamapTexture(texture);
        // The whole splat is blitted at its own size so region coordinates line up. Linear keeps
        // the weights from an sRGB conversion.
        var tmp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        var prev = RenderTexture.active;
        Texture2D tex = null;
        try
        {
            Graphics.Blit(source, tmp);
            // ReadPixels reads the active render texture. The finally puts prev back, even on a
            // throw.
            RenderTexture.active = tmp;
            tex = new Texture2D(region.width, region.height, TextureFormat.RGBA32, false, true);
            tex.ReadPixels(new Rect(region.x, region.y, region.width, region.height), 0, 0, false);
            tex.Apply(false);
            Il2CppStructArray<Color32> px = tex.GetPixels32();
            var managed = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) managed[i] = px[i];
            return managed;
        }
        finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(tmp); if (tex != null) UnityEngine.Object.Destroy(tex); }
    }

    /// <summary>Put <paramref name="pixels"/> into the alphamap at <paramref name="region"/>.</summary>
    private static void Write(TerrainData td, int texture, RectInt region, Color32[] pixels)
    {
        var managed = new Il2CppStructArray<Color32>(pixels.LongLength);
        for (int i = 0; i < pixels.Length; i++) managed[i] = pixels[i];
        // The texture is exactly region-sized, so the blit copies texel for texel.
        var tex = new Texture2D(region.width, region.height, TextureFormat.RGBA32, false, true);
        tex.SetPixels32(managed);
        tex.Apply(false);
        var target = RenderTexture.GetTemporary(region.width, region.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        RenderTexture prev = RenderTexture.active;
        try
        {
            Graphics.Blit(tex, target);
            // CopyActiveRenderTextureToTexture takes its source from the active render texture,
            // and the region offset places it in the alphamap.
            RenderTexture.active = target;
            td.CopyActiveRenderTextureToTexture(TerrainData.AlphamapTextureName, texture,
                new RectInt(0, 0, region.width, region.height), new Vector2Int(region.x, region.y), false);
        }
        finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(target); UnityEngine.Object.Destroy(tex); }
    }
}
