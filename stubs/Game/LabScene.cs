// Stand-in for the game's lab scene. Engine scenes are not written, so the lab is built in code:
// LabScene.Register is a stand-in-only entry the host calls once; it makes the game's network
// prefabs and registers the "Lab" and "Menu" scenes, which SceneManager.LoadScene then builds.
using System;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

public static class LabScene
{
    public const string Name = "Lab";
    private static GameObject _flashlightPrefab;

    public static void Register()
    {
        if (_flashlightPrefab != null) return;
        SceneManager.Builders[Name] = Build;
        SceneManager.Builders["Menu"] = () => { };
        _flashlightPrefab = Prefab("PF_Item_Flashlight", 1, go =>
        {
            Item<Flashlight>(go, "Flashlight");
            Part(go, "Body", "FlashlightBody");
            var beam = new GameObject("Beam");
            beam.transform.SetParent(go.transform, false);
            beam.AddComponent<Light>().type = LightType.Spot;
        });
        Prefab("PF_Hat_Party", 2, go =>
        {
            Item<HatItem>(go, "Party Necklace");
            Part(go, "Necklace", "PartyNecklace");
        });
    }

    private static GameObject Prefab(string name, uint assetId, Action<GameObject> build)
    {
        var go = new GameObject(name) { isAsset = true };
        build(go);
        go.AddComponent<NetworkIdentity>();
        // Mirror fills prefabs through NetworkClient.RegisterPrefab, with an asset id taken from
        // the prefab asset; here each prefab goes in under an id given by hand, 1 for the
        // flashlight and 2 for the hat.
        NetworkClient.prefabs[assetId] = go;
        return go;
    }

    private static void Item<T>(GameObject go, string displayName) where T : HeldItem
    {
        T item = go.AddComponent<T>();
        item.DisplayNameField = displayName;
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        item.icon = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        item.icon.name = "Icon_" + go.name;
    }

