// Stand-in for the game's save and load machinery (Il2CppScheduleOne.Persistence.*): loads started, saves written, property objects loaded.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>A save slot offered in the menu.</summary>
    public class SaveInfo : Il2CppObjectBase
    {
        public string SavePath;
    }

    /// <summary>Starts a host or client load from the menu; the host program hears of it through LoadStarted and loads the world.</summary>
    public class LoadManager : Singleton<LoadManager>
    {
        /// <summary>The save a host load runs; null for a client load.</summary>
        public SaveInfo ActiveSaveInfo;
        /// <summary>The host a client load joins; null for a host load.</summary>
        public string ClientHostId;
        /// <summary>How many loads were started.</summary>
        public int LoadsStarted;

        public event Action<LoadManager> LoadStarted;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame(SaveInfo info, bool allowLoadStacking, bool allowSaveBackup)
        {
            ActiveSaveInfo = info;
            ClientHostId = null;
            Begin();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadAsClient(string steamId64)
        {
            ActiveSaveInfo = null;
            ClientHostId = steamId64;
            Begin();
        }

        private void Begin()
        {
            LoadsStarted++;
            LoadStarted?.Invoke(this);
        }
    }

    /// <summary>Writes the game to a save folder.</summary>
    public class SaveManager : Singleton<SaveManager>
    {
        public int SavesWritten;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath)
        {
            SavesWritten++;
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    /// <summary>A property's saved data.</summary>
    public class PropertyData : Il2CppObjectBase
    {
        public string PropertyCode;
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    /// <summary>Loads a property's saved objects, from a legacy folder or from its data.</summary>
    public class PropertyLoader : Il2CppObjectBase
    {
        /// <summary>What was loaded, in order: folder paths and property codes.</summary>
        public readonly List<string> Loaded = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(string mainPath) => Loaded.Add(mainPath);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(PropertyData data, string containerPath) => Loaded.Add(data?.PropertyCode ?? containerPath);
    }
}
