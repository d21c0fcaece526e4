// Stand-in for the game's interface classes (GUIManager and its HUD parts, pause and main menus,
// loading screen, localisation, fonts, interaction prompt), written from PeakRecord's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

/// <summary>The HUD: pause menu, spectating label, reticle, window state and notices.</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public Character character;
    public Canvas hudCanvas;
    public GameObject pauseMenu;
    public GameObject spectatingObject;
    public TextMeshProUGUI spectatingNameText;
    public TextMeshProUGUI interactName;
    public GameObject reticle;
    public GameObject quicksaveIcon;
    public Backpack backpack;
    public UI_PlayerNames playerNames;
    public bool windowBlockingInput;
    public bool windowShowingCursor;
    private float _quicksaveShownAt = -100f;

    public static bool InPauseMenu => instance != null && instance.pauseMenu != null && instance.pauseMenu.activeSelf;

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
        if (character == null) character = Character.localCharacter;
        UpdatePaused();
        UpdateWindowStatus();
        UpdateSpectate();
        UpdateReticle();
        if (quicksaveIcon != null) quicksaveIcon.SetActive(Time.time - _quicksaveShownAt < 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePaused()
    {
        if (pauseMenu == null || character == null || character.input == null || !character.input.pauseWasPressed) return;
        pauseMenu.SetActive(!pauseMenu.activeSelf);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWindowStatus()
    {
        windowBlockingInput = InPauseMenu;
        windowShowingCursor = InPauseMenu;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpectate()
    {
        Character watched = MainCameraMovement.specCharacter;
        bool spectating = watched != null && watched != Character.localCharacter;
        if (spectatingObject != null && spectatingObject.activeSelf != spectating) spectatingObject.SetActive(spectating);
        if (spectating && spectatingNameText != null) spectatingNameText.text = watched.characterName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateReticle()
    {
        if (reticle != null) reticle.SetActive(character != null && !InPauseMenu);
    }

    /// <summary>Shows the "saved" notice for a moment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Quicksave()
    {
        _quicksaveShownAt = Time.time;
    }

    public void OnInteractChange()
    {
        if (interactName == null) return;
        Interaction interaction = Interaction.instance;
        interactName.text = interaction != null && interaction.currentHovered != null ? interaction.currentHovered.name : "";
    }
}

/// <summary>The name tags over other players.</summary>
public class UI_PlayerNames : MonoBehaviour
{
    public struct NameTag
    {
        public Vector3 position;
        public bool visible;
        public int voiceLevel;
    }

    public readonly Dictionary<int, NameTag> names = new Dictionary<int, NameTag>();

    public void UpdateName(int index, Vector3 position, bool visible, int voiceLevel)
    {
        names[index] = new NameTag { position = position, visible = visible, voiceLevel = voiceLevel };
    }
}

/// <summary>Short notices in the corner of the screen.</summary>
public class UI_Notifications : MonoBehaviour
{
    public float lifetime = 4f;
    public readonly List<KeyValuePair<string, float>> notifications = new List<KeyValuePair<string, float>>();

    public void AddNotification(string text)
    {
        notifications.Add(new KeyValuePair<string, float>(text, Time.time));
    }

    private void Update()
    {
        notifications.RemoveAll(n => Time.time - n.Value > lifetime);
    }
}

/// <summary>What the local player would interact with: the nearest item or luggage in reach.</summary>
public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public Component currentHovered;
    public Component bestInteractable;
    public Character bestCharacter;
    public float reach = 2.5f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Character local = Character.localCharacter;
        Component best = null;
        if (local != null)
        {
            Vector3 center = local.Center;
            float bestDistance = reach;
            for (int i = 0; i < Item.ALL_ACTIVE_ITEMS.Count; i++)
            {
                Item item = Item.ALL_ACTIVE_ITEMS[i];
                if (item == null || item.itemState != ItemState.Ground) continue;
                float d = Vector3.Distance(center, item.transform.position);
                if (d < bestDistance) { bestDistance = d; best = item; }
            }
            for (int i = 0; i < Luggage.ALL_LUGGAGE.Count; i++)
            {
                Luggage luggage = Luggage.ALL_LUGGAGE[i];
                if (luggage == null || luggage.IsOpen) continue;
                float d = Vector3.Distance(center, luggage.transform.position);
                if (d < bestDistance) { bestDistance = d; best = luggage; }
            }
        }
        bestInteractable = best;
        if (currentHovered != best)
        {
            currentHovered = best;
            if (GUIManager.instance != null) GUIManager.instance.OnInteractChange();
        }
    }
}

/// <summary>The pause menu: opening it frees the cursor.</summary>
public class PauseMenuHandler : MonoBehaviour
{
    public InputActionReference backButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
}

public class PauseMenuMainPage : MonoBehaviour
{
    /// <summary>The pause menu's quit button: leaves the room and goes back to the title screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Quit()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.Disconnect();
        SceneManager.LoadScene("Title");
    }
}

public class MainMenu : MonoBehaviour
{
    public Button creditsButton;
}

public class MainMenuMainPage : MonoBehaviour
{
    public Button m_creditsButton;
}

