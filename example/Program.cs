// The host's part, done as BepInEx and the game do it, and no more: builds the round's objects
// (two players, the host's NetworkManager with the other player's client joined), adds ShopPlugin
// to a kept GameObject so that its Awake runs, loads the CompanyBuilding scene and runs frames
// through the stand-in's frame loop. Player 2's game is this part again, with its own copy of the
// plug-in and the stand-ins, in a load context of its own (SecondGame). Each line of standard
// input is one command; after it the frames run and what the plug-in shows is printed. `help`
// lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Saltanis.Economy;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace ZabkowySklep.Example;

public sealed class Host
{
    public const string CompanyScene = "CompanyBuilding";
    const float FloorY = -2f;
    static readonly Vector3 Entrance = new Vector3(-11.5f, FloorY, -36f);

    readonly TextWriter output;
    readonly Dictionary<string, string> shown = new Dictionary<string, string>();
    public PlayerControllerB LocalPlayer { get; private set; }
    public ShopPlugin Plugin { get; private set; }
    StartOfRound round;
    readonly System.Random seeds = new System.Random(1);
    NetworkManager network;
    // The other game's end of the link: on the host Player 2's game, on Player 2's the host's.
    Func<string, object, object> other;

    Host(TextWriter output, Func<string, object, object> other) { this.output = output; this.other = other; }

    // The host's game and then Player 2's.
    public static Host Start(TextWriter output, string folder, params string[] mods)
    {
        var host = Begin(output, folder, mods, null);
        host.other = SecondGame.Join(new Prefixed(output, "p2 "), Path.Combine(folder, "Player 2"), mods, host.Call);
        host.Frames(1);
        return host;
    }

    // Player 2's game, started by the host's in a load context of its own; returns its end of the link.
    public static Func<string, object, object> Join(TextWriter output, string folder, string[] mods, Func<string, object, object> host)
    {
        BepInEx.Logging.Logger.Output = output;
        return Begin(output, folder, mods, host).Call;
    }

    // The game's objects first, then the plug-in, as BepInEx starts it, then the company scene.
    static Host Begin(TextWriter output, string folder, string[] mods, Func<string, object, object> other)
    {
        Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
        ES3.Folder = Path.Combine(folder, "Saves");
        Keyboard.current = new Keyboard();
        Mouse.current = new Mouse();
        var host = new Host(output, other);
        host.BuildRound();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (string mod in mods) Present(manager, mod);
        host.Plugin = manager.AddComponent<ShopPlugin>();
        SceneManager.Builders[CompanyScene] = BuildFloor;
        SceneManager.LoadScene(CompanyScene, LoadSceneMode.Additive);
        return host;
    }

    // Another mod that the plug-in reads, loaded as BepInEx would load it before the shop: polish
    // (or polish=<file>, the terminal's file beside its Resources folder), emotes, gym (or
    // gym=<training level>).
    static void Present(GameObject manager, string mod)
    {
        string[] parts = mod.Split('=', 2);
        switch (parts[0])
        {
            case "polish":
                var terminal = manager.AddComponent<PolskiTerminal.Plugin>();
                if (parts.Length > 1) terminal.Info.Location = Path.GetFullPath(parts[1]);
                break;
            case "emotes": manager.AddComponent<TooManyEmotes.Plugin>(); break;
            case "gym":
                var gym = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CompanyGym.dll")).GetType("CompanyGym.GymTrainingPatches");
                if (parts.Length > 1) gym.GetField("TrainingLevel").SetValue(null, int.Parse(parts[1], CultureInfo.InvariantCulture));
                gym.GetMethod("Apply").Invoke(null, new object[] { typeof(PlayerControllerB) });
                break;
            default: throw new ArgumentException("Unknown mod " + mod + "; the example presents polish, emotes and gym.");
        }
    }

