// Stand-in for the game's Character component (the player character: its static registry, its
// refs to the other character parts, ragdoll body parts and the end-of-game RPC).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    [Serializable]
    public class CharacterRefs
    {
        public CharacterCustomization customization;
        public CharacterAfflictions afflictions;
        public CharacterItems items;
        public CharacterRagdoll ragdoll;
        public CharacterBackpackHandler backpackHandler;
        public CharacterVoiceHandler voice;
        public HideTheBody hideTheBody;
        public Animator animator;
        public SkinnedMeshRenderer mainRenderer;
        public Bodypart hip;
        public Bodypart head;
        public Transform animationPositionTransform;
        public Transform animationHipTransform;
        public Transform animationItemTransform;
        public Transform carryPosRef;
    }

    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;

    public static Character observedCharacter
    {
        get { return MainCameraMovement.specCharacter != null ? MainCameraMovement.specCharacter : localCharacter; }
    }

    public CharacterRefs refs;
    public CharacterData data;
    public CharacterInput input;
    public bool isBot;
    public PlayerGhost Ghost;

    public Player player => photonView != null ? PlayerHandler.GetPlayer(photonView.Owner) : null;

    public string characterName => photonView != null && photonView.Owner != null ? photonView.Owner.NickName : gameObject.name;

    public bool IsLocal => photonView != null && photonView.IsMine;

    public Vector3 Center
    {
        get
        {
            List<Bodypart> parts = refs.ragdoll.partList;
            if (parts.Count == 0) return transform.position;
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < parts.Count; i++) sum += parts[i].transform.position;
            return sum / parts.Count;
        }
    }

    static Character()
    {
        StandInLoop.Resetting += () =>
        {
            AllCharacters.Clear();
            localCharacter = null;
        };
    }

    private void Awake()
    {
        data = GetComponent<CharacterData>();
        input = GetComponent<CharacterInput>();
        refs = new CharacterRefs();
        refs.customization = GetComponent<CharacterCustomization>();
        refs.afflictions = GetComponent<CharacterAfflictions>();
        refs.items = GetComponent<CharacterItems>();
        refs.ragdoll = GetComponent<CharacterRagdoll>();
        refs.backpackHandler = GetComponent<CharacterBackpackHandler>();
        refs.voice = GetComponentInChildren<CharacterVoiceHandler>(true);
        refs.hideTheBody = GetComponentInChildren<HideTheBody>(true);
        refs.animator = GetComponentInChildren<Animator>(true);
        CustomizationRefs customizationRefs = GetComponentInChildren<CustomizationRefs>(true);
        refs.mainRenderer = customizationRefs != null ? customizationRefs.mainRenderer : null;
        refs.animationPositionTransform = FindChild("AnimationPosition");
        refs.animationHipTransform = FindChild("AnimationHip");
        refs.animationItemTransform = FindChild("AnimationItem");
        refs.carryPosRef = FindChild("CarryPos");
        foreach (Bodypart part in GetComponentsInChildren<Bodypart>(true))
        {
            if (part.partType == BodypartType.Hip && refs.hip == null) refs.hip = part;
            if (part.partType == BodypartType.Head && refs.head == null) refs.head = part;
        }
        AllCharacters.Add(this);
        if (IsLocal && photonView.Owner != null && !isBot) localCharacter = this;
        PlayerHandler.RegisterCharacter(this);
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }

    private Transform FindChild(string childName)
    {
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            if (t.name == childName) return t;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Vector2 look = data.lookValues;
        data.lookDirection = Quaternion.Euler(-look.y, look.x, 0f) * Vector3.forward;
        data.lookDirection_Flat = Quaternion.Euler(0f, look.x, 0f) * Vector3.forward;
        data.currentStamina = Mathf.Min(data.currentStamina, GetMaxStamina());
        if (data.fullyPassedOut && !data.dead) data.deathTimer += Time.deltaTime;
        else if (!data.dead) data.deathTimer = 0f;
    }

    public Bodypart GetBodypart(BodypartType partType)
    {
        Bodypart part;
        return refs.ragdoll.partDict.TryGetValue(partType, out part) ? part : null;
    }

    public float GetMaxStamina()
    {
        return Mathf.Max(0f, 1f - refs.afflictions.statusSum);
    }

    public Vector3 GetCameraPos(float forwardOffset)
    {
        Vector3 head = refs.head != null ? refs.head.transform.position : Center + Vector3.up * 0.6f;
        return head + data.lookDirection_Flat * forwardOffset;
    }

    public Vector3 GetSpectatePosition()
    {
        return Center;
    }

    [PunRPC]
    public void RPCEndGame()
    {
        if (IsLocal) input.enabled = false;
    }
}

public enum BodypartType
{
    Hip,
    Mid,
    Torso,
    Head,
    Arm_L,
    Elbow_L,
    Hand_L,
    Arm_R,
    Elbow_R,
    Hand_R,
    Leg_L,
    Knee_L,
    Foot_L,
    Leg_R,
    Knee_R,
    Foot_R
}

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    private Rigidbody _rig;

    public Rigidbody Rig
    {
        get
        {
            if (_rig == null) _rig = GetComponent<Rigidbody>();
            return _rig;
        }
    }
}
