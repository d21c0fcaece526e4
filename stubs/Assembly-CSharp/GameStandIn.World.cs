// Stand-in for the game's world assets and scenes (what a real build ships as prefabs and scene
// contents): the item, ping and catalog assets, the objects the game keeps for the whole session,
// the parts of the Character prefab that belong to the world, and the contents of the "Title",
// "Airport" and "Level_N" scenes.
using System;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Object = UnityEngine.Object;

public static partial class GameStandIn
{
    public const ushort AppleItemID = 1;
    public const ushort BackpackItemID = 2;
    public const ushort RemedyItemID = 3;

    private static readonly string[] LevelBiomes = { "SFSV", "SFSC", "SFSV", "SFSC" };

    private static GameObject _pingPrefab;
    private static int _nextSceneViewId;

    static partial void BootWorld()
    {
        StandInLoop.Resetting -= ResetWorld;
        StandInLoop.Resetting += ResetWorld;
        RegisterItem(BuildApple());
        RegisterItem(BuildBackpack());
        RegisterItem(BuildRemedy());

        MapBaker baker = ScriptableObject.CreateInstance<MapBaker>();
        baker.name = "MapBaker";
        baker.ScenePaths = new string[LevelBiomes.Length];
        for (int i = 0; i < LevelBiomes.Length; i++) baker.ScenePaths[i] = "Assets/Scenes/Level_" + i + ".unity";
        baker.BiomeIDs = (string[])LevelBiomes.Clone();
        Resources.Register("MapBaker", baker);

        GameObject game = new GameObject("GameHandler");
        Object.DontDestroyOnLoad(game);
        game.AddComponent<GameHandler>();
        game.AddComponent<AchievementManager>();
        game.AddComponent<NetworkConnector>();
        game.AddComponent<FontFallbackSwapper>();
        Customization looks = game.AddComponent<Customization>();
        looks.skins = new[]
        {
            new CustomizationOption { name = "Skin0", color = new Color(0.95f, 0.75f, 0.6f) },
            new CustomizationOption { name = "Skin1", color = new Color(0.55f, 0.4f, 0.3f) },
            new CustomizationOption { name = "Skin2", color = new Color(0.4f, 0.6f, 0.9f) }
        };
        looks.eyes = new[] { new CustomizationOption { name = "Eyes0", texture = new Texture2D(8, 8) } };
        looks.mouths = new[] { new CustomizationOption { name = "Mouth0", texture = new Texture2D(8, 8) } };
        looks.accessories = new[] { new CustomizationOption { name = "Accessory0", texture = new Texture2D(8, 8) } };
        looks.fits = new[] { new CustomizationOption { name = "Fit0", fitMesh = new Mesh { name = "Scout_Fit0" } } };
    }

    static partial void DecorateCharacter(GameObject character)
    {
        PointPinger pinger = character.AddComponent<PointPinger>();
        pinger.pointPrefab = PingPrefab();
        character.AddComponent<IsLookedAt>();

        LandImpactAudio land = character.AddComponent<LandImpactAudio>();
        land.impactSmall = NewChild(character.transform, "ImpactSmall", Vector3.zero, false);
        land.impactMedium = NewChild(character.transform, "ImpactMedium", Vector3.zero, false);
        land.impactHeavy = NewChild(character.transform, "ImpactHeavy", Vector3.zero, false);
        foreach (GameObject impact in new[] { land.impactSmall, land.impactMedium, land.impactHeavy })
            impact.AddComponent<AudioSource>().playOnAwake = true;
        FallAudio fall = character.AddComponent<FallAudio>();
        fall.au = NewChild(character.transform, "FallWind", Vector3.zero, true).AddComponent<AudioSource>();

        GameObject onBack = NewChild(character.transform, "BackpackOnBack", new Vector3(0f, 1.3f, -0.3f), false);
        BackpackOnBackVisuals visuals = onBack.AddComponent<BackpackOnBackVisuals>();
        visuals.view = NewChild(onBack.transform, "BackpackModel", Vector3.zero, true);
        visuals.view.AddComponent<MeshRenderer>();
    }

    static partial void BuildWorld(Scene scene)
    {
        _nextSceneViewId = 1;
        if (scene.name == "Title")
        {
            BuildTitle();
            return;
        }
        bool level = scene.name.StartsWith("Level_", StringComparison.Ordinal);
        if (!level && scene.name != "Airport") return;
        BuildCameraAndHud();
        if (level) BuildLevel(scene.name);
    }