    void BuildRound()
    {
        network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Action<string, ulong, byte[]> link = (name, sender, bytes) => other?.Invoke("message", new object[] { name, sender, bytes });
        Action<ulong, string, object[]> rpcs = (id, method, values) => other?.Invoke("rpc", new object[] { id, method, values });
        if (other == null) { network.StartHost(); network.ConnectRemoteClient(link, rpcs); network.OnSpawned += SpawnOnClient; }
        else network.JoinRemoteHost(1, link, rpcs);
        var roundObject = new GameObject("StartOfRound", typeof(NetworkObject));
        roundObject.GetComponent<NetworkObject>().Spawn();
        round = roundObject.AddComponent<StartOfRound>();
        roundObject.AddComponent<RoundManager>();
        roundObject.AddComponent<TimeOfDay>();
        round.currentLevel = Level(CompanyScene);
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.allItemsList.itemsList.AddRange(new[] { Item("Large axle", true, 20, 50), Item("Brass bell", true, 30, 60), Item("Flashlight", false, 0, 0), Item("Boombox", true, 40, 80) });
        round.allItemsList.itemsList[2].requiresBattery = true;
        var ship = new GameObject("Ship floor", typeof(BoxCollider));
        ship.transform.position = new Vector3(0f, -0.5f, 0f);
        ship.GetComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
        var hud = new GameObject("HUD").AddComponent<HUDManager>();
        hud.utilitySlotKeyText = new GameObject("UtilitySlotKey", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        hud.utilitySlotKeyText.transform.SetParent(hud.transform, false);
        for (int slot = 0; slot < 4; slot++)
        {
            hud.itemSlotIconFrames[slot] = new GameObject("Item slot " + (slot + 1), typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
            hud.itemSlotIconFrames[slot].transform.SetParent(hud.transform, false);
            hud.itemSlotIconFrames[slot].rectTransform.anchoredPosition = new Vector2(-76.5f + 51f * slot, -200f);
            hud.itemSlotIcons[slot] = new GameObject("Item slot icon", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
            hud.itemSlotIcons[slot].transform.SetParent(hud.itemSlotIconFrames[slot].transform, false);
        }
        round.playerRagdolls.Add(GameObject.Prefab(Suit("PlayerRagdoll").gameObject));
        var game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        round.allPlayerScripts = new[] { Player(0, "Player 1", new Vector3(0f, 0.5f, 0f)), Player(1, "Player 2", new Vector3(2f, 0.5f, 0f)) };
        LocalPlayer = round.allPlayerScripts[network.LocalClientId];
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
        player.gameplayCamera.gameObject.AddComponent<HDAdditionalCameraData>();
        player.thisPlayerModel = Suit(name + " body");
        player.thisPlayerModel.transform.SetParent(body.transform, false);
        player.playerBodyAnimator = player.thisPlayerModel.gameObject.AddComponent<Animator>();
        player.playerBodyAnimator.avatar = SuitRig.Humanoid;
        return player;
    }

    // The suit: a skinned renderer on its root, over a box of a body 1.8 m tall, and the rig's bones.
    static SkinnedMeshRenderer Suit(string name)
    {
        var suit = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        var mesh = new Mesh { name = "Suit" };
        mesh.vertices = Enumerable.Range(0, 8).Select(c => new Vector3((c & 1) == 0 ? -0.3f : 0.3f, (c & 2) == 0 ? 0f : 1.8f, (c & 4) == 0 ? -0.15f : 0.15f)).ToArray();
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        suit.sharedMesh = mesh;
        suit.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) };
        var bones = SuitRig.Build(suit.transform);
        suit.bones = bones.Values.ToArray();
        suit.rootBone = bones["spine"];
        return suit;
    }

    // One of the game's items, with its prefab: a NetworkObject and a GrabbableObject that points
    // back at the item.
    static Item Item(string name, bool scrap, int minValue, int maxValue)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.isScrap = scrap;
        item.minValue = minValue;
        item.maxValue = maxValue;
        item.verticalOffset = 0.1f;
        var prefab = new GameObject(name, typeof(NetworkObject), typeof(BoxCollider)) { layer = LayerMask.NameToLayer("Props") };
        prefab.GetComponent<BoxCollider>().size = new Vector3(0.4f, 0.2f, 0.4f);
        prefab.AddComponent<GrabbableObject>().itemProperties = item;
        item.spawnPrefab = GameObject.Prefab(prefab);
        return item;
    }

