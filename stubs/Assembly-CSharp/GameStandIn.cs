// Stand-in for what the game does at start (its prefabs and scene contents, which a real build
// ships as assets): Boot() builds the "Character", "Player" and "PlayerGhost" prefabs and
// registers them with Resources, and fills loaded scenes with the game's objects. The climb
// helpers below only call the game's own code (CharacterSpawner RPC, PhotonNetwork, ragdoll).
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using PhotonPlayer = Photon.Realtime.Player;

public static partial class GameStandIn
{
    public const int SpawnerViewId = 990;

    static partial void BootWorld();

    static partial void BuildWorld(Scene scene);

    static partial void DecorateCharacter(GameObject character);

    public static void Boot()
    {
        RegisterPrefab("Character", BuildCharacterPrefab());
        RegisterPrefab("Player", NewPrefab("Player", typeof(PhotonView), typeof(Player)));
        GameObject ghost = NewPrefab("PlayerGhost", typeof(PhotonView), typeof(PlayerGhost));
        AddRenderer<MeshRenderer>(ghost.transform, "GhostBody", Vector3.zero, null);
        RegisterPrefab("PlayerGhost", ghost);
        BootWorld();
        GameObject shaderParams = new GameObject("PlayerShaderParams");
        shaderParams.AddComponent<PlayerShaderParams>();
        Object.DontDestroyOnLoad(shaderParams);
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        BuildWorld(scene);
        MainCamera camera = Object.FindObjectOfType<MainCamera>();
        if (camera != null && camera.GetComponent<MainCameraMovement>() == null) camera.gameObject.AddComponent<MainCameraMovement>();
        if (scene.name != "Airport" && !scene.name.StartsWith("Level_")) return;
        GameObject spawner = new GameObject("CharacterSpawner");
        spawner.AddComponent<PhotonView>().ViewID = SpawnerViewId;
        spawner.AddComponent<CharacterSpawner>();
        new GameObject("ReconnectHandler").AddComponent<ReconnectHandler>();
        BuildStaminaBar();
    }

    /// <summary>Spawns this client's character the way the game does when a player enters the level.</summary>
    public static Character SpawnLocalCharacter(Vector3 position)
    {
        CharacterSpawner spawner = Object.FindObjectOfType<CharacterSpawner>();
        spawner.photonView.RPC("RPC_NewPlayerSpawn", RpcTarget.All, position, Quaternion.identity);
        return Character.localCharacter;
    }

    /// <summary>
    /// A remote player joins the room (AddPlayer) and its client's Player and Character instantiations
    /// arrive (views owned by that actor).
    /// </summary>
    public static Character SpawnRemoteCharacter(int actorNumber, string nickName, Vector3 position)
    {
        PhotonNetwork.CurrentRoom.AddPlayer(new PhotonPlayer(nickName, actorNumber, false, null));
        ReceiveInstantiate(actorNumber, "Player", Vector3.zero);
        return ReceiveInstantiate(actorNumber, "Character", position).GetComponent<Character>();
    }

    private static GameObject ReceiveInstantiate(int actorNumber, string prefabName, Vector3 position)
    {
        GameObject prefab = Resources.Load<GameObject>(prefabName);
        int[] viewIds = new int[prefab.GetComponentsInChildren<PhotonView>(true).Length];
        for (int i = 0; i < viewIds.Length; i++) viewIds[i] = PhotonNetwork.AllocateViewID(actorNumber);
        Hashtable content = new Hashtable();
        content[(byte)0] = prefabName;
        content[(byte)1] = position;
        content[(byte)2] = Quaternion.identity;
        content[(byte)4] = viewIds;
        content[(byte)6] = PhotonNetwork.ServerTimestamp;
        EventData received = new EventData { Code = 202 };
        received.Parameters[245] = content;
        received.Parameters[254] = actorNumber;
        PhotonNetwork.NetworkingClient.OnEvent(received);
        return PhotonView.Find(viewIds[0]).gameObject;
    }

    /// <summary>Moves the whole body so that its hip lands on hipPosition, facing the way it moved.</summary>
    public static void MoveCharacter(Character character, Vector3 hipPosition)
    {
        Vector3 delta = hipPosition - character.GetBodypart(BodypartType.Hip).Rig.position;
        if (delta.x * delta.x + delta.z * delta.z > 0.0001f)
            character.data.lookValues.x = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
        character.refs.ragdoll.MoveAllRigsInDirection(delta);
    }