    private static void ResetWorld()
    {
        Item.ALL_ITEMS.Clear();
        Item.ALL_ACTIVE_ITEMS.Clear();
        Luggage.ALL_LUGGAGE.Clear();
        ItemDatabase.Clear();
        ItemInstanceDataHandler.Clear();
        GameHandler.Clear();
        RunSettings.Clear();
        LocalizedText.mainTable.Clear();
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        Singleton<MapHandler>.ClearInstance();
        Singleton<Customization>.ClearInstance();
        SingletonAsset<MapBaker>.ClearInstance();
        RetrievableResourceSingleton<LoadingScreenHandler>.ClearInstance();
        LoadingScreenHandler.loading = false;
        GlobalEvents.OnGemActivated = null;
        Ascents.currentAscent = 0;
        NextLevelService.debugLevelIndexOffset = 0;
        Zorro.UI.Modal.Modal.Open.Clear();
        GUIManager.instance = null;
        MainCamera.instance = null;
        Interaction.instance = null;
        RunManager.Instance = null;
        AchievementManager.Instance = null;
        DayNightManager.instance = null;
        FontFallbackSwapper.instance = null;
        WindChillZone.instance = null;
        Peak.VoidBiome.instance = null;
        _pingPrefab = null;
    }

    private static void BuildTitle()
    {
        GameObject canvas = NewUi("MainMenu", null);
        canvas.AddComponent<Canvas>();
        MainMenu menu = canvas.AddComponent<MainMenu>();
        MainMenuPageHandler pages = canvas.AddComponent<MainMenuPageHandler>();
        GameObject mainPage = NewUi("MainPage", canvas.transform);
        MainMenuMainPage page = mainPage.AddComponent<MainMenuMainPage>();
        pages.pages = new[] { mainPage };

        GameObject credits = NewUi("CreditsButton", mainPage.transform);
        credits.AddComponent<Image>();
        Button button = credits.AddComponent<Button>();
        GameObject label = NewUi("Text", credits.transform);
        label.AddComponent<TextMeshProUGUI>().text = "CREDITS";
        label.AddComponent<LocalizedText>().index = "CREDITS";
        menu.creditsButton = button;
        page.m_creditsButton = button;
    }

