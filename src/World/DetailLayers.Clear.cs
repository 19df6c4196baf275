using System.Runtime.InteropServices;
using UnityEngine;

namespace MapExpansions.World;

internal static partial class DetailLayers
{
    /// <summary>
    /// Zeroes every detail layer of the terrain over the world x/z area (Rect y is world z) and keeps
    /// copies for Restore. Null, with why, on failure; layers already zeroed are written back first.
    /// A terrain without tufts under the area still gives a Cleared.
    /// </summary>
    internal static Cleared Clear(Terrain terrain, Rect area, out string why)
    {
        if (!Resolve()) { why = "detail layer calls not found"; return null; }
        var data = terrain.terrainData;
        var p = terrain.transform.position;
        var size = data.size;
        // The cells whose centres lie in the area. Example: a 100 m terrain at x 0 with 200 cells and
        // the area x 10..20 gives cells 20 to 39.
        int x0 = Mathf.Clamp(Mathf.RoundToInt((area.xMin - p.x) / size.x * data.detailWidth), 0, data.detailWidth);
        int x1 = Mathf.Clamp(Mathf.RoundToInt((area.xMax - p.x) / size.x * data.detailWidth), 0, data.detailWidth);
        int y0 = Mathf.Clamp(Mathf.RoundToInt((area.yMin - p.z) / size.z * data.detailHeight), 0, data.detailHeight);
        int y1 = Mathf.Clamp(Mathf.RoundToInt((area.yMax - p.z) / size.z * data.detailHeight), 0, data.detailHeight);
        var cleared = new Cleared { Data = data, TerrainName = terrain.name, X = x0, Y = y0, Width = x1 - x0, Height = y1 - y0 };
        if (cleared.Width <= 0 || cleared.Height <= 0) { why = "no detail cells under the area"; return cleared; }
        try
        {
            var list = _layers(data.Pointer, x0, y0, cleared.Width, cleared.Height);
            if (list == IntPtr.Zero) { why = "the engine gave no layer list"; return null; }
            // Copied out at once: the engine's array is not held for us.
            var layers = new int[(int)Marshal.ReadIntPtr(list, LengthOffset)];
            Marshal.Copy(list + DataOffset, layers, 0, layers.Length);
            foreach (var layer in layers)
            {
                var copy = new int[cleared.Width * cleared.Height];
                if (!Exchange(data, cleared, layer, copy, false, out why))
                {
                    Restore(cleared, out _);
                    return null;
                }
                cleared.Layers.Add((layer, copy));
                foreach (var tufts in copy) cleared.Tufts += tufts;
            }
            why = $"{layers.Length} layers over {cleared.Width}x{cleared.Height} cells at {x0},{y0}";
            return cleared;
        }
        catch (Exception e)
        {
            Restore(cleared, out _);
            why = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads one layer over the cleared cells and writes it back as zeros (keeping the old counts in
    /// copy) or, with restore, as copy. The engine's array, row-major [y, x], is reused for the write.
    /// </summary>
    private static bool Exchange(TerrainData data, Cleared cleared, int layer, int[] copy, bool restore, out string detail)
    {
        if (!Resolve()) { detail = "detail layer calls not found"; return false; }
        try
        {
            var count = cleared.Width * cleared.Height;
            var array = _get(data.Pointer, cleared.X, cleared.Y, cleared.Width, cleared.Height, layer);
            if (array == IntPtr.Zero || (long)Marshal.ReadIntPtr(array, LengthOffset) != count || copy.Length != count)
            {
                detail = $"layer {layer}: the engine gave no {cleared.Width}x{cleared.Height} array";
                return false;
            }
            if (restore) Marshal.Copy(copy, 0, array + DataOffset, count);
            else
            {
                Marshal.Copy(array + DataOffset, copy, 0, count);
                Marshal.Copy(new int[count], 0, array + DataOffset, count);
            }
            _set(data.Pointer, cleared.X, cleared.Y, cleared.Width, cleared.Height, layer, array);
            detail = "";
            return true;
        }
        catch (Exception e)
        {
            detail = $"layer {layer}: {e.Message}";
            return false;
        }
    }

    private static string Found(IntPtr p) => p == IntPtr.Zero ? "missing" : "found";
}