    private static GameObject NewPrefab(string name, params System.Type[] components)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        foreach (System.Type type in components) go.AddComponent(type);
        return go;
    }

    private static void RegisterPrefab(string path, GameObject prefab)
    {
        Resources.Register(path, prefab);
        prefab.SetActive(true);
    }

    private static GameObject BuildCharacterPrefab()
    {
        GameObject root = NewPrefab("Character",
            typeof(PhotonView), typeof(Character), typeof(CharacterData), typeof(CharacterInput),
            typeof(CharacterMovement), typeof(CharacterAnimations), typeof(CharacterAfflictions),
            typeof(CharacterStats), typeof(CharacterSyncer), typeof(CharacterItems), typeof(CharacterGrabbing),
            typeof(CharacterCarrying), typeof(CharacterBackpackHandler), typeof(CharacterRagdoll),
            typeof(CharacterCustomization), typeof(CharacterInteractible), typeof(Photon.Voice.Unity.Recorder));
        root.GetComponent<PhotonView>().ObservedComponents = new List<Component> { root.GetComponent<CharacterSyncer>() };

        Transform scout = AddChild(root.transform, "Scout", Vector3.zero);
        scout.gameObject.AddComponent<Animator>();
        scout.gameObject.AddComponent<HideTheBody>();
        CustomizationRefs look = scout.gameObject.AddComponent<CustomizationRefs>();

        Transform armature = AddChild(scout, "Armature", Vector3.zero);
        Transform hip = AddPart(armature, "Hip", BodypartType.Hip, new Vector3(0f, 1f, 0f));
        Transform mid = AddPart(hip, "Mid", BodypartType.Mid, new Vector3(0f, 0.2f, 0f));
        Transform torso = AddPart(mid, "Torso", BodypartType.Torso, new Vector3(0f, 0.25f, 0f));
        Transform head = AddPart(torso, "Head", BodypartType.Head, new Vector3(0f, 0.35f, 0f));
        AddLimb(torso, BodypartType.Arm_L, BodypartType.Elbow_L, BodypartType.Hand_L, new Vector3(-0.25f, 0.15f, 0f), new Vector3(-0.25f, 0f, 0f));
        AddLimb(torso, BodypartType.Arm_R, BodypartType.Elbow_R, BodypartType.Hand_R, new Vector3(0.25f, 0.15f, 0f), new Vector3(0.25f, 0f, 0f));
        AddLimb(hip, BodypartType.Leg_L, BodypartType.Knee_L, BodypartType.Foot_L, new Vector3(-0.12f, -0.1f, 0f), new Vector3(0f, -0.42f, 0f));
        AddLimb(hip, BodypartType.Leg_R, BodypartType.Knee_R, BodypartType.Foot_R, new Vector3(0.12f, -0.1f, 0f), new Vector3(0f, -0.42f, 0f));
        AddChild(torso, "CarryPos", new Vector3(0f, 0.1f, -0.35f));

        Transform[] bones = System.Array.ConvertAll(armature.GetComponentsInChildren<Bodypart>(true), b => b.transform);
        Material skin = new Material(Shader.Find("Standard")) { name = "M_Player" };
        look.mainRenderer = AddSkinned(scout, "Body", bones, hip, skin);
        look.mainRendererShadow = AddSkinned(scout, "BodyShadow", bones, hip, skin);
        look.skirt = AddSkinned(scout, "Skirt", bones, hip, skin);
        look.skirtShadow = AddSkinned(scout, "SkirtShadow", bones, hip, skin);
        look.shorts = AddSkinned(scout, "Shorts", bones, hip, skin);
        look.shortsShadow = AddSkinned(scout, "ShortsShadow", bones, hip, skin);
        look.skeletonRenderer = AddSkinned(scout, "Skeleton", bones, hip, skin);
        look.headShadow = AddRenderer<MeshRenderer>(head, "HeadShadow", Vector3.zero, skin);
        look.mouthRenderer = AddRenderer<MeshRenderer>(head, "Mouth", new Vector3(0f, -0.08f, 0.12f), skin);
        look.accessoryRenderer = AddRenderer<MeshRenderer>(head, "Accessory", new Vector3(0f, 0.02f, 0.13f), skin);
        look.thirdEye = AddRenderer<MeshRenderer>(head, "ThirdEye", new Vector3(0f, 0.08f, 0.12f), skin);
        look.blindRenderer = AddRenderer<MeshRenderer>(head, "Blind", new Vector3(0f, 0.03f, 0.13f), skin);
        look.chickenRenderer = AddRenderer<MeshRenderer>(head, "Chicken", new Vector3(0f, 0.2f, 0f), skin);
        look.sashRenderer = AddRenderer<MeshRenderer>(torso, "Sash", new Vector3(0f, 0f, 0.1f), skin);
        look.medalRenderer = AddRenderer<MeshRenderer>(torso, "Medal", new Vector3(0.08f, 0.05f, 0.12f), skin);
        look.EyeRenderers = new Renderer[]
        {
            AddRenderer<MeshRenderer>(head, "Eye_L", new Vector3(-0.05f, 0.05f, 0.12f), skin),
            AddRenderer<MeshRenderer>(head, "Eye_R", new Vector3(0.05f, 0.05f, 0.12f), skin)
        };
        look.playerHats = new Renderer[5];
        for (int i = 0; i < look.playerHats.Length; i++)
            look.playerHats[i] = AddRenderer<MeshRenderer>(head, "Hat_" + i, new Vector3(0f, 0.2f, 0f), skin);
        look.PlayerRenderers = new Renderer[] { look.mainRenderer, look.mainRendererShadow };
        foreach (Renderer r in new[] { look.skirt, look.skirtShadow, look.skeletonRenderer, look.thirdEye, look.blindRenderer, look.chickenRenderer })
            r.gameObject.SetActive(false);
        for (int i = 1; i < look.playerHats.Length; i++) look.playerHats[i].gameObject.SetActive(false);

        Transform animationPosition = AddChild(root.transform, "AnimationPosition", Vector3.zero);
        AddChild(animationPosition, "AnimationHip", new Vector3(0f, 1f, 0f));
        AddChild(animationPosition, "AnimationItem", new Vector3(0.3f, 1.2f, 0.4f));
        Transform voice = AddChild(root.transform, "Voice", new Vector3(0f, 1.6f, 0f));
        voice.gameObject.AddComponent<AudioSource>();
        voice.gameObject.AddComponent<CharacterVoiceHandler>();
        DecorateCharacter(root);
        return root;
    }

    private static Transform AddChild(Transform parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    private static Transform AddPart(Transform parent, string name, BodypartType partType, Vector3 localPosition)
    {
        Transform part = AddChild(parent, name, localPosition);
        part.gameObject.AddComponent<Rigidbody>();
        part.gameObject.AddComponent<Bodypart>().partType = partType;
        return part;
    }

    private static void AddLimb(Transform parent, BodypartType upper, BodypartType middle, BodypartType end, Vector3 offset, Vector3 step)
    {
        Transform a = AddPart(parent, upper.ToString(), upper, offset);
        Transform b = AddPart(a, middle.ToString(), middle, step);
        AddPart(b, end.ToString(), end, step);
    }

    private static SkinnedMeshRenderer AddSkinned(Transform parent, string name, Transform[] bones, Transform rootBone, Material material)
    {
        SkinnedMeshRenderer renderer = AddRenderer<SkinnedMeshRenderer>(parent, name, Vector3.zero, material);
        renderer.sharedMesh = new Mesh { name = "Scout_" + name };
        renderer.bones = bones;
        renderer.rootBone = rootBone;
        return renderer;
    }

    private static T AddRenderer<T>(Transform parent, string name, Vector3 localPosition, Material material) where T : Renderer
    {
        T renderer = AddChild(parent, name, localPosition).gameObject.AddComponent<T>();
        if (material != null) renderer.sharedMaterial = material;
        return renderer;
    }

    private static void BuildStaminaBar()
    {
        GameObject go = new GameObject("StaminaBar", typeof(RectTransform));
        StaminaBar bar = go.AddComponent<StaminaBar>();
        bar.fullBar = NewBar(go.transform, "FullBar", 400f);
        bar.staminaBar = NewBar(go.transform, "Stamina", 400f);
        bar.extraBarStamina = NewBar(go.transform, "ExtraStamina", 0f);
        bar.afflictions = new BarAffliction[CharacterAfflictions.StatusCount];
        for (int i = 0; i < bar.afflictions.Length; i++)
        {
            RectTransform rtf = NewBar(go.transform, ((CharacterAfflictions.STATUSTYPE)i).ToString(), 0f);
            BarAffliction affliction = rtf.gameObject.AddComponent<BarAffliction>();
            affliction.afflictionType = (CharacterAfflictions.STATUSTYPE)i;
            affliction.isPetrify = affliction.afflictionType == CharacterAfflictions.STATUSTYPE.Stone;
            affliction.rtf = rtf;
            affliction.icon = new GameObject("Icon", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
            affliction.icon.transform.SetParent(rtf, false);
            bar.afflictions[i] = affliction;
        }
    }

    private static RectTransform NewBar(Transform parent, string name, float width)
    {
        RectTransform rtf = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rtf.SetParent(parent, false);
        rtf.sizeDelta = new Vector2(width, 20f);
        return rtf;
    }
}
