// Stand-in for the game's per-character parts: CharacterMovement (walking from input, velocity),
// CharacterAnimations, CharacterStats, CharacterGrabbing, CharacterRagdoll (the body parts'
// rigidbodies), CharacterCarrying, CharacterInteractible and CharacterVoiceHandler.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class CharacterMovement : MonoBehaviour
{
    public float walkSpeed = 2.5f;
    public float sprintSpeed = 4.5f;
    public float lookSensitivity = 2f;
    private Character _character;
    private Vector3 _lastHip;
    private bool _hasLastHip;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        CharacterData d = _character.data;
        float dt = Time.deltaTime;
        if (_character.IsLocal && _character.input.enabled && !d.dead && !d.passedOut)
        {
            CharacterInput input = _character.input;
            d.lookValues.x += input.lookInput.x * lookSensitivity;
            d.lookValues.y = Mathf.Clamp(d.lookValues.y + input.lookInput.y * lookSensitivity, -85f, 85f);
            Vector3 flat = Quaternion.Euler(0f, d.lookValues.x, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, d.lookValues.x + 90f, 0f) * Vector3.forward;
            Vector3 wish = flat * input.movementInput.y + right * input.movementInput.x;
            d.isSprinting = input.sprintIsPressed && input.movementInput.y > 0f && d.currentStamina > 0f;
            d.isCrouching = input.crouchIsPressed;
            if (d.isSprinting) d.currentStamina = Mathf.Max(0f, d.currentStamina - dt * 0.1f);
            if (wish.sqrMagnitude > 0.0001f)
                _character.refs.ragdoll.MoveAllRigsInDirection(wish.normalized * (d.isSprinting ? sprintSpeed : walkSpeed) * dt);
        }
        d.sinceGrounded = d.isGrounded ? 0f : d.sinceGrounded + dt;
        Bodypart hip = _character.GetBodypart(BodypartType.Hip);
        if (hip == null || hip.Rig == null) return;
        Vector3 position = hip.Rig.position;
        if (_hasLastHip && dt > 0f)
        {
            d.avarageLastFrameVelocity = d.avarageVelocity;
            d.avarageVelocity = Vector3.Lerp(d.avarageVelocity, (position - _lastHip) / dt, 0.5f);
        }
        _lastHip = position;
        _hasLastHip = true;
    }
}

public class CharacterAnimations : MonoBehaviour
{
    private Character _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Animator animator = _character.refs.animator;
        if (animator == null) return;
        animator.SetFloat("Velocity", _character.data.avarageVelocity.magnitude);
        animator.SetBool("Sprinting", _character.data.isSprinting);
        animator.SetBool("Dead", _character.data.dead);
    }
}

public class CharacterStats : MonoBehaviour
{
    public float heightReached;
    private Character _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
        heightReached = float.MinValue;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        heightReached = Mathf.Max(heightReached, _character.Center.y);
    }
}

public class CharacterGrabbing : MonoBehaviour
{
    private Character _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!_character.IsLocal) return;
        _character.data.isReaching = _character.input.usePrimaryIsPressed && _character.data.currentItem == null && !_character.data.dead;
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public Character character;
    public List<Bodypart> partList = new List<Bodypart>();
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();

    private void Awake()
    {
        character = GetComponent<Character>();
        partList = new List<Bodypart>(GetComponentsInChildren<Bodypart>(true));
        partDict = new Dictionary<BodypartType, Bodypart>();
        foreach (Bodypart part in partList)
        {
            if (!partDict.ContainsKey(part.partType)) partDict[part.partType] = part;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!character.data.dead && !character.data.fullyPassedOut) return;
        foreach (Bodypart part in partList)
        {
            Rigidbody rig = part.Rig;
            if (rig != null && !rig.isKinematic) rig.linearVelocity = Vector3.Lerp(rig.linearVelocity, Vector3.zero, 0.1f);
        }
    }

    public void MoveAllRigsInDirection(Vector3 delta)
    {
        transform.position += delta;
    }

    public void HaltBodyVelocity(bool includeAngular)
    {
        foreach (Bodypart part in partList)
        {
            Rigidbody rig = part.Rig;
            if (rig == null) continue;
            rig.linearVelocity = Vector3.zero;
            if (includeAngular) rig.angularVelocity = Vector3.zero;
        }
    }

    public void ToggleKinematic(bool kinematic)
    {
        foreach (Bodypart part in partList)
        {
            if (part.Rig != null) part.Rig.isKinematic = kinematic;
        }
    }
}

public class CharacterCarrying : MonoBehaviour
{
    private Character _character;

    private void Awake()
    {
        _character = GetComponent<Character>();
    }

    [PunRPC]
    public void RPCA_StartCarry(PhotonView targetView)
    {
        Character target = targetView != null ? targetView.GetComponent<Character>() : null;
        if (target == null) return;
        _character.data.carriedPlayer = target;
        target.data.isCarried = true;
        target.data.carrier = _character;
    }

    private void LateUpdate()
    {
        Character carried = _character.data.carriedPlayer;
        if (carried == null || _character.refs.carryPosRef == null) return;
        Bodypart hip = carried.GetBodypart(BodypartType.Hip);
        if (hip != null) carried.refs.ragdoll.MoveAllRigsInDirection(_character.refs.carryPosRef.position - hip.transform.position);
    }
}

public class CharacterInteractible : MonoBehaviour
{
    public Character character;

    private void Awake()
    {
        character = GetComponentInParent<Character>();
    }
}

public class CharacterVoiceHandler : MonoBehaviour
{
    public Character m_character;
    public bool transmitting;
    public float volume = 1f;
    private volatile bool _heard;
    private float _lastHeardAt = -1f;
    private Photon.Voice.Unity.Recorder _recorder;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        _recorder = m_character != null ? m_character.GetComponent<Photon.Voice.Unity.Recorder>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_character == null) return;
        if (m_character.IsLocal)
        {
            transmitting = _recorder != null && _recorder.TransmitEnabled && _recorder.IsCurrentlyTransmitting;
            return;
        }
        if (_heard)
        {
            _heard = false;
            _lastHeardAt = Time.time;
        }
        transmitting = _lastHeardAt >= 0f && Time.time - _lastHeardAt < 0.3f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAudioFilterRead(float[] data, int channels)
    {
        float gain = volume;
        for (int i = 0; i < data.Length; i++)
        {
            data[i] *= gain;
            if (data[i] > 0.001f || data[i] < -0.001f) _heard = true;
        }
    }
}
