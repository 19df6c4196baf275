// Stand-in for the game's properties and what they hold: grids and tiles, buildable items and surfaces, bounds, audio zones, doors, docks and deliveries, the heatmap (Il2CppScheduleOne.Property, .Tiles, .EntityFramework, .Building*, .Audio, .Delivery, .Heatmap, .Temperature).
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Temperature;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    /// <summary>A property the player can own: its grids, the items built on it, its bounds.</summary>
    public class Property : MonoBehaviour
    {
        public string PropertyCode;
        public string PropertyName;
        public float Price;
        public int EmployeeCapacity;
        public bool IsOwned;
        public Il2CppSystem.Collections.Generic.List<Grid> Grids = new();
        public Il2CppSystem.Collections.Generic.List<BuildableItem> BuildableItems = new();
        public Il2CppReferenceArray<BoxCollider> propertyBoundsColliders = new(0);
        /// <summary>The box the property's audio zones sit above.</summary>
        public BoxCollider BoundingBox;
        /// <summary>The docks by slot; deliveries name a dock by its slot.</summary>
        public Il2CppReferenceArray<Delivery.LoadingDock> LoadingDocks = new(0);
    }
}

namespace Il2CppScheduleOne.Tiles
{
    /// <summary>A grid position; equal coordinates are equal keys.</summary>
    public class Coordinate : Il2CppObjectBase
    {
        public int x;
        public int y;

