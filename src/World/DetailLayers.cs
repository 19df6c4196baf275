using IlInt = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>;
using Il2CppInterop.Runtime;
using System.Runtime.InteropServices;
using UnityEngine;

namespace MapExpansions.World;

/// <summary>
/// Terrain detail layers (grass, flowers) are read and written through the
/// engine's native TerrainData calls, resolved at runtime:
/// UnityEngine.TerrainData::GetDetailLayer,
/// UnityEngine.TerrainData::Internal_SetDetailLayer and
/// UnityEngine.TerrainData::GetSupportedLayers.
/// </summary>
internal static partial class DetailLayers
{
    private static GetFn? _get;
    private static SetFn? _set;
    private static LayersFn? _layers;
    private static bool _resolved;

    // Il2CppArraySize = { Il2CppObject header, UIntPtr bounds, size_t max_length },
    // like Il2CppReferenceArray but with typed elements
    private static readonly int DataOffset = 4 * IntPtr.Size;
    /// <summary>
    /// With 8-byte pointers the length sits at byte 24 and the elements start at byte 32.
    /// </summary>
    private static readonly int LengthOffset = 3 * IntPtr.Size;

    /// <summary>
    /// everything needed to take the cleared tufts back: the terrain, the
    /// cleared area of its detail grid and the copies of the layers
    /// </summary>
    internal sealed class Cleared
    {
        internal TerrainData Data = null!;
        internal string TerrainName = null!;
        internal int X;
        internal int Y;
        internal int Width;
        internal int Height;
        internal long Tufts;
        /// <summary>
        /// Each entry pairs a layer index with the copy written back on Restore.
        /// </summary>
        internal readonly List<(int layer, int[] copy)> Layers = new();
    }

    /// <summary>
    /// Resolves at most once; after a failure every later call returns false without looking again
    /// or logging again.
    /// </summary>
    private static bool Resolve()
    {
        if (_resolved)
        {
            return _get != null && _set != null && _layers != null;
        }

        // Set before the lookups, so a failed lookup is never retried.
        _resolved = true;
        var get = IL2CPP.il2cpp_resolve_icall("UnityEngine.TerrainData::GetDetailLayer");
        var set = IL2CPP.il2cpp_resolve_icall("UnityEngine.TerrainData::Internal_SetDetailLayer");
        var layers = IL2CPP.il2cpp_resolve_icall("UnityEngine.TerrainData::GetSupportedLayers");
        // All three calls are required; one missing disables every layer operation.
        if (get == IntPtr.Zero || set == IntPtr.Zero || layers == IntPtr.Zero)
        {
            Core.Log.Error($"terrain: detail layer calls not found (get {Found(get)}, set {Found(set)}, layers {Found(layers)})");
            return false;
        }

        _get = Marshal.GetDelegateForFunctionPointer<GetFn>(get);
        _set = Marshal.GetDelegateForFunctionPointer<SetFn>(set);
        _layers = Marshal.GetDelegateForFunctionPointer<LayersFn>(layers);
        return true;
    }

    /// <summary>
    /// Stops at the first layer that fails; layers before it stay written. detail stays empty on
    /// success.
    /// </summary>
    internal static bool Restore(Cleared cleared, out string detail)
    {
        detail = "";
        // Unity's null test also catches terrain data destroyed since it was cleared.
        if (cleared.Data == null)
        {
            detail = "terrain data is gone";
            return false;
        }

        foreach (var (layer, copy) in cleared.Layers)
        {
            if (!Exchange(cleared.Data, cleared, layer, copy, true, out detail))
            {
                return false;
            }
        }

        return true;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr GetFn(IntPtr self, int xBase, int yBase, int width, int height, int layer);

    // Internal_SetDetailLayer(self, xBase, yBase, totalWidth, totalHeight,
    // layer, data): data is the layer array as its native array pointer
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetFn(
        IntPtr self,
        int xBase,
        int yBase,
        int totalWidth,
        int totalHeight,
        int layer,
        IntPtr data);

    // GetSupportedLayers for the given area of the detail grid
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LayersFn(IntPtr self, int xBase, int yBase, int totalWidth, int totalHeight);
}
