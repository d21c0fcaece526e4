// Stand-in for the game's appearance parts: CharacterCustomization (applies a player's chosen
// look), CustomizationRefs (the renderers it switches), CharacterCustomizationData,
// PersistentPlayerData + PersistentPlayerDataService (each player's look, by actor) and
// HideTheBody (first-person head hiding).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Zorro.Core;
using PhotonPlayer = Photon.Realtime.Player;

public class CustomizationRefs : MonoBehaviour
{
    public Renderer skirt;
    public Renderer shorts;
    public Renderer skirtShadow;
    public Renderer shortsShadow;
    public Renderer accessoryRenderer;
    public Renderer thirdEye;
    public Renderer sashRenderer;
    public Renderer medalRenderer;
    public Renderer blindRenderer;
    public Renderer chickenRenderer;
    public Renderer headShadow;
    public Renderer skeletonRenderer;
    public Renderer mouthRenderer;
    public SkinnedMeshRenderer mainRenderer;
    public SkinnedMeshRenderer mainRendererShadow;
    public Renderer[] playerHats;
    public Renderer[] PlayerRenderers;
    public Renderer[] EyeRenderers;
}

public class CharacterCustomizationData
{
    public int currentSkin;
    public int currentEyes;
    public int currentMouth;
    public int currentAccessory;
    public int currentOutfit;
    public int currentHat;
    public int currentSash;
    public int currentMedal;
}

public class PersistentPlayerData
{
    public CharacterCustomizationData customizationData = new CharacterCustomizationData();
}

public class PersistentPlayerDataService
{
    private readonly Dictionary<int, PersistentPlayerData> _playerData = new Dictionary<int, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerData(PhotonPlayer player)
    {
        PersistentPlayerData data;
        if (!_playerData.TryGetValue(player.ActorNumber, out data))
        {
            data = new PersistentPlayerData();
            _playerData[player.ActorNumber] = data;
        }
        return data;
    }

    public void SetPlayerData(PhotonPlayer player, PersistentPlayerData data)
    {
        _playerData[player.ActorNumber] = data;
        Character character = PlayerHandler.GetPlayerCharacter(player);
        if (character != null && character.refs != null && character.refs.customization != null)
            character.refs.customization.OnPlayerDataChange(data);
    }
}

public class CharacterCustomization : MonoBehaviour
{
    private static readonly Color[] DefaultSkins =
    {
        new Color(0.93f, 0.55f, 0.35f),
        new Color(0.35f, 0.6f, 0.95f),
        new Color(0.45f, 0.8f, 0.4f),
        new Color(0.9f, 0.8f, 0.35f)
    };

    public CustomizationRefs refs;
    public bool isDead;
    public bool isPassedOut;
    private Character _character;

    public Color PlayerColor { get; private set; } = DefaultSkins[0];

    private void Awake()
    {
        _character = GetComponent<Character>();
        refs = GetComponentInChildren<CustomizationRefs>(true);
        if (_character.photonView != null && _character.photonView.Owner != null)
            OnPlayerDataChange(GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(_character.photonView.Owner));
    }

    public void OnPlayerDataChange(PersistentPlayerData playerData)
    {
        CharacterCustomizationData look = playerData.customizationData;
        Customization catalog = Singleton<Customization>.Instance;
        Color skin = DefaultSkins[Mathf.Abs(look.currentSkin) % DefaultSkins.Length];
        if (catalog != null && catalog.skins != null && look.currentSkin >= 0 && look.currentSkin < catalog.skins.Length)
            skin = catalog.skins[look.currentSkin].color;
        PlayerColor = skin;
        if (refs == null) return;
        foreach (Renderer r in refs.PlayerRenderers) r.material.SetColor("_SkinColor", skin);
        for (int i = 0; i < refs.playerHats.Length; i++) refs.playerHats[i].gameObject.SetActive(i == look.currentHat);
        bool skirt = look.currentOutfit % 2 == 1;
        refs.skirt.gameObject.SetActive(skirt);
        refs.skirtShadow.gameObject.SetActive(skirt);
        refs.shorts.gameObject.SetActive(!skirt);
        refs.shortsShadow.gameObject.SetActive(!skirt);
        refs.sashRenderer.gameObject.SetActive(look.currentSash > 0);
        refs.medalRenderer.gameObject.SetActive(look.currentMedal > 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        CharacterData data = _character.data;
        isDead = data.dead;
        isPassedOut = data.passedOut;
        if (refs == null) return;
        SetActive(refs.blindRenderer, data.isBlind);
        SetActive(refs.skeletonRenderer, data.isSkeleton);
    }

    private static void SetActive(Renderer renderer, bool active)
    {
        if (renderer != null && renderer.gameObject.activeSelf != active) renderer.gameObject.SetActive(active);
    }
}

public class HideTheBody : MonoBehaviour
{
    private Character _character;
    private Renderer[] _headRenderers;

    private void Awake()
    {
        _character = GetComponentInParent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Refresh();
    }

    public void Refresh()
    {
        if (_character == null || _character.refs == null || _character.refs.head == null) return;
        if (_headRenderers == null) _headRenderers = _character.refs.head.GetComponentsInChildren<Renderer>(true);
        bool hide = Character.localCharacter == _character && !_character.data.dead;
        ShadowCastingMode mode = hide ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
        for (int i = 0; i < _headRenderers.Length; i++)
        {
            if (_headRenderers[i] != null) _headRenderers[i].shadowCastingMode = mode;
        }
    }
}