    // The server spawns an item where the level puts it.
    static GrabbableObject Spawn(Item item, Vector3 position, float charge = 1f)
    {
        var spawned = UnityEngine.Object.Instantiate(item.spawnPrefab, position + Vector3.up * item.verticalOffset, Quaternion.identity).GetComponent<GrabbableObject>();
        if (item.isScrap) spawned.SetScrapValue((item.minValue + item.maxValue) / 2);
        if (item.requiresBattery) spawned.insertedBattery = new Battery(false, charge);
        spawned.NetworkObject.Spawn();
        return spawned;
    }

    // What a moon's scene holds here: its floor, a wall with a ledge on top, smoke, an enemy some
    // metres from the entrance facing it, four pieces of loose scrap and a battery-powered item.
    void BuildMoon(Scene scene)
    {
        BuildFloor(scene);
        var wall = new GameObject("Wall", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("Colliders") };
        wall.transform.position = Entrance + new Vector3(7f, 1.5f, 0f);
        wall.GetComponent<BoxCollider>().size = new Vector3(3f, 3f, 8f);
        new GameObject("Smoke", typeof(ParticleSystem)).transform.position = Entrance + new Vector3(-8f, 1f, 8f);
        var enemy = new GameObject("Crawler", typeof(NetworkObject), typeof(BoxCollider), typeof(MeshFilter), typeof(MeshRenderer)) { layer = LayerMask.NameToLayer("Enemies") };
        enemy.transform.SetPositionAndRotation(Entrance + new Vector3(0f, 0f, 16f), Quaternion.Euler(0f, 180f, 0f));
        enemy.GetComponent<BoxCollider>().center = Vector3.up;
        enemy.GetComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        var shape = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        enemy.GetComponent<MeshFilter>().sharedMesh = shape.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.Destroy(shape);
        enemy.GetComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")), new Material(Shader.Find("HDRP/Lit")) };
        var crawler = enemy.AddComponent<CrawlerAI>();
        crawler.eye = new GameObject("Eye").transform;
        crawler.eye.SetParent(enemy.transform, false);
        crawler.eye.localPosition = new Vector3(0f, 1.6f, 0.4f);
        var contact = new GameObject("Collision", typeof(BoxCollider)) { layer = enemy.layer };
        contact.transform.SetParent(enemy.transform, false);
        contact.GetComponent<BoxCollider>().isTrigger = true;
        contact.GetComponent<BoxCollider>().center = Vector3.up;
        contact.GetComponent<BoxCollider>().size = new Vector3(1.4f, 2f, 1.4f);
        contact.AddComponent<EnemyAICollisionDetect>().mainScript = crawler;
        crawler.creatureAnimator = enemy.AddComponent<Animator>();
        crawler.agent = enemy.AddComponent<NavMeshAgent>();
        crawler.agent.destination = enemy.transform.position;
        enemy.GetComponent<NetworkObject>().Spawn();
        var items = round.allItemsList.itemsList;
        // The loose items are spawned by the host, and so on Player 2's side too.
        if (!network.IsServer) return;
        Spawn(items[0], Entrance + new Vector3(-2f, 0f, 1.5f));
        Spawn(items[1], Entrance + new Vector3(-6f, 0f, 5f));
        Spawn(items[2], Entrance + new Vector3(1.5f, 0f, 1f), 0.4f);
        Spawn(items[3], Entrance + new Vector3(-3f, 0f, -2f));
        Spawn(items[1], Entrance + new Vector3(3f, 0f, -2f));
    }

    // What a level's scene file would hold here: its floor.
    static void BuildFloor(Scene scene)
    {
        var floor = new GameObject("Floor", typeof(BoxCollider));
        floor.transform.position = new Vector3(0f, FloorY - 0.5f, 0f);
        floor.GetComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
    }

