// Stand-in for the game's level and run classes (MapHandler and its segments, the map catalog,
// RunManager and run settings, campfires, luggage, pings, day/night), written from PeakRecord's
// callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum Segment : byte
{
    Shore,
    Forest,
    Snow,
    Volcano,
    Crater,
    Summit,
    Void
}

public enum BiomeType : byte
{
    Shore,
    Forest,
    Snow,
    Volcano,
    Summit,
    Void
}

[Serializable]
public class MapSegment
{
    public BiomeType biome;
    public GameObject segmentParent;
    public GameObject segmentCampfire;
}

/// <summary>The level: its segments (terrain parts with a campfire each) and the current one.</summary>
public class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public struct ItemSpawn
    {
        public string prefabName;
        public Vector3 position;
    }

    public MapSegment[] segments = new MapSegment[0];
    public int currentSegment;
    public List<ItemSpawn> initialItems = new List<ItemSpawn>();
    private Segment _segment;
    private bool _initialized;
    private bool hasSpawnedInitialSpawners;

    /// <summary>Level start: the first segment is shown; the master spawns the level's items on the next frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeMap()
    {
        MapHandler map = Instance;
        if (map == null) return;
        map.ShowSegment(Segment.Shore);
        map._initialized = true;
    }

    private void Update()
    {
        if (!_initialized || hasSpawnedInitialSpawners || !PhotonNetwork.IsMasterClient) return;
        hasSpawnedInitialSpawners = true;
        for (int i = 0; i < initialItems.Count; i++)
            PhotonNetwork.Instantiate("0_Items/" + initialItems[i].prefabName, initialItems[i].position, Quaternion.identity);
    }

    public static void JumpToSegmentLogic(Segment segment, HashSet<int> playersToTeleport, bool isTeleport, bool fromRpc)
    {
        if (Instance != null) Instance.ShowSegment(segment);
    }

    public static GameObject GetCampfireRoot(int segmentIndex)
    {
        MapHandler map = Instance;
        if (map == null || segmentIndex < 0 || segmentIndex >= map.segments.Length) return null;
        return map.segments[segmentIndex].segmentCampfire;
    }

    public Segment GetCurrentSegment()
    {
        return _segment;
    }

    public BiomeType GetCurrentBiome()
    {
        return currentSegment < segments.Length ? segments[currentSegment].biome : BiomeType.Shore;
    }

    private void ShowSegment(Segment segment)
    {
        _segment = segment;
        // Crater and Summit share the last terrain part before the void.
        currentSegment = segment >= Segment.Summit ? (int)segment - 1 : (int)segment;
        for (int i = 0; i < segments.Length; i++)
        {
            if (segments[i].segmentParent != null) segments[i].segmentParent.SetActive(i == currentSegment);
        }
    }
}

/// <summary>The level catalog the game bakes: one scene and biome id per level slot.</summary>
public class MapBaker : SingletonAsset<MapBaker>
{
    public string[] ScenePaths = new string[0];
    public string[] BiomeIDs = new string[0];

    public string GetLevel(int levelIndex)
    {
        if (levelIndex < 0 || levelIndex >= ScenePaths.Length) return null;
        return Path.GetFileNameWithoutExtension(ScenePaths[levelIndex]);
    }

    public string GetBiomeID(int levelIndex)
    {
        if (levelIndex < 0 || levelIndex >= BiomeIDs.Length) return null;
        return BiomeIDs[levelIndex];
    }
}

public class MapGenerator : MonoBehaviour
{
    public int seed;
}

public class LevelGeneration : MonoBehaviour
{
    public int seed;
    public bool updateLightmap;
}

/// <summary>Which level of the catalog this run plays.</summary>
public class NextLevelService
{
    public static int debugLevelIndexOffset;
    public int NextLevelIndexOrFallback;
}

public static class Ascents
{
    public static int currentAscent;
}

/// <summary>The run: started when the level begins, ended when the climb is over.</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager Instance;

    public bool runStarted;
    public bool gameEnded;
    public float timeSinceRunStarted;
    public int campfiresLitThisRun;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        if (runStarted && !gameEnded) timeSinceRunStarted += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun()
    {
        runStarted = true;
        gameEnded = false;
        timeSinceRunStarted = 0f;
        if (AchievementManager.Instance != null) AchievementManager.Instance.ResetRunBasedValues();
    }

    /// <summary>The climb is over: the save is dropped and every character gets the end of the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndGame()
    {
        if (gameEnded) return;
        gameEnded = true;
        Peak.Quicksave.DestroySaveData();
        if (AchievementManager.Instance != null)
            campfiresLitThisRun = AchievementManager.Instance.GetRunBasedInt(RUNBASEDVALUETYPE.CampfiresLit);
        if (!PhotonNetwork.IsMasterClient) return;
        for (int i = 0; i < Character.AllCharacters.Count; i++)
        {
            Character character = Character.AllCharacters[i];
            if (character != null && character.photonView != null)
                character.photonView.RPC("RPCEndGame", RpcTarget.All);
        }
    }
}

