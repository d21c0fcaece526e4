// PeakHost: does the host's part for the plug-in, as BepInEx, Unity and the game would, on the
// stand-ins in stubs/. It makes the game root, loads the "Title" scene, adds Plugin to a new
// GameObject as BepInEx's chainloader does, and runs frames at a simulated 60 fps.
//   dotnet run --project examples/PeakHost                          plays a short climb and prints the .peakrec
//   dotnet run --project examples/PeakHost -- --peakrecord <file>   replays the file (Plugin reads the switch)
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    private const float Frame = 1f / 60f;

    public static int Main(string[] args)
    {
        string root = Environment.GetEnvironmentVariable("PEAKHOST_ROOT") ?? Path.Combine(Directory.GetCurrentDirectory(), "PeakHostGame");
        Directory.CreateDirectory(root);
        BepInEx.Paths.GameRootPath = root;
        Console.WriteLine("Game root: " + root);

        GameStandIn.Boot();
        SceneManager.LoadScene("Title");
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<PeakRecord.Plugin>();
        Run(2f);

        int code = args.Contains("--peakrecord", StringComparer.OrdinalIgnoreCase) ? Replay() : Climb();
        StandInLoop.Quit();
        return code;
    }

    private static int Climb()
    {
        PhotonNetwork.OfflineMode = true;
        SceneManager.LoadScene("Level_1");
        Run(0.5f);
        MapHandler.InitializeMap();
        Character me = GameStandIn.SpawnLocalCharacter(new Vector3(0f, 1f, 0f));
        Character bob = GameStandIn.SpawnRemoteCharacter(2, "Bob", new Vector3(2f, 1f, 0f));
        RunManager.Instance.StartRun();

        // Walk both up a slope for a few seconds.
        for (int i = 0; i < 240; i++)
        {
            float t = i * Frame;
            GameStandIn.MoveCharacter(me, new Vector3(t, 1f + t * 0.5f, t * 2f));
            GameStandIn.MoveCharacter(bob, new Vector3(2f + t, 1f + t * 0.4f, t * 1.8f));
            StandInLoop.Step(Frame);
        }

        // Pick up the nearest item, carry it a little, drop it.
        Item item = Item.ALL_ACTIVE_ITEMS.FirstOrDefault(x => x != null && x.itemState == ItemState.Ground);
        if (item != null)
        {
            item.Interact(me);
            Run(0.5f);
            me.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, me.refs.items.currentSelectedSlot.Value, me.Center + me.transform.forward);
            Run(0.5f);
        }

        Campfire fire = UnityEngine.Object.FindObjectOfType<Campfire>();
        if (fire != null) fire.photonView.RPC("Light_Rpc", RpcTarget.All);
        Run(1f);

        string folder = PeakRecord.RecordPack.DefaultExportDirectory();
        string[] earlier = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.peakrec") : new string[0];
        RunManager.Instance.EndGame();
        string exported = null;
        for (int i = 0; i < 60 * 60 && exported == null; i++)
        {
            StandInLoop.Step(Frame);
            if (Directory.Exists(folder))
                exported = Directory.GetFiles(folder, "*.peakrec").Except(earlier).FirstOrDefault();
        }
        if (exported == null)
        {
            Console.WriteLine("No .peakrec was exported.");
            return 1;
        }
        Console.WriteLine("Exported: " + exported);
        return 0;
    }

    private static int Replay()
    {
        // Plugin read --peakrecord itself; run until the replay has played to its end (or a cap).
        bool started = false;
        for (int i = 0; i < 60 * 600; i++)
        {
            StandInLoop.Step(Frame);
            PeakRecord.ReplayEngine engine = PeakRecord.ReplayEngine.Instance;
            if (engine == null) continue;
            started = true;
            if (engine.StatusText != null && engine.StatusText.StartsWith("回放已结束")) break;
        }
        if (!started)
        {
            Console.WriteLine("The replay did not start.");
            return 1;
        }
        Console.WriteLine("Replay status: " + PeakRecord.ReplayEngine.Instance?.StatusText);
        foreach (PeakRecord.ReplayAvatar avatar in PeakRecord.ReplayEngine.Instance.Avatars)
            Console.WriteLine($"  actor {avatar.Actor} {avatar.PlayerName}: {avatar.CurrentPosition}");
        return 0;
    }

    private static void Run(float seconds)
    {
        for (int i = 0; i < (int)(seconds * 60f); i++) StandInLoop.Step(Frame);
    }
}
