// The host's part, done as BepInEx and the game do it, and no more: builds the round's objects
// (two players, the host's NetworkManager with the other player's client joined), adds ShopPlugin
// to a kept GameObject so that its Awake runs, loads the CompanyBuilding scene and runs frames
// through the stand-in's frame loop. Each line of standard input is one command; after it the
// frames run and what the plug-in shows is printed. `help` lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Saltanis.Economy;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace ZabkowySklep.Example;

public sealed class Host
{
    public const string CompanyScene = "CompanyBuilding";
    const float FloorY = -2f;
    static readonly Vector3 Entrance = new Vector3(-11.5f, FloorY, -36f);

    readonly TextWriter output;
    readonly Dictionary<string, string> shown = new Dictionary<string, string>();
    public NetworkManager OtherClient { get; private set; }
    public PlayerControllerB LocalPlayer { get; private set; }
    public ShopPlugin Plugin { get; private set; }
    StartOfRound round;

    Host(TextWriter output) { this.output = output; }

    // The game's objects first, then the plug-in, as BepInEx starts it, then the company scene.
    public static Host Start(TextWriter output, string folder)
    {
        Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
        ES3.Folder = Path.Combine(folder, "Saves");
        Keyboard.current = new Keyboard();
        Mouse.current = new Mouse();
        var host = new Host(output);
        host.BuildRound();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        host.Plugin = manager.AddComponent<ShopPlugin>();
        SceneManager.Builders[CompanyScene] = BuildFloor;
        SceneManager.LoadScene(CompanyScene, LoadSceneMode.Additive);
        host.Frames(1);
        return host;
    }

    void BuildRound()
    {
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        OtherClient = new GameObject("Other player's NetworkManager").AddComponent<NetworkManager>();
        OtherClient.StartClient();
        var roundObject = new GameObject("StartOfRound", typeof(NetworkObject));
        roundObject.GetComponent<NetworkObject>().Spawn();
        round = roundObject.AddComponent<StartOfRound>();
        roundObject.AddComponent<RoundManager>();
        roundObject.AddComponent<TimeOfDay>();
        round.currentLevel = Level(CompanyScene);
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        var ship = new GameObject("Ship floor", typeof(BoxCollider));
        ship.transform.position = new Vector3(0f, -0.5f, 0f);
        ship.GetComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
        var hud = new GameObject("HUD").AddComponent<HUDManager>();
        hud.utilitySlotKeyText = new GameObject("UtilitySlotKey", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        hud.utilitySlotKeyText.transform.SetParent(hud.transform, false);
        var game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        LocalPlayer = Player(0, "Player 1", new Vector3(0f, 0.5f, 0f));
        round.allPlayerScripts = new[] { LocalPlayer, Player(OtherClient.LocalClientId, "Player 2", new Vector3(2f, 0.5f, 0f)) };
        round.localPlayerController = game.localPlayerController = LocalPlayer;
        round.activeCamera = LocalPlayer.gameplayCamera;
        LocalPlayer.quickMenuManager = LocalPlayer.gameObject.AddComponent<QuickMenuManager>();
    }

    static SelectableLevel Level(string scene)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.sceneName = scene;
        level.PlanetName = scene == CompanyScene ? "71 Gordion" : scene;
        level.planetHasTime = scene != CompanyScene;
        return level;
    }

    static PlayerControllerB Player(ulong client, string name, Vector3 position)
    {
        var body = new GameObject(name, typeof(NetworkObject), typeof(CharacterController));
        var network = body.GetComponent<NetworkObject>();
        network.OwnerClientId = client;
        network.Spawn();
        body.transform.position = position;
        body.layer = LayerMask.NameToLayer("Player");
        var controller = body.GetComponent<CharacterController>();
        controller.center = new Vector3(0f, controller.height / 2f, 0f);
        var player = body.AddComponent<PlayerControllerB>();
        player.playerClientId = player.actualClientId = client;
        player.playerUsername = name;
        player.isPlayerControlled = true;
        player.thisController = controller;
        player.thisPlayerBody = body.transform;
        player.gameplayCamera = new GameObject(name + " camera", typeof(Camera)).GetComponent<Camera>();
        player.gameplayCamera.transform.SetParent(body.transform, false);
        player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        return player;
    }

