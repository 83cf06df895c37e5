// Stand-in for the game's world: its name, seed and generator version, kept in a metadata file (.fwl)
// under the save folder; and the small save system that finds those files.
using System;
using System.IO;
using System.Runtime.CompilerServices;

public partial class World
{
    public enum SaveDataError { None, BadVersion, LoadError, Corrupt, MissingMeta, MissingDB }

    public const int c_worldVersion = 35;
    public const int c_worldGenVersion = 2;

    public string m_name = "";
    public string m_fileName = "";
    public int m_seed;
    public bool m_menu;
    public int m_worldGenVersion;
    public SaveDataError m_dataError;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World() { }

    public World(string name, int seed)
    {
        m_name = name;
        m_fileName = name;
        m_seed = seed;
        m_worldGenVersion = c_worldGenVersion;
    }

    public World(SaveWithBackups save, SaveDataError dataError)
    {
        m_name = save.m_name;
        m_fileName = save.m_name;
        m_dataError = dataError;
    }

    public static string GetWorldSavePath(FileHelpers.FileSource source = FileHelpers.FileSource.Local) =>
        Path.Combine(Utils.GetSaveDataPath(source), "worlds_local");

    public string GetMetaPath() => Path.Combine(GetWorldSavePath(m_fileSource), m_fileName + ".fwl");
    public string GetDBPath() => Path.Combine(GetWorldSavePath(m_fileSource), m_fileName + ".db");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SaveWorldFWLData(DateTime now, out FileWriter fileWriter)
    {
        ZPackage zpackage = new ZPackage();
        zpackage.Write(c_worldVersion);
        zpackage.Write(m_name);
        zpackage.Write(m_seed);
        zpackage.Write(m_worldGenVersion);
        fileWriter = new FileWriter(GetMetaPath());
        fileWriter.m_binary.Write(zpackage.GetArray());
        fileWriter.Finish();
        File.SetLastWriteTime(GetMetaPath(), now);
        return true;
    }

    public void SaveWorldMetaData(DateTime now) => SaveWorldFWLData(now, out FileWriter _);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static World LoadWorld(SaveWithBackups saveFile)
    {
        if (saveFile.IsDeleted)
        {
            return new World(saveFile, SaveDataError.MissingMeta);
        }
        ZPackage zpackage = new ZPackage(File.ReadAllBytes(saveFile.m_path));
        int version = zpackage.ReadInt();
        if (version != c_worldVersion)
        {
            return new World(saveFile, SaveDataError.BadVersion);
        }
        World world = new World();
        world.m_fileName = saveFile.m_name;
        world.m_name = zpackage.ReadString();
        world.m_seed = zpackage.ReadInt();
        world.m_worldGenVersion = zpackage.ReadInt();
        return world;
    }

    /// <summary>Loads the world saved under this name, or makes a new one (with a seed from its name) and saves it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        if (SaveSystem.TryGetSaveByName(name, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted)
        {
            return LoadWorld(save);
        }
        World world = new World(name, name.GetStableHashCode());
        world.m_fileSource = source;
        world.SaveWorldMetaData(DateTime.Now);
        return world;
    }
}

public enum SaveDataType { World, Character }

/// <summary>Stand-in for a save file with its backups: here the one file.</summary>
public partial class SaveWithBackups
{
    public readonly string m_name;
    public readonly string m_path;

    public SaveWithBackups(string name, string path) { m_name = name; m_path = path; }

    public bool IsDeleted => !File.Exists(m_path);
}

public static partial class SaveSystem
{
    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        string path = dataType == SaveDataType.World ? Path.Combine(World.GetWorldSavePath(), name + ".fwl") : null;
        save = path != null && File.Exists(path) ? new SaveWithBackups(name, path) : null;
        return save != null;
    }
}

/// <summary>Stand-in for the game's file writer: writes to a temporary file and moves it in place on Finish.</summary>
public partial class FileWriter
{
    readonly string m_path;
    readonly MemoryStream m_stream = new MemoryStream();
    public readonly BinaryWriter m_binary;

    public FileWriter(string path)
    {
        m_path = path;
        m_binary = new BinaryWriter(m_stream);
    }

    public void Finish()
    {
        m_binary.Flush();
        Directory.CreateDirectory(Path.GetDirectoryName(m_path));
        File.WriteAllBytes(m_path + ".new", m_stream.ToArray());
        File.Move(m_path + ".new", m_path, true);
    }
}

public static partial class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud }
}

public static partial class Utils
{
    static string s_saveDataPath = Path.GetFullPath("save");

    public static string GetSaveDataPath(FileHelpers.FileSource source) => s_saveDataPath;

    /// <summary>Host: where the game keeps its saves (the loader's root).</summary>
    public static void SetSaveDataPath(string path) => s_saveDataPath = Path.GetFullPath(path);
}

public static partial class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every process and run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

namespace Valheim.SettingsGui
{
    /// <summary>Stand-in for the game's settings screens' namespace (the plug-ins only name it).</summary>
    public static class SettingsNamespace { }
}