        public Coordinate(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public override bool Equals(object obj) => obj is Coordinate c && c.x == x && c.y == y;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    /// <summary>One build tile of a grid and what occupies it.</summary>
    public class Tile : MonoBehaviour
    {
        public int x;
        public int y;
        public Grid OwnerGrid;
        public Il2CppSystem.Collections.Generic.List<BuildableItem> BuildableOccupants = new();
        public Il2CppSystem.Collections.Generic.List<Tile> OccupantTiles = new();
    }

    /// <summary>A property's build grid: tile (x, y) lies at grid-local (x * TileSize, 0, y * TileSize).</summary>
    public class Grid : MonoBehaviour
    {
        public static float TileSize = 0.5f;

        public string _guid;
        public Property.Property _parentProperty;
        public Il2CppSystem.Collections.Generic.List<Tile> Tiles = new();
        public Il2CppSystem.Collections.Generic.Dictionary<Coordinate, Tile> _coordinateToTile = new();
        public int Width;
        public int Height;
        public Il2CppStructArray<TemperatureEmitterInfo> TemperatureEmitterInfos = new(0);
        public Il2CppSystem.Action<string, Il2CppStructArray<TemperatureEmitterInfo>> OnCosmeticTemperatureEmittersChanged;

        /// <summary>Registers the grid under its GUID when it wakes.</summary>
        public void Awake()
        {
            if (!string.IsNullOrEmpty(_guid)) GUIDManager.RegisterObject(this, _guid);
        }

        public Tile GetTile(Coordinate coord) => _coordinateToTile.ContainsKey(coord) ? _coordinateToTile[coord] : null;

        /// <summary>Adds a tile to the grid under its coordinate.</summary>
        public void RegisterTile(Tile tile)
        {
            Tiles.Add(tile);
            _coordinateToTile[new Coordinate(tile.x, tile.y)] = tile;
        }

        public void DeregisterTile(Tile tile) => Tiles.Remove(tile);

        /// <summary>The extent of the grid's tiles.</summary>
        public void SetGridSize()
        {
            Width = Height = 0;
            foreach (var t in Tiles)
            {
                if (t == null) continue;
                Width = Math.Max(Width, t.x + 1);
                Height = Math.Max(Height, t.y + 1);
            }
        }

        /// <summary>Something may be built at a coordinate that holds a free tile.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsTileValidAtCoordinate(Coordinate gridCoord)
        {
            var tile = GetTile(gridCoord);
            return tile != null && tile.BuildableOccupants.Count == 0 && tile.OccupantTiles.Count == 0;
        }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    /// <summary>An item built on a property from an inventory item.</summary>
    public class BuildableItem : MonoBehaviour
    {
        /// <summary>The inventory item it was built from; null when it was placed otherwise.</summary>
        public ItemFramework.ItemInstance ItemInstance;

        /// <summary>The stand-in has no pick-up rules of its own: every built item may be picked up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanBePickedUp(out string reason)
        {
            reason = string.Empty;
            return true;
        }
    }

    /// <summary>A buildable item mounted on a surface.</summary>
    public class SurfaceItem : BuildableItem
    {
        public Building.Surface ParentSurface;
    }
}

namespace Il2CppScheduleOne.Building
{
    /// <summary>A wall or floor face items can be mounted on; registered under its GUID when it wakes.</summary>
    public class Surface : MonoBehaviour
    {
        public enum ESurfaceType
        {
            Wall,
            Roof,
        }

        public enum EFace
        {
            Front,
            Back,
            Top,
            Bottom,
            Left,
            Right,
        }

        public string BakedGUID;
        public ESurfaceType SurfaceType;
        public Il2CppSystem.Collections.Generic.List<EFace> ValidFaces = new();
        public Property.Property ParentProperty;

        public void Awake()
        {
            if (!string.IsNullOrEmpty(BakedGUID)) GUIDManager.RegisterObject(this, BakedGUID);
        }
    }
}

namespace Il2CppScheduleOne.Building.Doors
{
    /// <summary>A property's door: locked until the property is owned and it is unlocked.</summary>
    public class PropertyDoorController : MonoBehaviour
    {
        public Property.Property Property;
        public bool IsLocked = true;

        public void Unlock() => IsLocked = false;
    }
}

namespace Il2CppScheduleOne.Audio
{
    /// <summary>Changes the sound inside a zone made of box colliders, cached when it wakes.</summary>
    public class AudioZoneModifierVolume : MonoBehaviour
    {
        public Il2CppReferenceArray<BoxCollider> _colliders;

        public void Awake() => _colliders = new Il2CppReferenceArray<BoxCollider>(GetComponentsInChildren<BoxCollider>());
    }
}

namespace Il2CppScheduleOne.Temperature
{
    /// <summary>A heat source on a grid.</summary>
    public struct TemperatureEmitterInfo
    {
    }
}

namespace Il2CppScheduleOne.Heatmap
{
    /// <summary>The drawn heatmap of one grid.</summary>
    public class HeatmapRegion : MonoBehaviour
    {
        /// <summary>Sets the region up to draw the grid's heat; nothing is drawn here.</summary>
        public void Create(Tiles.Grid grid, int regionId, Material material) { }
    }

    /// <summary>The property heatmaps: per property a region per grid, a 128x128 tile mask per region, redrawn on dispatch.</summary>
    public class HeatmapManager : Singleton<HeatmapManager>
    {
        public const int TextureSize = 128;

        public class PropertyData : Il2CppObjectBase
        {
            public Il2CppSystem.Collections.Generic.List<HeatmapRegion> Regions = new();
            public Il2CppStructArray<int> MaskData;
            public Il2CppStructArray<Matrix4x4> Matrices;
            public bool InitialDispatched;
            /// <summary>How often it was drawn.</summary>
            public int Draws;
        }

        public class PropertyRegionReference : Il2CppObjectBase
        {
            public string PropertyCode;
            public int RegionAmount;
        }

        public Il2CppSystem.Collections.Generic.Dictionary<string, PropertyData> _propertyGridMasks = new();
        public Il2CppSystem.Collections.Generic.List<PropertyRegionReference> _propertyRegionReferences = new();
        public HeatmapRegion _heatmapRegionPrefab;
        public Material _heatmapMat;

        /// <summary>Lays a property's heatmap out over its grids, as the game does when the property starts.</summary>
        public void SetupProperty(Property.Property property)
        {
            var grids = property.Grids;
            var data = new PropertyData();
            var mask = new int[TextureSize * TextureSize * grids.Count];
            var matrices = new Matrix4x4[grids.Count];
            for (var r = 0; r < grids.Count; r++)
            {
                var g = grids[r];
                var region = UnityEngine.Object.Instantiate(_heatmapRegionPrefab, g.transform);
                region.Create(g, _propertyRegionReferences.Count * 16 + r, _heatmapMat);
                data.Regions.Add(region);
                matrices[r] = g.transform.localToWorldMatrix;
                foreach (var t in g.Tiles)
                    if (t != null && t.x < TextureSize && t.y < TextureSize)
                        mask[t.x + TextureSize * (t.y + TextureSize * r)] = 1;
            }
            data.MaskData = mask;
            data.Matrices = matrices;
            _propertyGridMasks[property.PropertyCode] = data;
            _propertyRegionReferences.Add(new PropertyRegionReference { PropertyCode = property.PropertyCode, RegionAmount = grids.Count });
        }

        /// <summary>Draws a property's heatmap from its mask.</summary>
        public void DispatchHeatmap(string propertyCode, Il2CppStructArray<TemperatureEmitterInfo> infos)
        {
            var data = _propertyGridMasks[propertyCode];
            data.InitialDispatched = true;
            data.Draws++;
        }
    }
}

namespace Il2CppScheduleOne.Delivery
{
    public enum EDeliveryStatus
    {
        InTransit,
        Completed,
    }

    /// <summary>A property's loading dock; registered under its GUID when it wakes.</summary>
    public class LoadingDock : MonoBehaviour
    {
        public string BakedGUID;
        public bool IsInUse;

        public void Awake()
        {
            if (!string.IsNullOrEmpty(BakedGUID)) GUIDManager.RegisterObject(this, BakedGUID);
        }
    }

    /// <summary>An order on its way to a property's dock.</summary>
    public class DeliveryInstance : Il2CppObjectBase
    {
        public string DeliveryID;
        public string DestinationCode;
        public int LoadingDockIndex;
        public EDeliveryStatus Status;
    }

    /// <summary>A past delivery kept in the history.</summary>
    public class DeliveryReceipt : Il2CppObjectBase
    {
        public string DestinationCode;
        public int LoadingDockIndex;
    }

    public class DeliveryManager : NetworkSingleton<DeliveryManager>
    {
        public Il2CppSystem.Collections.Generic.List<DeliveryInstance> Deliveries = new();
        public Il2CppSystem.Collections.Generic.List<DeliveryReceipt> DisplayedDeliveryHistory = new();
    }
}