    // What a level's scene file would hold here: its floor.
    static void BuildFloor(Scene scene)
    {
        var floor = new GameObject("Floor", typeof(BoxCollider));
        floor.transform.position = new Vector3(0f, FloorY - 0.5f, 0f);
        floor.GetComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) FrameLoop.Run();
    }

    static readonly string[] Help =
    {
        "help                  this list",
        "key <name>            press a key: f1, f2 (shop abilities), e, space, enter, 1, 2, escape, ctrl (crouch), g (drop)",
        "click                 press and release the left mouse button",
        "scroll <amount>       turn the mouse wheel for one frame (120 a notch)",
        "move <x> <z>          step the player by x and z metres",
        "look <yaw> <pitch>    turn the player and its camera, in degrees",
        "goto <name>           walk up to the object of that name and face it",
        "interact <name>       use the trigger of that name",
        "triggers              list the triggers that can be used",
        "frames <n>            run n frames (60 a second)",
        "land [scene]          the ship lands (at CompanyBuilding unless a moon's scene is named)",
        "leave                 the ship leaves, the moon's scene is unloaded and the dead revive",
        "quota                 the profit quota is met",
        "sell <amount>         scrap sold at the desk pays the local player through the wallet mod",
        "death                 the local player dies",
        "save                  the game saves",
        "reload <slot>         the game loads save slot 1, 2 or 3",
    };

    // Runs one command and the frame after it; false for an unknown command.
    public bool Run(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#')) return true;
        string rest = string.Join(' ', words.Skip(1));
        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        int frames = 1;
        output.WriteLine("> " + line.Trim());
        switch (words[0])
        {
            case "help": foreach (string text in Help) output.WriteLine(text); return true;
            case "key": Key(rest).Press(); break;
            case "click": Mouse.current.leftButton.Press(); Frames(1); Mouse.current.leftButton.Release(); break;
            case "scroll": Mouse.current.scroll.Set(new Vector2(0f, Number(1))); Frames(1); Mouse.current.scroll.Set(Vector2.zero); frames = 0; break;
            case "move": LocalPlayer.TeleportPlayer(LocalPlayer.transform.position + new Vector3(Number(1), 0f, Number(2))); break;
            case "look": Look(Number(1), Number(2)); break;
            case "goto": GoTo(Find(rest).transform.position); break;
            case "interact": Find(rest).GetComponent<InteractTrigger>().Interact(LocalPlayer.transform); break;
            case "triggers":
                foreach (var trigger in UnityEngine.Object.FindObjectsByType<InteractTrigger>(FindObjectsSortMode.None)) output.WriteLine("  " + trigger.name);
                return true;
            case "frames": frames = (int)Number(1); break;
            case "land": Land(words.Length > 1 ? words[1] : CompanyScene); break;
            case "leave": Leave(); frames = 0; break;
            case "quota": TimeOfDay.Instance.quotaFulfilled = TimeOfDay.Instance.profitQuota; break;
            case "sell": CrewWallet.Payout(CrewWallet.Key(LocalPlayer), (long)Number(1)); break;
            case "death": LocalPlayer.KillPlayer(Vector3.zero); break;
            case "save": GameNetworkManager.Instance.SaveGame(); break;
            case "reload":
                GameNetworkManager.Instance.saveFileNum = (int)Number(1) - 1;
                GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile" + (int)Number(1);
                break;
            default: output.WriteLine("unknown command; try help"); return false;
        }
        Frames(frames);
        Show();
        return true;
    }

    static KeyControl Key(string name) => name.ToLowerInvariant() switch
    {
        "f1" => Keyboard.current.f1Key, "f2" => Keyboard.current.f2Key, "e" => Keyboard.current.eKey,
        "space" => Keyboard.current.spaceKey, "enter" => Keyboard.current.enterKey, "1" => Keyboard.current.digit1Key,
        "2" => Keyboard.current.digit2Key, "escape" or "esc" => Keyboard.current.escapeKey,
        "ctrl" => Keyboard.current.leftCtrlKey, "g" => Keyboard.current.gKey,
        _ => throw new ArgumentException("No key " + name + "."),
    };

    static GameObject Find(string name) =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.gameObject
        ?? throw new ArgumentException("No object named " + name + ".");

    void Look(float yaw, float pitch)
    {
        LocalPlayer.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        LocalPlayer.gameplayCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    // The player stops a metre short of the target, on the side it came from, and looks at it.
    void GoTo(Vector3 target)
    {
        Vector3 away = LocalPlayer.transform.position - target;
        away.y = 0f;
        away = away.sqrMagnitude < 0.01f ? Vector3.back : away.normalized;
        LocalPlayer.TeleportPlayer(new Vector3(target.x, FloorY, target.z) + away);
        Vector3 sight = target - LocalPlayer.gameplayCamera.transform.position;
        float yaw = Mathf.Atan2(sight.x, sight.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(sight.y, new Vector2(sight.x, sight.z).magnitude) * Mathf.Rad2Deg;
        Look(yaw, pitch);
    }

    void Land(string scene)
    {
        if (round.shipHasLanded) return;
        round.currentLevel = Level(scene);
        if (!SceneManager.GetSceneByName(scene).isLoaded)
        {
            SceneManager.Builders.TryAdd(scene, BuildFloor);
            SceneManager.LoadScene(scene, LoadSceneMode.Additive);
        }
        LocalPlayer.TeleportPlayer(Entrance);
        round.inShipPhase = false;
        round.shipHasLanded = true;
    }

    // The ship takes off, the moon's scene goes, and the ship is back in orbit with the dead
    // revived, as the game does at the end of a round.
    void Leave()
    {
        round.shipIsLeaving = true;
        Frames(30);
        SceneManager.UnloadScene(round.currentLevel.sceneName);
        LocalPlayer.TeleportPlayer(new Vector3(0f, 0.5f, 0f));
        round.shipHasLanded = round.shipIsLeaving = false;
        round.inShipPhase = true;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
        }
        Frames(1);
    }

    // Prints what changed since the last print: hover tip, HUD tip, HUD texts and the IMGUI draws.
    void Show()
    {
        Print("player", $"{LocalPlayer.transform.position.ToString("F1")} health {LocalPlayer.health}{(LocalPlayer.isPlayerDead ? " dead" : "")}");
        Print("hover", LocalPlayer.hoveringOverTrigger ? LocalPlayer.hoveringOverTrigger.name + ": " + LocalPlayer.hoveringOverTrigger.hoverTip : "");
        var hud = HUDManager.Instance;
        Print("tip", hud.tipHeader == null ? "" : hud.tipHeader + ": " + hud.tipBody);
        Print("hud", string.Join("\n  ", UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Where(t => t != hud.utilitySlotKeyText && !string.IsNullOrEmpty(t.text)).Select(t => t.text)));
        Print("screen", string.Join("\n  ", GUI.Drawn.Where(d => !string.IsNullOrEmpty(d.Text) && d.Kind != "texture").Select(d => d.Text)));
    }

    void Print(string what, string text)
    {
        if (shown.TryGetValue(what, out string before) && before == text) return;
        shown[what] = text;
        output.WriteLine(text.Length == 0 ? $"{what}: (none)" : text.Contains('\n') ? $"{what}:\n  {text}" : $"{what}: {text}");
    }

    // The game closes: the plug-in goes first, then the scenes and every object left.
    public void Stop()
    {
        UnityEngine.Object.Destroy(Plugin.gameObject);
        foreach (string scene in SceneManager.Builders.Keys) while (SceneManager.UnloadScene(scene)) { }
        foreach (var kept in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (!kept.parent) UnityEngine.Object.Destroy(kept.gameObject);
    }
}

public static class Program
{
    public static int Main()
    {
        var host = Host.Start(Console.Out, AppContext.BaseDirectory);
        int failed = 0;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try { if (!host.Run(line)) failed++; }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException || exception is IndexOutOfRangeException)
            { Console.WriteLine(exception.Message); failed++; }
        }
        host.Stop();
        return failed == 0 ? 0 : 1;
    }
}