public static class RunSettings
{
    public enum SETTINGTYPE
    {
        Game_Mode,
        Hazards,
        Day_Length
    }

    private static readonly int[] Values = new int[3];

    public static bool IsCustomRun;

    public static int GetValue(SETTINGTYPE setting, bool fromDefaults)
    {
        return fromDefaults ? 0 : Values[(int)setting];
    }

    public static byte[] GetSerializedRunSettings()
    {
        byte[] bytes = new byte[1 + Values.Length * 4];
        bytes[0] = IsCustomRun ? (byte)1 : (byte)0;
        Buffer.BlockCopy(Values, 0, bytes, 1, Values.Length * 4);
        return bytes;
    }

    internal static void ApplySerialized(byte[] bytes)
    {
        IsCustomRun = bytes[0] != 0;
        Buffer.BlockCopy(bytes, 1, Values, 0, Math.Min(Values.Length * 4, bytes.Length - 1));
    }

    internal static void Clear()
    {
        Array.Clear(Values, 0, Values.Length);
        IsCustomRun = false;
    }
}

public static class GameUtils
{
    public static void ApplySerializedRunSettings(byte[] bytes)
    {
        RunSettings.ApplySerialized(bytes);
    }
}

public static class HelperFunctions
{
    /// <summary>Look values (x = yaw, y = pitch, degrees) as euler angles.</summary>
    public static Vector3 LookToEuler(Vector2 lookValues)
    {
        return new Vector3(-lookValues.y, lookValues.x, 0f);
    }
}

/// <summary>A campfire: lighting it closes the segment and cooks the food held near it.</summary>
public class Campfire : MonoBehaviourPun
{
    public enum FireState
    {
        Off,
        Lit,
        Spent
    }

    public FireState state;
    public Segment advanceToSegment;
    public float cookRadius = 3f;
    public float cookTime = 2f;