    private static void BuildCameraAndHud()
    {
        GameObject camera = new GameObject("MainCamera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<MainCamera>();
        camera.transform.position = new Vector3(0f, 2f, -4f);

        GameObject hud = NewUi("GUIManager", null);
        GUIManager gui = hud.AddComponent<GUIManager>();
        gui.hudCanvas = hud.AddComponent<Canvas>();
        gui.pauseMenu = NewUi("PauseMenu", hud.transform);
        gui.pauseMenu.SetActive(false);
        gui.pauseMenu.AddComponent<PauseMenuHandler>().backButton =
            InputActionReference.Create(new InputAction("Back", InputActionType.Button, "<Keyboard>/escape"));
        gui.pauseMenu.AddComponent<PauseMenuMainPage>();
        gui.spectatingObject = NewUi("Spectating", hud.transform);
        gui.spectatingNameText = NewUi("SpectatingName", gui.spectatingObject.transform).AddComponent<TextMeshProUGUI>();
        gui.spectatingObject.SetActive(false);
        gui.interactName = NewUi("InteractName", hud.transform).AddComponent<TextMeshProUGUI>();
        gui.reticle = NewUi("Reticle", hud.transform);
        gui.quicksaveIcon = NewUi("QuicksaveIcon", hud.transform);
        gui.playerNames = NewUi("PlayerNames", hud.transform).AddComponent<UI_PlayerNames>();
        NewUi("Notifications", hud.transform).AddComponent<UI_Notifications>();
        ItemDatabase.TryGetItem(BackpackItemID, out Item backpack);
        gui.backpack = backpack as Backpack;

        new GameObject("Interaction").AddComponent<Interaction>();
    }

    private static void BuildLevel(string sceneName)
    {
        int levelIndex;
        int.TryParse(sceneName.Substring("Level_".Length), out levelIndex);
        GameHandler.GetService<NextLevelService>().NextLevelIndexOrFallback = levelIndex;

        GameObject mapObject = new GameObject("Map");
        mapObject.AddComponent<LevelGeneration>().seed = 1000 + levelIndex;
        mapObject.AddComponent<MapGenerator>().seed = 1000 + levelIndex;
        MapHandler map = mapObject.AddComponent<MapHandler>();
        BiomeType[] biomes = { BiomeType.Shore, BiomeType.Forest, BiomeType.Snow, BiomeType.Volcano, BiomeType.Summit };
        map.segments = new MapSegment[biomes.Length];
        for (int i = 0; i < biomes.Length; i++)
        {
            GameObject part = NewChild(mapObject.transform, "Segment_" + biomes[i], new Vector3(0f, i * 50f, i * 100f), i == 0);
            NewChild(part.transform, "Terrain", Vector3.zero, true).AddComponent<MeshRenderer>();
            part.AddComponent<Peak.GenericOptimizer>();
            map.segments[i] = new MapSegment { biome = biomes[i], segmentParent = part };
        }

        GameObject campfireRoot = NewChild(mapObject.transform, "Campfire_Shore", new Vector3(0f, 0f, 12f), true);
        map.segments[0].segmentCampfire = campfireRoot;
        GameObject fire = NewChild(campfireRoot.transform, "Campfire", Vector3.zero, true);
        fire.AddComponent<PhotonView>().ViewID = _nextSceneViewId++;
        fire.AddComponent<Campfire>().advanceToSegment = Segment.Forest;
        fire.AddComponent<StatusEmitter>();

        GameObject luggageObject = new GameObject("Luggage");
        luggageObject.transform.position = new Vector3(0f, 0f, 6f);
        luggageObject.AddComponent<PhotonView>().ViewID = _nextSceneViewId++;
        Luggage luggage = luggageObject.AddComponent<Luggage>();
        luggage.contents = new[] { "Remedy" };

        map.initialItems.Add(new MapHandler.ItemSpawn { prefabName = "Apple", position = new Vector3(1.5f, 0.2f, 2f) });
        map.initialItems.Add(new MapHandler.ItemSpawn { prefabName = "Backpack", position = new Vector3(-1.5f, 0.2f, 2f) });

        GameObject run = new GameObject("RunManager");
        run.AddComponent<RunManager>();
        run.AddComponent<DayNightManager>();
        run.AddComponent<Peak.ItemOptimizationManager>();
        NewChild(run.transform, "GhostBallSpawner", new Vector3(0f, 0f, -20f), true).AddComponent<Peak.GhostBallSpawner>();
    }

    private static GameObject BuildApple()
    {
        GameObject go = NewItemTemplate("Apple");
        Item item = go.AddComponent<Item>();
        item.itemID = AppleItemID;
        item.UIData.itemName = "Apple";
        item.totalUses = 1;
        go.AddComponent<ItemCooking>();
        return go;
    }

    private static GameObject BuildRemedy()
    {
        GameObject go = NewItemTemplate("Remedy");
        Item item = go.AddComponent<Item>();
        item.itemID = RemedyItemID;
        item.UIData.itemName = "Remedy";
        item.totalUses = 2;
        go.AddComponent<Action_ApplyMassAffliction>().amount = -0.3f;
        return go;
    }

    private static GameObject BuildBackpack()
    {
        GameObject go = NewItemTemplate("Backpack");
        Backpack item = go.AddComponent<Backpack>();
        item.itemID = BackpackItemID;
        item.UIData.itemName = "Backpack";
        item.carryingIcon = new Texture2D(16, 16);
        GameObject straps = NewChild(go.transform, "Straps", new Vector3(0f, 0.3f, 0f), true);
        NewChild(straps.transform, "StrapEnd", new Vector3(0f, -0.3f, 0f), true);
        straps.AddComponent<DynamicBone>().m_Root = straps.transform;
        return go;
    }

    private static GameObject NewItemTemplate(string name)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        PhotonView view = go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>();
        view.ObservedComponents = new System.Collections.Generic.List<Component> { go.AddComponent<ItemPhysicsSyncer>() };
        NewChild(go.transform, "Model", Vector3.zero, true).AddComponent<MeshRenderer>();
        return go;
    }

    private static void RegisterItem(GameObject template)
    {
        Resources.Register("0_Items/" + template.name, template);
        ItemDatabase.Add(template.GetComponent<Item>());
    }

    private static GameObject PingPrefab()
    {
        if (_pingPrefab != null) return _pingPrefab;
        _pingPrefab = new GameObject("PointPing");
        _pingPrefab.SetActive(false);
        PointPing ping = _pingPrefab.AddComponent<PointPing>();
        ping.renderer = _pingPrefab.AddComponent<MeshRenderer>();
        ping.material = new Material(Shader.Find("Standard")) { name = "M_PointPing" };
        ping.renderer.sharedMaterial = ping.material;
        Resources.Register("PointPing", _pingPrefab);
        _pingPrefab.SetActive(true);
        return _pingPrefab;
    }

    private static GameObject NewChild(Transform parent, string name, Vector3 localPosition, bool active)
    {
        GameObject child = new GameObject(name);
        child.SetActive(active);
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    private static GameObject NewUi(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }
}
