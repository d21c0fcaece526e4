// Stand-in for the game's CharacterSpawner (spawns this client's Player and Character through
// PhotonNetwork.Instantiate when told to by RPC), ReconnectHandler (remembers where each actor's
// character was, for a rejoin) and Scoutmaster (the chasing non-player character).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class CharacterSpawner : MonoBehaviourPun
{
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_NewPlayerSpawn(Vector3 spawnPosition, Quaternion spawnRotation)
    {
        SpawnMyPlayerCharacter(spawnPosition, spawnRotation);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_MiniRunPlayerSpawn(Vector3 spawnPosition, Quaternion spawnRotation)
    {
        SpawnMyPlayerCharacter(spawnPosition, spawnRotation);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ReconnectingPlayerSpawn(Vector3 spawnPosition, Quaternion spawnRotation)
    {
        ReconnectHandler handler = ReconnectHandler.Instance;
        Vector3 position;
        if (handler != null && handler.TryGetLastPosition(PhotonNetwork.LocalPlayer.ActorNumber, out position)) spawnPosition = position;
        SpawnMyPlayerCharacter(spawnPosition, spawnRotation);
    }

    public Character SpawnMyPlayerCharacter(Vector3 spawnPosition, Quaternion spawnRotation)
    {
        Character existing = Character.localCharacter;
        if (existing != null) return existing;
        if (Player.localPlayer == null) PhotonNetwork.Instantiate("Player", Vector3.zero, Quaternion.identity);
        GameObject go = PhotonNetwork.Instantiate("Character", spawnPosition, spawnRotation);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class ReconnectHandler : MonoBehaviour
{
    public static ReconnectHandler Instance;
    private readonly Dictionary<int, Vector3> _lastPositions = new Dictionary<int, Vector3>();

    static ReconnectHandler()
    {
        StandInLoop.Resetting += () => Instance = null;
    }

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        List<Character> characters = Character.AllCharacters;
        for (int i = 0; i < characters.Count; i++)
        {
            Character c = characters[i];
            if (c == null || c.isBot || c.photonView == null || c.photonView.Owner == null) continue;
            _lastPositions[c.photonView.Owner.ActorNumber] = c.transform.position;
        }
    }

    public bool TryGetLastPosition(int actorNumber, out Vector3 position)
    {
        return _lastPositions.TryGetValue(actorNumber, out position);
    }
}

public class Scoutmaster : MonoBehaviour
{
    public static List<Scoutmaster> AllScoutmasters = new List<Scoutmaster>();
    public float chaseDistance = 40f;
    private Character _character;

    public Character currentTarget { get; private set; }

    static Scoutmaster()
    {
        StandInLoop.Resetting += () => AllScoutmasters.Clear();
    }

    private void Awake()
    {
        _character = GetComponent<Character>();
        AllScoutmasters.Add(this);
    }

    private void OnDestroy()
    {
        AllScoutmasters.Remove(this);
    }

    private void Update()
    {
        Vector3 from = _character != null ? _character.Center : transform.position;
        Character best = null;
        float bestDistance = chaseDistance;
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null || c == _character || c.isBot || c.data.dead) continue;
            float distance = Vector3.Distance(from, c.Center);
            if (distance < bestDistance)
            {
                best = c;
                bestDistance = distance;
            }
        }
        currentTarget = best;
    }
}