    public bool Lit => state == FireState.Lit;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc()
    {
        if (state == FireState.Lit) return;
        state = FireState.Lit;
        if (AchievementManager.Instance != null) AchievementManager.Instance.AddToRunBasedInt(RUNBASEDVALUETYPE.CampfiresLit, 1);
        MapHandler.JumpToSegmentLogic(advanceToSegment, new HashSet<int>(), false, true);
        if (PhotonNetwork.IsMasterClient)
        {
            Peak.Quicksave.SaveNow();
            if (GUIManager.instance != null) GUIManager.instance.Quicksave();
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Extinguish_Rpc()
    {
        state = FireState.Spent;
    }

    private void Update()
    {
        if (!Lit) return;
        for (int i = 0; i < Item.ALL_ACTIVE_ITEMS.Count; i++)
        {
            Item item = Item.ALL_ACTIVE_ITEMS[i];
            if (item == null || item.itemState != ItemState.Held || item.holderCharacter == null || !item.holderCharacter.IsLocal) continue;
            ItemCooking cooking = item.GetComponent<ItemCooking>();
            if (cooking == null || Vector3.Distance(item.transform.position, transform.position) > cookRadius) continue;
            cooking.cookProgress += Time.deltaTime;
            if (cooking.cookProgress >= cookTime) cooking.FinishCooking();
        }
    }
}

/// <summary>A suitcase on the mountain; opening it spawns its items.</summary>
public class Luggage : MonoBehaviourPun
{
    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();

    public string displayName = "Luggage";
    public string[] contents = new string[0];
    private bool _open;

    public bool IsOpen => _open;

    private void Awake()
    {
        ALL_LUGGAGE.Add(this);
    }

    private void OnDestroy()
    {
        ALL_LUGGAGE.Remove(this);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenLuggageRPC(bool spawnItems)
    {
        _open = true;
        if (!spawnItems || !PhotonNetwork.IsMasterClient) return;
        for (int i = 0; i < contents.Length; i++)
        {
            Vector3 position = transform.position + Vector3.up * 0.5f + transform.right * (i - (contents.Length - 1) * 0.5f) * 0.4f;
            PhotonNetwork.Instantiate("0_Items/" + contents[i], position, transform.rotation);
        }
    }
}

/// <summary>Lets a player point at a spot; everyone sees the ping marker there for a moment.</summary>
public class PointPinger : MonoBehaviourPun
{
    public Character character;
    public GameObject pointPrefab;
    public float pingLifetime = 2f;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceivePoint_Rpc(Vector3 point, Vector3 hitNormal)
    {
        if (pointPrefab == null) return;
        Quaternion rotation = hitNormal.sqrMagnitude > 0f ? Quaternion.LookRotation(hitNormal) : Quaternion.identity;
        GameObject ping = (GameObject)Instantiate((UnityEngine.Object)pointPrefab, point, rotation);
        ping.SetActive(true);
        PointPing marker = ping.GetComponentInChildren<PointPing>(true);
        if (marker != null && character != null) marker.owner = character;
        Destroy(ping, pingLifetime);
    }
}

public class PointPing : MonoBehaviour
{
    public MeshRenderer renderer;
    public Material material;
    public Character owner;
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;

    public int dayCount = 1;
    public float timeOfDay = 9f;
    public float dayLengthSeconds = 600f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        timeOfDay += Time.deltaTime * 24f / dayLengthSeconds;
        if (timeOfDay >= 24f)
        {
            timeOfDay -= 24f;
            dayCount++;
        }
    }

    public void setTimeOfDay(float time)
    {
        timeOfDay = Mathf.Repeat(time, 24f);
    }
}

public class WindChillZone : MonoBehaviour
{
    public static WindChillZone instance;

    public bool windActive;
    public float windIntensity;
    public bool localCharacterInsideBounds;
    public bool observedCharacterInsideBounds;

    public float StormProgress => windActive ? windIntensity : 0f;
}

public class RootsWind : MonoBehaviour
{
    public WindChillZone windZone;
}

public class Fog : MonoBehaviour
{
    public float fogHeight;
}

public class FogSphere : MonoBehaviour
{
    public float currentSize;
    public float ENABLE;
    public float REVEAL_AMOUNT;
    public Vector3 fogPoint;
}

public class CameraQuad : MonoBehaviour
{
}

/// <summary>Gives the status it emits to this client's own character while it is within range.</summary>
public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amountPerSecond = -0.05f;
    public float radius = 4f;

    private void Update()
    {
        Character local = Character.localCharacter;
        if (local == null || local.refs == null || local.refs.afflictions == null) return;
        if (Vector3.Distance(local.Center, transform.position) > radius) return;
        local.refs.afflictions.AddStatus(statusType, amountPerSecond * Time.deltaTime);
    }
}

public static class GlobalEvents
{
    public static Action<bool, Color> OnGemActivated;
}

public enum RUNBASEDVALUETYPE
{
    CampfiresLit
}

[Serializable]
public class RunBasedValueData
{
    public Dictionary<RUNBASEDVALUETYPE, int> runBasedInts = new Dictionary<RUNBASEDVALUETYPE, int>();
}

/// <summary>Achievement progress; the run-based counters exist once a run has started.</summary>
public class AchievementManager : MonoBehaviour
{
    public static AchievementManager Instance;

    public RunBasedValueData runBasedValueData;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void ResetRunBasedValues()
    {
        runBasedValueData = new RunBasedValueData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToRunBasedInt(RUNBASEDVALUETYPE type, int amount)
    {
        if (runBasedValueData == null) ResetRunBasedValues();
        runBasedValueData.runBasedInts.TryGetValue(type, out int value);
        runBasedValueData.runBasedInts[type] = value + amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRunBasedInt(RUNBASEDVALUETYPE type)
    {
        if (runBasedValueData == null) ResetRunBasedValues();
        runBasedValueData.runBasedInts.TryGetValue(type, out int value);
        return value;
    }
}

/// <summary>This client's camera.</summary>
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

[Serializable]
public class CustomizationOption
{
    public string name = "";
    public Color color = Color.white;
    public Texture2D texture;
    public Mesh fitMesh;
}

/// <summary>The catalog of looks a player can pick (skins, eyes, mouths, accessories, outfits).</summary>
public class Customization : Singleton<Customization>
{
    public CustomizationOption[] skins = new CustomizationOption[0];
    public CustomizationOption[] eyes = new CustomizationOption[0];
    public CustomizationOption[] mouths = new CustomizationOption[0];
    public CustomizationOption[] accessories = new CustomizationOption[0];
    public CustomizationOption[] fits = new CustomizationOption[0];
}

/// <summary>A character's landing sounds: the bigger the drop, the heavier the sound.</summary>
public class LandImpactAudio : MonoBehaviour
{
    public GameObject impactHeavy;
    public GameObject impactMedium;
    public GameObject impactSmall;
    private float _lastY;
    private float _fallSpeed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float y = transform.position.y;
        float speed = Time.deltaTime > 0f ? (_lastY - y) / Time.deltaTime : 0f;
        _lastY = y;
        if (speed < 0.5f && _fallSpeed > 3f)
        {
            GameObject impact = _fallSpeed > 12f ? impactHeavy : _fallSpeed > 6f ? impactMedium : impactSmall;
            if (impact != null)
            {
                impact.SetActive(false);
                impact.SetActive(true);
            }
        }
        _fallSpeed = speed;
    }
}

/// <summary>The wind sound of a falling character, louder the faster it falls.</summary>
public class FallAudio : MonoBehaviour
{
    public AudioSource au;
    private float _lastY;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float y = transform.position.y;
        float speed = Time.deltaTime > 0f ? (_lastY - y) / Time.deltaTime : 0f;
        _lastY = y;
        if (au != null) au.volume = Mathf.Clamp01((speed - 5f) / 20f);
    }
}

/// <summary>Shows the player name of a character the local camera looks at.</summary>
public class IsLookedAt : MonoBehaviour
{
    public CharacterInteractible characterInteractible;
    public Transform playerNamePos;
    public int index;
    public float maxDistance = 30f;