    // Both games run one frame each per frame; Player 2's asks the host's to run them. After each
    // frame each player's pose goes from its owner's side to the other, and each enemy's place
    // from the host's to Player 2's.
    public void Frames(int count)
    {
        if (!network.IsServer) { other("frames", count); return; }
        for (int i = 0; i < count; i++)
        {
            FrameLoop.Run();
            if (other == null) continue;
            other("frame", null);
            Pose(round.allPlayerScripts[1], (float[])other("pose", Pose(LocalPlayer)));
            other("enemies", UnityEngine.Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None).ToDictionary(enemy => enemy.NetworkObjectId, enemy => Place(enemy.transform)));
        }
    }

    // What the other game asks of this one through the link.
    object Call(string what, object value)
    {
        switch (what)
        {
            case "run": return Run((string)value);
            case "frame": FrameLoop.Run(); return null;
            case "frames": Frames((int)value); return null;
            case "pose": Pose(round.allPlayerScripts[0], (float[])value); return Pose(LocalPlayer);
            case "round": Round((string)value); return null;
            case "message":
                var message = (object[])value;
                network.ReceiveFromLink((string)message[0], (ulong)message[1], (byte[])message[2]);
                return null;
            case "rpc":
                var rpc = (object[])value;
                network.ReceiveRpc((ulong)rpc[0], (string)rpc[1], (object[])rpc[2]);
                return null;
            case "enemies":
                foreach (var (id, where) in (Dictionary<ulong, float[]>)value)
                    if (network.SpawnManager.SpawnedObjects.TryGetValue(id, out var enemy)) enemy.transform.SetPositionAndRotation(Position(where), Turn(where, 3));
                return null;
            case "spawn":
                var spawn = (object[])value;
                var place = (float[])spawn[2];
                var prefab = round.allItemsList.itemsList.First(item => item.spawnPrefab.name == (string)spawn[0]).spawnPrefab;
                var copy = UnityEngine.Object.Instantiate(prefab, Position(place), Turn(place, 3)).GetComponent<GrabbableObject>();
                if (copy.itemProperties.isScrap) copy.SetScrapValue((int)spawn[3]);
                if ((float)spawn[4] >= 0f) copy.insertedBattery = new Battery(false, (float)spawn[4]);
                copy.NetworkObject.SpawnAs((ulong)spawn[1]);
                var scene = SceneManager.GetSceneByName((string)spawn[5]);
                if (scene.isLoaded) SceneManager.MoveGameObjectToScene(copy.gameObject, scene);
                return null;
            case "grab":
                var grab = (ulong[])value;
                Grab(round.allPlayerScripts[grab[0]], network.SpawnManager.SpawnedObjects[grab[1]].GetComponent<GrabbableObject>());
                return null;
            case "pay": CrewWallet.Payout(CrewWallet.Key(round.allPlayerScripts[1]), (long)value); return null;
            case "stop": Stop(); return null;
            default: throw new ArgumentException("No call " + what + ".");
        }
    }

    // An object's place and turn as plain numbers, for the link: x, y, z, then the turn's x, y, z, w.
    static float[] Place(Transform place) =>
        new[] { place.position.x, place.position.y, place.position.z, place.rotation.x, place.rotation.y, place.rotation.z, place.rotation.w };

    static Vector3 Position(float[] place) => new Vector3(place[0], place[1], place[2]);

    static Quaternion Turn(float[] place, int at) => new Quaternion(place[at], place[at + 1], place[at + 2], place[at + 3]);

    // A player's place, its turn and its camera's tilt, as the game's netcode keeps them in step.
    static float[] Pose(PlayerControllerB player)
    {
        Quaternion tilt = player.gameplayCamera.transform.localRotation;
        return Place(player.transform).Concat(new[] { tilt.x, tilt.y, tilt.z, tilt.w }).ToArray();
    }

    static void Pose(PlayerControllerB player, float[] pose)
    {
        player.transform.SetPositionAndRotation(Position(pose), Turn(pose, 3));
        player.gameplayCamera.transform.localRotation = Turn(pose, 7);
    }

    // What the host spawns from the game's item prefabs is spawned on Player 2's side too, under the
    // same id and in the scene of the same name.
    void SpawnOnClient(NetworkObject spawned)
    {
        if (other == null || !round.allItemsList.itemsList.Exists(item => item.spawnPrefab.name == spawned.name)) return;
        var item = spawned.GetComponent<GrabbableObject>();
        other("spawn", new object[] { spawned.name, spawned.NetworkObjectId, Place(spawned.transform), item.scrapValue, item.itemProperties.requiresBattery ? item.insertedBattery.charge : -1f, spawned.gameObject.scene.name });
    }

    static readonly string[] Help =
    {
        "help                  this list",
        "key <name>            press a key: f1, f2 (shop abilities), e, space, enter, 1, 2, escape, ctrl (crouch), g (drop)",
        "click                 press and release the left mouse button",
        "scroll <amount>       turn the mouse wheel for one frame (120 a notch)",
        "move <x> <z>          step the player by x and z metres",
        "walk <x> <z> <n>      hold the move input (right, forward) for n frames",
        "look <yaw> <pitch>    turn the player and its camera to these degrees with the mouse",
        "goto <name>           walk up to the object of that name, where the player fits and sees it, and face it",
        "interact <name>       use the trigger of that name",
        "triggers              list the triggers that can be used",
        "grab <name>           pick up an item of that name not yet held into the first empty slot (g drops it)",
        "damage <n> [cause]    the player is hurt (cause: unknown, mauling, gravity for a fall, ...)",
        "hit <name> [force]    the player hits the enemy of that name",
        "objects [text]        the names of the live objects (containing the text)",
        "inspect <name>        one object (or name/child/... below it): position, rotation, layer, active, its components' values",
        "frames <n>            run n frames (60 a second)",
        "land [scene]          the ship lands (at CompanyBuilding unless a moon's scene is named) with a new map seed",
        "leave                 the ship leaves, the moon's scene is unloaded, the dead revive and the day ends",
        "quota                 the profit quota is met",
        "deadline              the quota deadline passes with the quota met: a new quota begins",
        "fired                 the quota deadline passes with the quota not met: the save is reset",
        "sell <amount>         scrap sold at the desk pays the local player through the wallet mod",
        "death [cause]         the local player dies (cause as for damage)",
        "save                  the game saves",
        "reload <slot>         the game loads save slot 1, 2 or 3",
        "p2 <command>          a player command (keys, goto, walk, interact, grab, sell, damage ...) as Player 2, in its own game",
        "                      with its own copy of the plug-in; its printout has the p2 prefix. The round's commands",
        "                      (land, leave, quota, deadline, fired, reload) act on both games",
    };

    // Runs one command and the frame after it; false for an unknown command.
    public bool Run(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#')) return true;
        string rest = string.Join(' ', words.Skip(1));
        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        CauseOfDeath Cause(int index) => words.Length > index ? Enum.Parse<CauseOfDeath>(words[index], true) : CauseOfDeath.Unknown;
        int frames = 1;
        if (words[0] == "p2") return (bool)other("run", rest);
        // The round's commands act on both games, through the host's.
        if (!network.IsServer && words[0] is "land" or "leave" or "quota" or "deadline" or "fired" or "reload") return (bool)other("run", line);
        output.WriteLine("> " + line.Trim());
        switch (words[0])
        {
            case "help": foreach (string text in Help) output.WriteLine(text); return true;
            case "key": Key(rest).Press(); break;
            case "click": Mouse.current.leftButton.Press(); Frames(1); Mouse.current.leftButton.Release(); break;
            case "scroll": Mouse.current.scroll.Set(new Vector2(0f, Number(1))); Frames(1); Mouse.current.scroll.Set(Vector2.zero); frames = 0; break;
            case "move": LocalPlayer.TeleportPlayer(LocalPlayer.transform.position + new Vector3(Number(1), 0f, Number(2))); break;
            case "walk": LocalPlayer.moveInputVector = new Vector2(Number(1), Number(2)); Frames((int)Number(3)); LocalPlayer.moveInputVector = Vector2.zero; frames = 0; break;
            case "look": TurnWithMouse(Number(1), Number(2)); frames = 0; break;
            case "grab": Grab(LocalPlayer, UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).FirstOrDefault(i => i.name == rest && !i.isHeld) ?? Find(rest).GetComponent<GrabbableObject>()); break;
            case "damage":
                var cause = Cause(2);
                LocalPlayer.DamagePlayer((int)Number(1), true, true, cause, 0, cause == CauseOfDeath.Gravity);
                break;
            case "hit":
                var enemy = Find(words[1]).GetComponent<EnemyAI>();
                enemy.HitEnemyOnLocalClient(words.Length > 2 ? (int)Number(2) : 1, enemy.transform.position - LocalPlayer.transform.position, LocalPlayer, true);
                break;
            case "objects":
                foreach (string name in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.name).Where(n => n.Contains(rest, StringComparison.OrdinalIgnoreCase)).Distinct().OrderBy(n => n, StringComparer.Ordinal))
                    output.WriteLine("  " + name);
                return true;
            case "inspect": Inspect(Find(rest)); return true;
            case "goto": GoTo(Find(rest)); break;
            case "interact": Find(rest).GetComponent<InteractTrigger>().Interact(LocalPlayer.transform); break;
            case "triggers":
                foreach (var trigger in UnityEngine.Object.FindObjectsByType<InteractTrigger>(FindObjectsSortMode.None)) output.WriteLine("  " + trigger.name);
                return true;
            case "frames": frames = (int)Number(1); break;
            case "land": if (!round.shipHasLanded) Both($"land {(words.Length > 1 ? words[1] : CompanyScene)} {seeds.Next(1, 100000000)}"); break;
            case "leave": Both("leaving"); Frames(30); Both("left"); break;
            case "quota" or "deadline" or "fired": Both(words[0]); break;
            case "sell":
                if (network.IsServer) CrewWallet.Payout(CrewWallet.Key(LocalPlayer), (long)Number(1));
                else other("pay", (long)Number(1));
                break;
            case "death": LocalPlayer.KillPlayer(Vector3.zero, true, Cause(1)); break;
            case "save": GameNetworkManager.Instance.SaveGame(); break;
            case "reload": Both("reload " + (int)Number(1)); break;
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

    // An object by name, or by a path from a named object to one below it (name/child/...).
    static GameObject Find(string name)
    {
        string[] path = name.Split('/', 2);
        Transform found = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == path[0]);
        return (path.Length > 1 ? found?.Find(path[1]) : found)?.gameObject ?? throw new ArgumentException("No object named " + name + ".");
    }

    // The mouse moves for one frame, so the player's own look step turns it.
    void TurnWithMouse(float yaw, float pitch)
    {
        float turn = Mathf.DeltaAngle(LocalPlayer.transform.eulerAngles.y, yaw);
        float tilt = Mathf.DeltaAngle(pitch, LocalPlayer.gameplayCamera.transform.localEulerAngles.x);
        Mouse.current.delta.Set(new Vector2(turn, tilt));
        Frames(1);
        Mouse.current.delta.Set(Vector2.zero);
    }

    // The game's grab: the item goes into the first empty slot, the player holds it and owns it,
    // on both games.
    void Grab(PlayerControllerB player, GrabbableObject item)
    {
        int slot = player.FirstEmptyItemSlot();
        if (slot < 0 || !item.grabbable || item.isHeld) throw new ArgumentException("The player cannot grab " + item.name + ".");
        player.SwitchToItemSlot(slot, item);
        item.isHeld = true;
        item.playerHeldBy = player;
        item.parentObject = player.transform;
        item.transform.SetParent(player.transform, false);
        item.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
        item.NetworkObject.OwnerClientId = player.playerClientId;
        if (player == LocalPlayer) other?.Invoke("grab", new[] { player.playerClientId, item.NetworkObjectId });
    }

    // An object's place and state, and each component's public values of plain types.
    void Inspect(GameObject target)
    {
        var place = target.transform;
        output.WriteLine($"  {target.name}: position {place.position.ToString("F2")} rotation {place.eulerAngles.ToString("F1")} layer {target.layer} {(target.activeInHierarchy ? "active" : "inactive")}");
        foreach (var component in target.GetComponents<Component>().Where(c => !(c is Transform)))
        {
            var type = component.GetType();
            var values = type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(f => Plain(f.FieldType)).Select(f => (f.Name, Value: f.GetValue(component)))
                .Concat(type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Where(p => Plain(p.PropertyType) && p.CanRead && p.GetIndexParameters().Length == 0 && !Inherited.Contains(p.DeclaringType))
                    .Select(p => (p.Name, Value: TryRead(p, component))));
            output.WriteLine($"    {type.Name}: " + string.Join(", ", values.Select(v => $"{v.Name} {Format(v.Value)}")));
        }
    }

    static readonly Type[] Inherited = { typeof(UnityEngine.Object), typeof(Component), typeof(MonoBehaviour), typeof(NetworkBehaviour) };

    static bool Plain(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Quaternion) || type == typeof(Color);

    static object TryRead(System.Reflection.PropertyInfo property, object target)
    {
        try { return property.GetValue(target); }
        catch (System.Reflection.TargetInvocationException) { return "?"; }
    }

    static string Format(object value) => value switch
    {
        float number => number.ToString("0.###", CultureInfo.InvariantCulture),
        double number => number.ToString("0.###", CultureInfo.InvariantCulture),
        Vector3 vector => vector.ToString("F2"),
        null => "null",
        _ => value.ToString(),
    };

    void Look(float yaw, float pitch)
    {
        LocalPlayer.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        LocalPlayer.gameplayCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    // The player stops a metre short of the target and looks at it: on the side it came from, or,
    // where its body does not fit or its sight does not reach the target, the next side round.
    void GoTo(GameObject target)
    {
        Vector3 centre = target.transform.position, away = LocalPlayer.transform.position - centre;
        float start = away.x * away.x + away.z * away.z < 0.01f ? 180f : Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
        for (int side = 0; side < 16; side++)
        {
            float angle = (start + (side % 2 == 0 ? 1 : -1) * ((side + 1) / 2) * 22.5f) * Mathf.Deg2Rad;
            LocalPlayer.TeleportPlayer(new Vector3(centre.x + Mathf.Sin(angle), FloorY, centre.z + Mathf.Cos(angle)));
            Vector3 sight = centre - LocalPlayer.gameplayCamera.transform.position;
            Look(Mathf.Atan2(sight.x, sight.z) * Mathf.Rad2Deg, -Mathf.Atan2(sight.y, new Vector2(sight.x, sight.z).magnitude) * Mathf.Rad2Deg);
            Vector3 feet = LocalPlayer.transform.position;
            bool fits = !Physics.CheckCapsule(feet + Vector3.up * 0.6f, feet + Vector3.up * 1.5f, 0.45f, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            if (fits && Physics.Raycast(LocalPlayer.gameplayCamera.transform.position, sight, out RaycastHit hit, 3f, ~LayerMask.GetMask("Player"), QueryTriggerInteraction.Collide)
                && hit.transform.IsChildOf(target.transform)) return;
        }
        LocalPlayer.TeleportPlayer(new Vector3(centre.x + Mathf.Sin(start * Mathf.Deg2Rad), FloorY, centre.z + Mathf.Cos(start * Mathf.Deg2Rad)));
    }

    // A step of the round, taken by Player 2's game first (so that what its scene places takes its
    // ids before the host spawns more), then by the host's.
    void Both(string step)
    {
        other?.Invoke("round", step);
        Round(step);
    }

    void Round(string step)
    {
        string[] words = step.Split(' ');
        switch (words[0])
        {
            case "land": Land(words[1], int.Parse(words[2], CultureInfo.InvariantCulture)); break;
            case "leaving": round.shipIsLeaving = true; break;
            case "left": Left(); break;
            case "quota": TimeOfDay.Instance.quotaFulfilled = TimeOfDay.Instance.profitQuota; break;
            case "deadline": Deadline(true); break;
            case "fired": Deadline(false); break;
            case "reload":
                GameNetworkManager.Instance.saveFileNum = int.Parse(words[1], CultureInfo.InvariantCulture) - 1;
                GameNetworkManager.Instance.currentSaveFileName = "LCSaveFile" + words[1];
                break;
        }
    }

    // Each player stands apart from the other: Player 2 two metres behind.
    Vector3 Aside => Vector3.back * 2f * network.LocalClientId;

    void Land(string scene, int seed)
    {
        round.currentLevel = Level(scene);
        if (!SceneManager.GetSceneByName(scene).isLoaded)
        {
            SceneManager.Builders[scene] = scene == CompanyScene ? BuildFloor : BuildMoon;
            SceneManager.LoadScene(scene, LoadSceneMode.Additive);
        }
        LocalPlayer.TeleportPlayer(Entrance + Aside);
        round.randomMapSeed = seed;
        round.inShipPhase = false;
        round.shipHasLanded = true;
    }

    // After 30 frames of leaving: the moon's scene goes, and the ship is back in orbit with the
    // dead revived, as the game does at the end of a round.
    void Left()
    {
        SceneManager.UnloadScene(round.currentLevel.sceneName);
        LocalPlayer.TeleportPlayer(new Vector3(0f, 0.5f, 0f) + Aside);
        round.shipHasLanded = round.shipIsLeaving = false;
        round.inShipPhase = true;
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
        }
        round.PassTimeToNextDay();
    }

    // The quota deadline passes: met, a new quota begins; not met, the crew is fired and the game
    // resets its save.
    void Deadline(bool met)
    {
        var time = TimeOfDay.Instance;
        time.timesFulfilledQuota = met ? time.timesFulfilledQuota + 1 : 0;
        time.quotaFulfilled = 0;
        time.daysUntilDeadline = 3;
        if (!met) GameNetworkManager.Instance.ResetSavedGameValues();
    }

    // Prints what changed since the last print: hover tip, HUD tip, HUD texts and the IMGUI draws.
    void Show()
    {
        var held = LocalPlayer.currentlyHeldObjectServer;
        Print("player", $"{LocalPlayer.transform.position.ToString("F1")} health {LocalPlayer.health}{(LocalPlayer.isPlayerDead ? " dead" : "")}"
            + $" stamina {LocalPlayer.sprintMeter.ToString("0.00", CultureInfo.InvariantCulture)}"
            + (held ? $" holding {held.itemName}" + (held.itemProperties.requiresBattery ? $" charge {held.insertedBattery.charge.ToString("0.00", CultureInfo.InvariantCulture)}" : "") : ""));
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
        if (network.IsServer) other?.Invoke("stop", null);
        UnityEngine.Object.Destroy(Plugin.gameObject);
        Chainloader.PluginInfos.Clear();
        foreach (string scene in SceneManager.Builders.Keys) while (SceneManager.UnloadScene(scene)) { }
        foreach (var kept in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (!kept.parent) UnityEngine.Object.Destroy(kept.gameObject);
    }
}

// Player 2's game: the example's host part, the plug-in and the stand-ins loaded again in a load
// context of their own, so that their statics are its own; Harmony, the one real package, is
// shared and patches each copy's methods.
sealed class SecondGame : AssemblyLoadContext
{
    static readonly string[] Own = { "Stubs", "ZabkowySklep", "ZabkowySklep.Example" };

    SecondGame() : base("Player 2") { }

    // Harmony keeps its patches between calls by their module's version id and finds the module
    // again by it, so each copy gets a version id of its own.
    protected override Assembly Load(AssemblyName name)
    {
        if (!Own.Contains(name.Name)) return null;
        byte[] image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
        byte[] version;
        using (var reader = new System.Reflection.PortableExecutable.PEReader(new MemoryStream(image)))
        {
            var metadata = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(reader);
            version = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
        }
        byte[] own = Guid.NewGuid().ToByteArray();
        for (int at = 0; (at = image.AsSpan(at).IndexOf(version) is int found and >= 0 ? at + found : -1) >= 0; at += version.Length)
            own.CopyTo(image, at);
        return LoadFromStream(new MemoryStream(image));
    }

    public static Func<string, object, object> Join(TextWriter output, string folder, string[] mods, Func<string, object, object> host) =>
        (Func<string, object, object>)new SecondGame().LoadFromAssemblyName(typeof(Host).Assembly.GetName())
            .GetType(typeof(Host).FullName).GetMethod(nameof(Host.Join)).Invoke(null, new object[] { output, folder, mods, host });
}

// Writes each line after a prefix: Player 2's printout.
sealed class Prefixed : TextWriter
{
    readonly TextWriter inner;
    readonly string prefix;
    bool lineStart = true;

    public Prefixed(TextWriter inner, string prefix) { this.inner = inner; this.prefix = prefix; }

    public override System.Text.Encoding Encoding => inner.Encoding;

    public override void Write(char value)
    {
        if (lineStart) inner.Write(prefix);
        inner.Write(value);
        lineStart = value == '\n';
    }
}

public static class Program
{
    // Arguments: the other mods to present (polish, emotes, gym) and folder=<path> for the config
    // and saves (the example's own folder by default).
    public static int Main(string[] args)
    {
        string folder = args.Where(a => a.StartsWith("folder=", StringComparison.Ordinal)).Select(a => a.Substring(7)).LastOrDefault() ?? AppContext.BaseDirectory;
        var host = Host.Start(Console.Out, folder, args.Where(a => !a.StartsWith("folder=", StringComparison.Ordinal)).ToArray());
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