/// <summary>Switches the main menu's pages; Escape goes back to the main page.</summary>
public class MainMenuPageHandler : MonoBehaviour
{
    public GameObject[] pages = new GameObject[0];
    public int currentPage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (currentPage != 0 && Input.GetKeyDown(KeyCode.Escape)) ShowPage(0);
    }

    public void ShowPage(int page)
    {
        currentPage = page;
        for (int i = 0; i < pages.Length; i++)
        {
            if (pages[i] != null) pages[i].SetActive(i == page);
        }
    }
}

/// <summary>Reacts to losing the Photon connection with the game's pop-up.</summary>
public class NetworkConnector : MonoBehaviourPunCallbacks
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDisconnected(DisconnectCause cause)
    {
        if (cause == DisconnectCause.DisconnectByClientLogic || cause == DisconnectCause.None) return;
        Zorro.UI.Modal.Modal.OpenModal("Disconnected", cause.ToString());
    }
}

public static class LoadingScreen
{
    public enum LoadingScreenType
    {
        Basic
    }
}

/// <summary>Shows the loading screen while the given processes run.</summary>
public class LoadingScreenHandler : RetrievableResourceSingleton<LoadingScreenHandler>
{
    public static bool loading;
    private static Coroutine _current;
    private static LoadingScreenHandler _running;

    public void Load(LoadingScreen.LoadingScreenType type, Action onDone, params IEnumerator[] processes)
    {
        KillCurrentLoadingScreen();
        loading = true;
        _running = this;
        _current = StartCoroutine(Run(onDone, processes));
    }

    private IEnumerator Run(Action onDone, IEnumerator[] processes)
    {
        for (int i = 0; processes != null && i < processes.Length; i++)
            yield return StartCoroutine(processes[i]);
        loading = false;
        _current = null;
        onDone?.Invoke();
    }

    /// <summary>Levels ship in the build here, so there is no level bundle to wait for.</summary>
    public IEnumerator EnsureBundleLoaded(string sceneName)
    {
        yield break;
    }

    public static void KillCurrentLoadingScreen()
    {
        if (_running != null && _current != null) _running.StopCoroutine(_current);
        _current = null;
        loading = false;
    }
}

/// <summary>A label that shows its key's text in the current language.</summary>
public class LocalizedText : MonoBehaviour
{
    public enum Language
    {
        English,
        French,
        Italian,
        German,
        Spanish,
        SpanishLatinAmerica,
        BrazilianPortuguese,
        Russian,
        Ukrainian,
        SimplifiedChinese,
        TraditionalChinese,
        Japanese,
        Korean,
        Polish,
        Turkish,
        ChineseTraditional = TraditionalChinese
    }

    public static Language CURRENT_LANGUAGE = Language.English;
    public static Dictionary<string, List<string>> mainTable = new Dictionary<string, List<string>>();

    public string index = "";

    public static string GetText(string key, bool printDebug)
    {
        if (key != null && mainTable.TryGetValue(key, out List<string> values))
        {
            int i = (int)CURRENT_LANGUAGE;
            if (i < values.Count && !string.IsNullOrEmpty(values[i])) return values[i];
            if (values.Count > 0) return values[0];
        }
        if (printDebug) Debug.LogWarning("No localized text for " + key);
        return key;
    }

    private void OnEnable()
    {
        TMP_Text label = GetComponent<TMP_Text>();
        if (label != null && !string.IsNullOrEmpty(index)) label.text = GetText(index, false);
    }
}

public class FontFallbackSwapper : MonoBehaviour
{
    public static FontFallbackSwapper instance;

    public TMP_FontAsset mainBaseFont;
    public TMP_FontAsset simplifiedChineseFont;
    public TMP_FontAsset traditionalChineseFont;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The game's root object: settings and services, alive for the whole session.</summary>
public class GameHandler : MonoBehaviour
{
    public static GameHandler Instance;

    private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();
    private static readonly List<Type> Statuses = new List<Type>();

    public Zorro.Settings.SettingsHandler SettingsHandler;

    private void Awake()
    {
        Instance = this;
        SettingsHandler = new Zorro.Settings.SettingsHandler();
        SettingsHandler.AddSetting(new VoiceVolumeSetting());
        SettingsHandler.AddSetting(new SFXVolumeSetting());
        SettingsHandler.AddSetting(new MouseSensitivitySetting());
        SettingsHandler.AddSetting(new MicrophoneSetting());
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public static T GetService<T>() where T : class, new()
    {
        if (!Services.TryGetValue(typeof(T), out object service))
        {
            service = new T();
            Services[typeof(T)] = service;
        }
        return (T)service;
    }

    public static void ClearStatus<T>() where T : GameStatus
    {
        Statuses.Remove(typeof(T));
    }

    internal static void Clear()
    {
        Services.Clear();
        Statuses.Clear();
        Instance = null;
    }
}

public abstract class GameStatus
{
}

public class IsDisconnectingForOfflineMode : GameStatus
{
}

public class VoiceVolumeSetting : Zorro.Settings.FloatSetting
{
    public VoiceVolumeSetting() : base(0.5f)
    {
    }
}

public class SFXVolumeSetting : Zorro.Settings.FloatSetting
{
    public SFXVolumeSetting() : base(0.5f)
    {
    }
}

public class MouseSensitivitySetting : Zorro.Settings.FloatSetting
{
    public MouseSensitivitySetting() : base(2f)
    {
    }
}

public class MicrophoneSetting : Zorro.Settings.Setting
{
    public struct MicrophoneInfo
    {
        public string id;
    }

    public MicrophoneInfo Value;
}
