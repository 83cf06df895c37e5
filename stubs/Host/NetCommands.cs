// The game's start and end (a server, a client or neither) and the network's commands.
using System;
using System.Globalization;

namespace Host
{
    public static partial class Program
    {
        static partial void StartGame(HostOptions options)
        {
            Utils.SetSaveDataPath(BepInEx.Paths.BepInExRootPath);
            if (options.ServerWorld != null)
            {
                bool exists = SaveSystem.TryGetSaveByName(options.ServerWorld, SaveDataType.World, out _);
                World world = World.GetCreateWorld(options.ServerWorld, FileHelpers.FileSource.Local);
                if (world.m_dataError != World.SaveDataError.None)
                    throw new InvalidOperationException($"world '{options.ServerWorld}' can't be loaded: {world.m_dataError}");
                if (!exists && options.Seed != 0)
                {
                    world.m_seed = options.Seed;
                    world.SaveWorldMetaData(DateTime.Now);
                }
                WorldGenerator.Initialize(world);
                ZNet net = ZNet.StartServer(world, options.Port, options.ServerWorld, options.Player == null);
                if (options.Player != null) net.SpawnPlayer(options.Player);
            }
            else if (options.Connect != null)
            {
                int colon = options.Connect.LastIndexOf(':');
                string host = colon < 0 ? options.Connect : options.Connect.Substring(0, colon);
                int port = colon < 0 ? options.Port : int.Parse(options.Connect.Substring(colon + 1), CultureInfo.InvariantCulture);
                ZNet.Connect(host, port, options.Player ?? "Player");
            }
            else return;
            // ZNet's Update runs from this hook each frame, before the plug-ins' Update, where
            // Unity would call a MonoBehaviour's Update in its own script order.
            BeforeUpdate += dt => ZNet.instance?.Update();
        }

        static partial void StopGame() => ZNet.instance?.Shutdown();
    }

    public static partial class Commands
    {
        static partial void AddNet()
        {
            Add("save", "save", a => ZNet.instance?.Save());
        }
    }
}
