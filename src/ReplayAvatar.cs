/*
 * Groups one actor's replay state in a sealed class of public fields with no methods, so the code
 * holding these objects does all the reading and updating.
 */
using System.Collections.Generic;
using BepInEx;
using Photon.Pun.UtilityScripts;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;
using DL_FreeCam = global::FreeCam;

namespace PeakRecord {
    public sealed class ReplayAvatar {
        public int Actor;
        public Character Character;
        public CharacterSyncer Syncer;
        public Dictionary<byte, Bodypart> Parts;
        public Dictionary<byte, Transform> Bones;
        public Transform[] BoneList;
        public GameObject BackpackVisual;
        public ushort BackpackId;
        /// <summary>
        /// Starts as an empty string, and Color starts as white, so both hold a usable value before
        /// any code assigns them.
        /// </summary>
        public string PlayerName = "";
        public Color Color = Color.white;
        public int SkeletonIndex;
        public Transform ProxyTransform;
        public Renderer ProxyRenderer;
        public TextMesh ProxyLabel;
        public LineRenderer Trail;
        public TrailRenderer NativeTrail;
        /// <summary>
        /// Both trail lists are readonly fields, so the list objects stay the same for the avatar's
        /// life and only their contents change.
        /// </summary>
        public readonly List<Vector3> TrailPoints = new List<Vector3>();
        public readonly List<int> TrailPointTimes = new List<int>();
        public float HeldOffsetTime;
        public float MaxHeldOffset;
        public int HoldSnaps;
        public AudioSource VoiceSource;
        public bool IsSimple;
        public bool Dead;
        public CharacterSample Current;
        public int SnapCount;
        public float LastDeviation;
        public Vector3 CurrentPosition = Vector3.zero;
        public int LastTrailMs = -1000;
        public bool SyncFed;
        public Renderer[] VisRenderers;
        /// <summary>
        /// Starts at -1, and LastMs starts at float.MaxValue, until code assigns them.
        /// </summary>
        public float FirstMs = -1f;
        public float LastMs = float.MaxValue;
        public bool Shown = true;
    }
}