    private void Start()
    {
        characterInteractible = GetComponent<CharacterInteractible>();
        Character character = GetComponent<Character>();
        if (character != null && character.refs != null && character.refs.head != null) playerNamePos = character.refs.head.transform;
        if (playerNamePos == null) playerNamePos = transform;
        if (character != null && character.photonView != null) index = character.photonView.OwnerActorNr;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (GUIManager.instance == null || MainCamera.instance == null || playerNamePos == null) return;
        Transform cam = MainCamera.instance.transform;
        Vector3 toName = playerNamePos.position - cam.position;
        bool visible = toName.magnitude < maxDistance && Vector3.Angle(cam.forward, toName) < 10f
            && characterInteractible != null && characterInteractible.character != Character.localCharacter;
        GUIManager.instance.playerNames.UpdateName(index, playerNamePos.position, visible, 0);
    }
}

namespace Peak
{
    /// <summary>The game's save of a run in progress, written when a campfire is lit.</summary>
    public static class Quicksave
    {
        public static string SavePath => Path.Combine(Application.persistentDataPath, "quicksave.txt");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveNow()
        {
            MapHandler map = MapHandler.Instance;
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            File.WriteAllText(SavePath, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " "
                + (map != null ? map.GetCurrentSegment().ToString() : ""));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DestroySaveData()
        {
            if (File.Exists(SavePath)) File.Delete(SavePath);
        }
    }

    public class VoidBiome : MonoBehaviour
    {
        public static VoidBiome instance;

        public bool isActive;

        public static bool VoidBiomeActive => instance != null && instance.isActive;

        private void Awake()
        {
            instance = this;
        }
    }

    /// <summary>Now and then sends a ghost ball up the mountain.</summary>
    public class GhostBallSpawner : MonoBehaviour
    {
        public float interval = 30f;
        public int spawned;
        private float _timer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            _timer += Time.deltaTime;
            if (_timer < interval) return;
            _timer = 0f;
            ForceSpawnGhost();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ForceSpawnGhost()
        {
            GameObject ball = new GameObject("GhostBall");
            ball.transform.position = transform.position;
            Destroy(ball, 5f);
            spawned++;
        }
    }

    /// <summary>Turns its renderers off while they are far from the camera.</summary>
    public class GenericOptimizer : MonoBehaviour
    {
        public float maxDistance = 200f;
        private Renderer[] _renderers;

        private void Start()
        {
            _renderers = GetComponentsInChildren<Renderer>(true);
        }

        private void Update()
        {
            UpdateOptimization();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateOptimization()
        {
            if (MainCamera.instance == null || _renderers == null) return;
            bool near = Vector3.Distance(MainCamera.instance.transform.position, transform.position) <= maxDistance;
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] != null) _renderers[i].enabled = near;
            }
        }
    }

    /// <summary>Puts the rigidbodies of ground items far from every character to sleep.</summary>
    public class ItemOptimizationManager : MonoBehaviour
    {
        public float sleepDistance = 80f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            for (int i = 0; i < Item.ALL_ACTIVE_ITEMS.Count; i++)
            {
                Item item = Item.ALL_ACTIVE_ITEMS[i];
                if (item == null || item.rig == null || item.itemState != ItemState.Ground) continue;
                if (!IsNearCharacter(item.transform.position)) item.rig.Sleep();
            }
        }

        private bool IsNearCharacter(Vector3 position)
        {
            for (int i = 0; i < Character.AllCharacters.Count; i++)
            {
                Character character = Character.AllCharacters[i];
                if (character != null && Vector3.Distance(character.Center, position) <= sleepDistance) return true;
            }
            return false;
        }
    }
}
