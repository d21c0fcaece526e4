// Stand-in for the game's CharacterData (per-character state), CharacterInput (the local player's
// keys), CharacterSyncData and CharacterSyncer (the character's observation stream: the owner
// writes its state, remote copies read it and move towards it).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

public class CharacterData : MonoBehaviour
{
    public Vector2 lookValues;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector3 avarageVelocity;
    public Vector3 avarageLastFrameVelocity;
    public bool isSprinting;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isGrounded = true;
    public bool isCrouching;
    public bool isReaching;
    public bool isKicking;
    public bool isJumping;
    public bool chargingJump;
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isCarried;
    public bool zombified;
    public bool isBlind;
    public bool wearingSunscreen;
    public bool hasParachute;
    public bool launchedByCannon;
    public bool isScoutmaster;
    public bool isSkeleton;
    public bool usingEmoteWheel;
    public bool usingBackpackWheel;
    public bool shouldPetrify;
    public bool isInFog;
    public Rope heldRope;
    public Component heldVine;
    public Joint grabJoint;
    public Item currentItem;
    public Character carrier;
    public Character carriedPlayer;
    public string userID = "";
    public float currentStamina = 1f;
    public float extraStamina;
    public float passOutValue;
    public float deathTimer;
    public float sinceGrounded;
    public float inWater;
    public float petrifyAmount;
}

public class CharacterInput : MonoBehaviour
{
    public static InputAction action_pause = new InputAction("Pause", InputActionType.Button, "<Keyboard>/escape");

    public Vector2 movementInput;
    public Vector2 lookInput;
    public bool jumpIsPressed;
    public bool sprintIsPressed;
    public bool crouchIsPressed;
    public bool interactIsPressed;
    public bool dropIsPressed;
    public bool dropWasPressed;
    public bool usePrimaryIsPressed;
    public bool useSecondaryIsPressed;
    public bool pingWasPressed;
    public bool emoteIsPressed;
    public bool pushToTalkPressed;
    public bool scrollForwardIsPressed;
    public bool scrollBackwardIsPressed;
    public bool selectSlotForwardWasPressed;
    public bool selectSlotBackwardWasPressed;
    public bool unselectSlotWasPressed;
    public bool selectBackpackWasPressed;
    public bool pauseWasPressed;
    private Character _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    private void Update()
    {
        if (!_character.IsLocal) return;
        movementInput = new Vector2(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S));
        lookInput = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        jumpIsPressed = Input.GetKey(KeyCode.Space);
        sprintIsPressed = Input.GetKey(KeyCode.LeftShift);
        crouchIsPressed = Input.GetKey(KeyCode.LeftControl);
        interactIsPressed = Input.GetKey(KeyCode.E);
        dropIsPressed = Input.GetKey(KeyCode.Q);
        dropWasPressed = Input.GetKeyDown(KeyCode.Q);
        usePrimaryIsPressed = Input.GetMouseButton(0);
        useSecondaryIsPressed = Input.GetMouseButton(1);
        pingWasPressed = Input.GetMouseButtonDown(2);
        emoteIsPressed = Input.GetKey(KeyCode.R);
        pushToTalkPressed = Input.GetKey(KeyCode.T);
        scrollForwardIsPressed = scroll > 0f;
        scrollBackwardIsPressed = scroll < 0f;
        selectSlotForwardWasPressed = scroll > 0f;
        selectSlotBackwardWasPressed = scroll < 0f;
        unselectSlotWasPressed = Input.GetKeyDown(KeyCode.X);
        selectBackpackWasPressed = Input.GetKeyDown(KeyCode.B);
        pauseWasPressed = action_pause.WasPressedThisFrame() || Input.GetKeyDown(KeyCode.Escape);
    }

    private static float Axis(KeyCode positive, KeyCode negative)
    {
        return (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);
    }
}

