// Builds what the game's scene and prefabs would hold: the camera, the tunings, the prefab templates, the arena and
// the session object. The player and the tests both call Build.
using System;
using LabScavs;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

public static class Scene
{
    public static void Build()
    {
        // RoomDirectory.Awake frames the arena with the main camera, so the camera exists first.
        MainCamera();

        // One instance of each tuning, shared by the session, the room directory and the prefabs. Each
        // loads its file as it is created.
        PrototypeTuning movement = ScriptableObject.CreateInstance<PrototypeTuning>();
        CombatTuning combat = ScriptableObject.CreateInstance<CombatTuning>();
        RoomTuning rooms = ScriptableObject.CreateInstance<RoomTuning>();

        // Prefab templates are active objects under an inactive root: they never wake, and each
        // Instantiate gives a live clone.
        Transform prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        GameObject arrow = Template("Arrow", prefabs, typeof(NetworkObject), typeof(NetworkTransform), typeof(NetworkArrow));
        GameObject area = Template("Hunter area", prefabs, typeof(NetworkObject), typeof(NetworkHunterArea));
        GameObject hound = Template("Hound", prefabs, typeof(NetworkObject), typeof(NetworkTransform), typeof(CharacterController),
            typeof(NetworkControl), typeof(NetworkHound));
        GameObject goblin = Template("Goblin", prefabs, typeof(NetworkObject), typeof(NetworkTransform), typeof(CharacterController),
            typeof(NetworkControl), typeof(NetworkGoblin));
        GameObject dummy = Dummy(prefabs, combat);
        GameObject player = Player(prefabs, movement, combat, arrow, area, hound);
        GameObject room = Template("Room", prefabs, typeof(NetworkObject), typeof(NetworkRoom));
        room.GetComponent<NetworkRoom>().Configure(rooms);
        room.GetComponent<NetworkRoom>().ConfigureDungeon(goblin, dummy);
        GameObject arena = Arena();

        // The session object is built inactive, so every component and its settings are in place
        // before the first Awake.
        var session = new GameObject("Session");
        session.SetActive(false);
        var manager = session.AddComponent<NetworkManager>();
        manager.NetworkConfig = new NetworkConfig { NetworkTransport = session.AddComponent<UnityTransport>() };
        session.AddComponent<TrainingSession>().Configure(movement, combat);
        session.AddComponent<RoomDirectory>().Configure(rooms, room, player, dummy, arena);
        session.AddComponent<RoomScreen>();
        // The scene's probes: each stays idle unless its own switch is on the command line.
        session.AddComponent<LobbySmokeProbe>();
        session.AddComponent<NetworkSmokeProbe>();
        session.AddComponent<RoomSmokeProbe>();
        session.SetActive(true);

        // A server has no screen: its console shows each change of the session's status instead.
        if (Application.isBatchMode)
        {
            TrainingSession running = session.GetComponent<TrainingSession>();
            string shown = null;
            EngineHooks.AfterFrame += () =>
            {
                if (running == null || running.Status == shown) return;
                shown = running.Status;
                Console.WriteLine(shown);
            };
        }
    }

    // The movement playground's scene: the graybox, its framed camera and a player that LocalPlayerInput drives.
    public static void Graybox()
    {
        PrototypeTuning movement = ScriptableObject.CreateInstance<PrototypeTuning>();
        GrayboxLayout.Apply(Arena().transform, movement);
        ArenaFraming.Apply(MainCamera(), Vector3.zero, movement);
        var player = new GameObject("Player");
        player.SetActive(false);
        player.transform.position = movement.spawnPosition;
        player.AddComponent<CharacterController>();
        player.AddComponent<PlayerMotor>().Configure(movement, Visual(player));
        player.AddComponent<LocalPlayerInput>();
        player.SetActive(true);
    }

    static Camera MainCamera()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        camera.orthographic = true;
        return camera;
    }

    // The player's visual root with the graybox body that PlayerMotor.Configure sizes.
    static Transform Visual(GameObject player)
    {
        Transform visual = new GameObject("Visual").transform;
        visual.SetParent(player.transform, false);
        Shape(PrimitiveType.Capsule, "Graybox body", visual);
        return visual;
    }

    // Parented before its components are added, so none of them wakes.
    static GameObject Template(string name, Transform parent, params Type[] components)
    {
        var template = new GameObject(name);
        template.transform.SetParent(parent, false);
        foreach (Type type in components) template.AddComponent(type);
        return template;
    }

    // A primitive used only as a visual: its collider is switched off and removed.
    static GameObject Shape(PrimitiveType type, string name, Transform parent)
    {
        GameObject shape = GameObject.CreatePrimitive(type);
        shape.name = name;
        shape.transform.SetParent(parent, false);
        Collider collider = shape.GetComponent<Collider>();
        collider.enabled = false;
        UnityEngine.Object.Destroy(collider);
        return shape;
    }

    static GameObject Player(Transform prefabs, PrototypeTuning movement, CombatTuning combat, GameObject arrow,
        GameObject area, GameObject hound)
    {
        GameObject player = Template("Player", prefabs, typeof(NetworkObject), typeof(NetworkTransform), typeof(CharacterController),
            typeof(PlayerMotor), typeof(NetworkPlayer), typeof(RoomMember), typeof(NetworkSkills), typeof(NetworkControl));
        Transform visual = Visual(player);
        GameObject sword = new GameObject("Sword");
        sword.transform.SetParent(visual, false);
        GameObject bow = new GameObject("Bow");
        bow.transform.SetParent(visual, false);
        player.GetComponent<PlayerMotor>().Configure(movement, visual);
        player.GetComponent<NetworkPlayer>().Configure(combat, visual, sword, bow, arrow);
        NetworkSkills skills = player.GetComponent<NetworkSkills>();
        skills.ConfigureHunter(area, hound);
        // One projectile prefab serves as arrow and spear.
        skills.Configure(arrow);
        return player;
    }

    // Also the dungeon's practice dummy. The capsule collider is sized when it spawns; the body is
    // sized from the tuning here.
    static GameObject Dummy(Transform prefabs, CombatTuning combat)
    {
        GameObject dummy = Template("Training dummy", prefabs, typeof(NetworkObject), typeof(NetworkTransform),
            typeof(CapsuleCollider), typeof(NetworkControl), typeof(TrainingDummy));
        GameObject body = Shape(PrimitiveType.Capsule, "Body", dummy.transform);
        body.transform.localPosition = Vector3.up * combat.dummyBodyHeight * 0.5f;
        body.transform.localScale = new Vector3(combat.dummyBodyRadius * 2f, combat.dummyBodyHeight * 0.5f, combat.dummyBodyRadius * 2f);
        dummy.GetComponent<TrainingDummy>().Configure(combat, new[] { body.GetComponent<Renderer>() });
        return dummy;
    }

    // A live scene object: RoomDirectory lays out the named pieces from the movement tuning, and
    // each room copies it.
    static GameObject Arena()
    {
        var arena = new GameObject("Arena");
        foreach (string name in new[] { "Ground", "North wall", "South wall", "East wall", "West wall",
            "Central obstacle", "West obstacle", "East obstacle" })
        {
            GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            piece.name = name;
            piece.transform.SetParent(arena.transform, false);
        }
        return arena;
    }
}