    private static MeshRenderer Part(GameObject parent, string name, params string[] materials)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        var shared = new Material[materials.Length];
        for (int i = 0; i < materials.Length; i++)
            shared[i] = new Material(Shader.Find("Standard")) { name = materials[i] };
        renderer.sharedMaterials = shared;
        return renderer;
    }

    private static GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static void Build()
    {
        // The room: a floor with its top at y = 0 and four 30 m walls 25 m from the centre.
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        Box("WallEast", new Vector3(25.5f, 15f, 0f), new Vector3(1f, 30f, 52f));
        Box("WallWest", new Vector3(-25.5f, 15f, 0f), new Vector3(1f, 30f, 52f));
        Box("WallNorth", new Vector3(0f, 15f, 25.5f), new Vector3(52f, 30f, 1f));
        Box("WallSouth", new Vector3(0f, 15f, -25.5f), new Vector3(52f, 30f, 1f));

        GameObject egg = Box("Egg", Vector3.zero, new Vector3(12f, 12f, 12f));
        egg.GetComponent<BoxCollider>().center = new Vector3(0f, 6f, 0f);
        egg.AddComponent<EggMeshGenerator>();

        GameObject player = Child("Player", null, new Vector3(0f, 0f, -12f));
        player.AddComponent<PlayerController>();
        player.AddComponent<PlayerHatWearer>();

        // The event director and its events; its fields are set before it wakes.
        var directorObject = new GameObject("EventDirector");
        directorObject.SetActive(false);
        EventDirector director = directorObject.AddComponent<EventDirector>();
        TentacleEvent tentacles = Child("TentacleEvent", directorObject.transform, Vector3.zero).AddComponent<TentacleEvent>();
        PizzaPartyEvent party = Child("PizzaPartyEvent", directorObject.transform, Vector3.zero).AddComponent<PizzaPartyEvent>();
        GameObject table = Box("PartyTable", new Vector3(8f, 0f, -12f), new Vector3(1f, 0.8f, 2.15f));
        table.GetComponent<BoxCollider>().center = new Vector3(0f, 0.4f, 0f);
        Part(table, "TableTop", "PartyTableWood");
        var pizzaPoints = new PizzaPartyEvent.PizzaPlace[6];
        for (int i = 0; i < pizzaPoints.Length; i++)
            pizzaPoints[i].point = Child("PizzaSpawn" + i, table.transform, new Vector3(i % 2 == 0 ? -0.25f : 0.25f, 0.8f, -0.7f + 0.7f * (i / 2))).transform;
        Transform[] hatPoints =
        {
            Child("HatPoint0", table.transform, new Vector3(0f, 0.8f, -0.95f)).transform,
            Child("HatPoint1", table.transform, new Vector3(0f, 0.8f, 0.95f)).transform,
        };
        GameObject banner = Child("PartyBanner", null, new Vector3(8f, 3f, -14f));
        table.SetActive(false);
        banner.SetActive(false);
        party.Setup(new[] { table, banner }, pizzaPoints, hatPoints);
        director.SetEvents(new WorldEvent[] { tentacles, party });
        directorObject.SetActive(true);

        new GameObject("LabConsole").AddComponent<ConsoleApp>();
        new GameObject("NetworkManager").AddComponent<MyNetworkManager>();

        var settings = new GameObject("Settings").AddComponent<SettingsManager>();
        // Unity's AudioMixer has no public constructor: a mixer is an editor asset, and SetFloat
        // sets only parameters exposed in that asset. Here one is made with new and given its
        // values in code.
        var mixer = new AudioMixer { name = "GameMixer" };
        mixer.SetFloat("MusicVolume", -6f);
        mixer.SetFloat("MasterVolume", 0f);
        settings.SetMixer(mixer);

        var lights = new Light[4];
        for (int i = 0; i < lights.Length; i++)
            lights[i] = Child("RoomLight" + i, null, new Vector3(i < 2 ? -10f : 10f, 20f, i % 2 == 0 ? -10f : 10f)).AddComponent<Light>();
        new GameObject("PowerCut").AddComponent<PowerCutController>().SetLights(lights);

        BuildRadio();

        GameObject rig = Child("ScannerRig", null, new Vector3(0f, 14f, 0f));
        rig.AddComponent<ScannerRig>();
        GameObject arm = Child("ScannerArm", rig.transform, new Vector3(0f, -0.5f, 0f));
        GameObject lens = Child("Lens", arm.transform, new Vector3(0f, -0.3f, 0.3f));
        lens.transform.localRotation = Quaternion.Euler(30f, 0f, 0f);
        arm.AddComponent<ScannerArm>().Setup(lens.transform,
            Child("RotateMotor", arm.transform, Vector3.zero).AddComponent<BotMotorLoop>(),
            Child("LiftMotor", arm.transform, Vector3.zero).AddComponent<BotMotorLoop>());

        // Signs on the north wall: two in one half-metre cell, one alone, two more together.
        float[] signX = { -6f, -5.9f, 0f, 6f, 6.2f };
        for (int i = 0; i < signX.Length; i++)
            Part(Child("Sign" + i, null, new Vector3(signX[i], 4f, 24.8f)), "Panel", "EmissiveSign_Exit");

        // A golf cart whose roof bar has a flash-bulb material, and a placement ghost of it.
        var bulbShader = Shader.Create("Game/FlashBulb", "_Color", "_OnColor", "_Step", "_CycleSpeed");
        // The shader is made with Shader.Create, which Unity lacks. Unity's shaders are compiled
        // assets got with Shader.Find, with their properties declared in the shader source; here a
        // shader is built at run time from a name and its property names.
        var bulb = new Material(bulbShader) { name = "FlashBulb" };
        bulb.SetColor("_OnColor", new Color(1f, 0.8f, 0.2f));
        bulb.SetFloat("_Step", 0f);
        bulb.SetFloat("_CycleSpeed", 2f);
        foreach (string cartName in new[] { "GolfCart", "GolfCartPreview" })
        {
            GameObject cart = Child(cartName, null, new Vector3(-10f, 0f, cartName == "GolfCart" ? -5f : 5f));
            MeshRenderer roof = Part(cart, "RoofBar", "CartPaint");
            roof.sharedMaterials = new[] { roof.sharedMaterial, bulb };
            if (cartName != "GolfCart") cart.AddComponent<PlacementGhost>();
        }

        UnityEngine.Object.Instantiate(_flashlightPrefab, new Vector3(3f, 0.1f, -8f), Quaternion.identity);
    }

    private static void BuildRadio()
    {
        var go = new GameObject("Radio");
        go.transform.position = new Vector3(-6f, 1f, -10f);
        go.SetActive(false);
        go.AddComponent<AudioSource>();
        Radio radio = go.AddComponent<Radio>();
        var stations = new RadioStation[4];
        var buttons = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            stations[i] = new RadioStation
            {
                nameKey = "RADIO_" + (i + 1),
                volume = 1f,
                clip = AudioClip.Create("Station" + (i + 1), (120 + 30 * i) * 8000, 1, 8000, false),
            };
            buttons[i] = Child("Button" + i, go.transform, new Vector3(-0.15f + 0.1f * i, 0.2f, 0f));
        }
        radio.Setup(stations, buttons);
        go.SetActive(true);
    }
}