public struct CharacterSyncData
{
    public Vector3 hipLocation;
    public Vector2 lookValues;
    public Vector2 movementInput;
    public bool isSprinting;
    public float sinceGrounded;
    public bool ropeClimbing;
    public float ropePercent;
    public Vector3 averageVelocity;
    public bool isClimbing;
    public bool isGrounded;
    public Vector3 groundNormal;
    public Vector3 groundPos;
    public Vector3 climbPos;
    public float stammina;
    public float extraStammina;
    public float petrify;
    public float spectateZoom;
    public float isChargingThrow;
}

public class CharacterSyncer : MonoBehaviourPun, IPunObservable
{
    protected Optionable<CharacterSyncData> RemoteValue = Optionable<CharacterSyncData>.None;
    private Character _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    private bool IsRemote => photonView == null || !photonView.IsMine;

    public void OnDataReceived(CharacterSyncData data)
    {
        RemoteValue = Optionable<CharacterSyncData>.Some(data);
    }

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            CharacterData d = _character.data;
            Bodypart hip = _character.GetBodypart(BodypartType.Hip);
            stream.SendNext(hip != null ? hip.Rig.position : transform.position);
            stream.SendNext(d.lookValues);
            stream.SendNext(_character.input.movementInput);
            stream.SendNext(d.isSprinting);
            stream.SendNext(d.sinceGrounded);
            stream.SendNext(d.isRopeClimbing);
            stream.SendNext(d.avarageVelocity);
            stream.SendNext(d.isClimbing);
            stream.SendNext(d.isGrounded);
            stream.SendNext(d.currentStamina);
            stream.SendNext(d.extraStamina);
            stream.SendNext(d.petrifyAmount);
            stream.SendNext(_character.refs.items.throwChargeLevel);
            return;
        }
        CharacterSyncData data = new CharacterSyncData();
        data.hipLocation = (Vector3)stream.ReceiveNext();
        data.lookValues = (Vector2)stream.ReceiveNext();
        data.movementInput = (Vector2)stream.ReceiveNext();
        data.isSprinting = (bool)stream.ReceiveNext();
        data.sinceGrounded = (float)stream.ReceiveNext();
        data.ropeClimbing = (bool)stream.ReceiveNext();
        data.averageVelocity = (Vector3)stream.ReceiveNext();
        data.isClimbing = (bool)stream.ReceiveNext();
        data.isGrounded = (bool)stream.ReceiveNext();
        data.stammina = (float)stream.ReceiveNext();
        data.extraStammina = (float)stream.ReceiveNext();
        data.petrify = (float)stream.ReceiveNext();
        data.isChargingThrow = (float)stream.ReceiveNext();
        data.groundNormal = Vector3.up;
        data.groundPos = data.hipLocation;
        data.climbPos = data.hipLocation;
        OnDataReceived(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsRemote || !RemoteValue.IsSome) return;
        CharacterSyncData remote = RemoteValue.Value;
        CharacterData d = _character.data;
        d.lookValues = remote.lookValues;
        d.isSprinting = remote.isSprinting;
        d.sinceGrounded = remote.sinceGrounded;
        d.isRopeClimbing = remote.ropeClimbing;
        d.isClimbing = remote.isClimbing;
        d.isGrounded = remote.isGrounded;
        d.currentStamina = remote.stammina;
        d.extraStamina = remote.extraStammina;
        d.petrifyAmount = remote.petrify;
        if (_character.input != null) _character.input.movementInput = remote.movementInput;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!IsRemote || !RemoteValue.IsSome) return;
        Bodypart hip = _character.GetBodypart(BodypartType.Hip);
        if (hip == null || hip.Rig == null) return;
        Vector3 gap = RemoteValue.Value.hipLocation - hip.Rig.position;
        float step = gap.sqrMagnitude > 16f ? 1f : Mathf.Clamp01(Time.fixedDeltaTime * 15f);
        _character.refs.ragdoll.MoveAllRigsInDirection(gap * step);
    }
}
