/*
 * Holds the in-memory model of a recording: per-actor sample tracks, timed events, item,
 * inventory, spawn, voice, network and visual records, all gathered in RecordData next to a
 * serializable RecordManifest. Most types are plain containers. The logic covers derived values
 * (track spans, duration, sample totals), event labels, inventory comparison and two copy helpers.
 * SnapshotForJournal builds a new RecordData whose lists are fresh containers holding the same
 * element objects, with the manifest copied through RecordManifest.Clone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakRecord;

/// <summary>
/// One timestamped sample of an actor; Position and Velocity rebuild a new Vector3 from the stored
/// float components on each read.
/// </summary>
public struct CharacterSample
{
	public int TimeMs;

	public float Px;
	public float Py;
	public float Pz;

	public float Vx;
	public float Vy;
	public float Vz;

	public ushort Yaw;
	public ushort Pitch;

	public CharFlags Flags;
	public byte Segment;
	public byte Biome;

	public ushort Stamina;
	public ushort ExtraStamina;

	public byte PassOut;
	public byte DeathTimer;

	public sbyte CarrierIndex;
	public sbyte CarriedIndex;

	public byte SelectedSlot;
	public ushort ItemId;
	public byte ItemUses;

	public ushort InputFlags;
	public ushort MoveX;
	public ushort MoveY;

	public ushort SinceGrounded;
	public ushort InWater;
	public ushort ThrowCharge;

	public ushort DayTime;
	public byte DayCount;

	public byte Extra;

	public AfflictionFrame Afflictions;

	public Vector3 Position => new Vector3(Px, Py, Pz);

	public Vector3 Velocity => new Vector3(Vx, Vy, Vz);
}

/// <summary>
/// One actor's identity, appearance settings and list of samples; Count, StartTimeMs and EndTimeMs
/// are read straight off Samples.
/// </summary>
public sealed class ActorTrack
{
	public int Actor;

	public bool IsLocalOwner;

	public int ViewId;

	public string PlayerName = "";

	public string UserId = "";

	public Color Color = Color.white;

	/// <summary>
	/// Appearance indices start at byte.MaxValue rather than 0, so an index never set differs from
	/// one set to 0.
	/// </summary>
	public byte SkinIndex = byte.MaxValue;
	public byte EyesIndex = byte.MaxValue;
	public byte MouthIndex = byte.MaxValue;
	public byte AccessoryIndex = byte.MaxValue;
	public byte OutfitIndex = byte.MaxValue;
	public byte HatIndex = byte.MaxValue;
	public byte SashIndex = byte.MaxValue;
	public byte MedalIndex = byte.MaxValue;

	public string MeshName = "";

	public ushort VisibilityMask;

	public ushort ColorR;
	public ushort ColorG;
	public ushort ColorB;

	public readonly List<string> VisibleRenderers = new List<string>();

	public readonly List<CharacterSample> Samples = new List<CharacterSample>();

	public int Count => Samples.Count;

	/// <summary>
	/// Reads only the first sample (EndTimeMs only the last), so the span is right only while
	/// Samples are appended in time order; an empty track gives 0.
	/// </summary>
	public int StartTimeMs => (Samples.Count > 0) ? Samples[0].TimeMs : 0;

	public int EndTimeMs => (Samples.Count > 0) ? Samples[Samples.Count - 1].TimeMs : 0;
}

/// <summary>
/// Which of ItemId, Slot, Slot2, Value, TargetActor and Text matter depends on Type, as Describe
/// shows; Actor and TargetActor default to -1.
/// </summary>
public sealed class RecordEvent
{
	public int TimeMs;

	public sbyte Actor = -1;

	public RecordEventType Type;

	public ushort ItemId;

	public byte Slot;

	public byte Slot2;

	public ushort Value;

	public Vector3 Position;

	public Vector3 Velocity;

	public sbyte TargetActor = -1;

	public string Text = "";

	public Guid ItemGuid = Guid.Empty;

	/// <summary>
	/// Builds a Chinese display label by switching on Type and inserting only the fields that event
	/// uses, e.g. ItemConsumed with ItemId 12 and Value 3 gives "消耗物品 #12 (剩余 3)". Types without a
	/// case fall back to the enum name; a null or empty Text adds nothing for pickups, luggage and
	/// markers.
	/// </summary>
	public string Describe()
	{
		return Type switch
		{
			RecordEventType.ItemConsumed => $"消耗物品 #{ItemId} (剩余 {Value})", 
			RecordEventType.ItemUsedPrimary => $"使用物品 #{ItemId} [主]", 
			RecordEventType.ItemUsedSecondary => $"使用物品 #{ItemId} [副]", 
			RecordEventType.CarryStart => $"背起玩家 {TargetActor}", 
			RecordEventType.CarryDrop => $"放下玩家 {TargetActor}", 
			RecordEventType.PlayerDied => "死亡", 
			RecordEventType.PlayerRevived => "复活", 
			RecordEventType.PassedOut => "昏迷", 
			RecordEventType.WokeUp => "苏醒", 
			RecordEventType.CampfireLit => "点燃篝火", 
			RecordEventType.SegmentChanged => $"进入区域 {Value}", 
			RecordEventType.VoiceStart => "开始说话", 
			RecordEventType.VoiceStop => "停止说话", 
			RecordEventType.Ping => "标记", 
			RecordEventType.Achievement => $"达成成就 {Value}", 
			RecordEventType.Damage => $"受到伤害 {Value}", 
			RecordEventType.Warped => "被传送", 
			RecordEventType.DayChanged => $"天数 {Value}", 
			RecordEventType.BackpackStored => $"背包收纳 #{ItemId} -> {Slot2}", 
			RecordEventType.BackpackTaken => $"背包取出 #{ItemId} <- {Slot2}", 
			RecordEventType.ItemPickedUp => $"拾取 #{ItemId} {(string.IsNullOrEmpty(Text) ? "" : Text)}", 
			RecordEventType.ItemDropped => $"丢下 #{ItemId}", 
			RecordEventType.ItemThrown => $"投掷 #{ItemId}", 
			RecordEventType.LuggageOpened => "开启箱子 " + (string.IsNullOrEmpty(Text) ? "" : Text), 
			RecordEventType.ItemCooked => $"烹饪 #{ItemId} (第 {Value} 次)", 
			RecordEventType.ItemCookFailed => $"烤焦 / 毁掉 #{ItemId}", 
			RecordEventType.Marker => string.IsNullOrEmpty(Text) ? "标记" : ("标记: " + Text), 
			_ => Type.ToString(), 
		};
	}
}

public struct WorldItemState
{
	public int Slot;

	public Guid Guid;

	public ushort ItemId;

	public sbyte HolderActor;

	public byte HolderSlot;

	public float Px;
	public float Py;
	public float Pz;

	public float Yaw;
	public float Pitch;
	public float Roll;

	public byte Uses;

	public bool Active;

	public Vector3 Position => new Vector3(Px, Py, Pz);

	/// <summary>
	/// Quaternion.Euler takes (x, y, z), so Pitch is the x angle, Yaw the y angle and Roll the z
	/// angle.
	/// </summary>
	public Quaternion Rotation => Quaternion.Euler(Pitch, Yaw, Roll);
}

public sealed class WorldItemSnapshot
{
	public int TimeMs;

	public readonly List<WorldItemState> Items = new List<WorldItemState>();
}

/// <summary>
/// One actor's voice as signed 16-bit samples at SampleRate, which defaults to 16000 per second.
/// </summary>
public sealed class VoiceSegment
{
	public int Actor;

	public int StartMs;

	public int EndMs;

	public int SampleRate = 16000;

	public readonly List<short> Samples = new List<short>();

	/// <summary>
	/// Comes from the millisecond bounds, not from Samples; StartMs 1500 and EndMs 4000 give 2.5,
	/// and EndMs before StartMs gives 0.
	/// </summary>
	public float DurationSeconds => Mathf.Max(0f, (EndMs - StartMs) / 1000f);
}

/// <summary>
/// SenderActor and PlayerTargetActor default to -1 and Args to an empty array, while ArgsBlob
/// starts null.
/// </summary>
public sealed class RpcRecord
{
	public int TimeMs;

	public int ViewId;

	public int Prefix;

	public int Timestamp;

	public int SenderActor = -1;

	public int PlayerTargetActor = -1;

	public byte Target;

	public string Method = "";

	public RpcArg[] Args = Array.Empty<RpcArg>();

	public bool Local;

	public byte[] ArgsBlob;
}

public sealed class SyncRecord
{
	public int TimeMs;

	public int ViewId;

	public int SenderActor = -1;

	public byte[] PayloadBlob;
}

/// <summary>
/// Count reports Actors only; nothing here keeps Names and UserIds the same length as Actors.
/// </summary>
public sealed class ReplayRoster
{
	public int LocalActor = -1;

	public int MasterActor = -1;

	public readonly List<int> Actors = new List<int>();

	public readonly List<string> Names = new List<string>();

	public readonly List<string> UserIds = new List<string>();

	public string RoomName = "";

	public int Count => Actors.Count;
}

public sealed class RecordData
{
	public RecordManifest Manifest = new RecordManifest();

	/// <summary>
	/// NonSerialized, so serializers that honor the attribute leave the path out.
	/// </summary>
	[NonSerialized]
	public string SourcePath = "";

	public readonly List<ActorTrack> Tracks = new List<ActorTrack>();

	public readonly List<RecordEvent> Events = new List<RecordEvent>();

	public readonly List<WorldItemSnapshot> ItemSnapshots = new List<WorldItemSnapshot>();

	public readonly List<VoiceSegment> Voice = new List<VoiceSegment>();

	public readonly List<WitnessDigest> Digests = new List<WitnessDigest>();

	public readonly List<WorldSpawnRecord> Spawns = new List<WorldSpawnRecord>();

	public readonly List<InventorySnapshot> Inventories = new List<InventorySnapshot>();

	public readonly List<SkeletonSample> Skeletons = new List<SkeletonSample>();

	public readonly List<RpcRecord> Rpcs = new List<RpcRecord>();

	public readonly List<SyncRecord> Syncs = new List<SyncRecord>();

	public readonly List<NetEventRecord> NetEvents = new List<NetEventRecord>();

	public readonly List<LineSnapshot> Lines = new List<LineSnapshot>();

	public readonly List<VisualStateSample> Visuals = new List<VisualStateSample>();

	/// <summary>
	/// Sized to 15 entries at construction; SnapshotForJournal shares this same array with its
	/// copy.
	/// </summary>
	public ushort[] StatusCaps = new ushort[15];

	public ReplayRoster Roster;

	/// <summary>
	/// Takes the latest of track end times, event times and voice segment ends, then compares it
	/// with an estimate from the longest track's sample count and the frame rate. If it exceeds
	/// four times the estimate plus 60000 ms, the estimate plus 5000 ms is returned. At 20 fps a
	/// 1200-sample track estimates 60000 ms; a stray event at 400000 ms is above 300000, so the
	/// result is 65000.
	/// </summary>
	public int DurationMs
	{
		get
		{
			int latestMs = 0;
			foreach (ActorTrack track in Tracks)
			{
				if (track.EndTimeMs > latestMs)
				{
					latestMs = track.EndTimeMs;
				}
			}
			foreach (RecordEvent evt in Events)
			{
				if (evt.TimeMs > latestMs)
				{
					latestMs = evt.TimeMs;
				}
			}
			foreach (VoiceSegment voiceSegment in Voice)
			{
				if (voiceSegment.EndMs > latestMs)
				{
					latestMs = voiceSegment.EndMs;
				}
			}
			int longestTrackSamples = 0;
			foreach (ActorTrack track in Tracks)
			{
				if (track.Count > longestTrackSamples)
				{
					longestTrackSamples = track.Count;
				}
			}
			// The estimate is 0, turning the check off, when Manifest is null, frameRate is not
			// positive or no track has samples; the int cast truncates.
			int frameBasedMs = ((Manifest != null && Manifest.frameRate > 0f && longestTrackSamples > 0) ? (int)(longestTrackSamples * 1000f / Manifest.frameRate) : 0);
			if (frameBasedMs > 0 && latestMs > frameBasedMs * 4 + 60000)
			{
				latestMs = frameBasedMs + 5000;
			}
			return latestMs;
		}
	}

	public int SampleCount
	{
		get
		{
			int total = 0;
			foreach (ActorTrack track in Tracks)
			{
				total += track.Count;
			}
			return total;
		}
	}

	/// <summary>
	/// Returns a new RecordData with new lists holding the same element objects, so appends on one
	/// side don't show on the other but edits to a shared element do. Roster and StatusCaps are
	/// shared references, SourcePath stays empty, and a null Manifest becomes a fresh default one.
	/// </summary>
	public RecordData SnapshotForJournal()
	{
		RecordData copy = new RecordData
		{
			Manifest = ((Manifest == null) ? new RecordManifest() : Manifest.Clone())
		};
		copy.Tracks.AddRange(Tracks);
		copy.Events.AddRange(Events);
		copy.ItemSnapshots.AddRange(ItemSnapshots);
		copy.Voice.AddRange(Voice);
		copy.Digests.AddRange(Digests);
		copy.Spawns.AddRange(Spawns);
		copy.Inventories.AddRange(Inventories);
		copy.Skeletons.AddRange(Skeletons);
		copy.Rpcs.AddRange(Rpcs);
		copy.Syncs.AddRange(Syncs);
		copy.NetEvents.AddRange(NetEvents);
		copy.Lines.AddRange(Lines);
		copy.Visuals.AddRange(Visuals);
		copy.Roster = Roster;
		copy.StatusCaps = StatusCaps;
		return copy;
	}
}

public sealed class VisualStateSample
{
	public int TimeMs;

	public int Actor;

	public byte[] Active = Array.Empty<byte>();

	public string[] Paths;

	public byte[] Renderers = Array.Empty<byte>();
}

public sealed class LineSnapshot
{
	public int TimeMs;

	public Guid Guid;

	public Vector3[] Points = Array.Empty<Vector3>();
}

/// <summary>
/// InstantiationDataBlob starts null and CreatorActor defaults to -1; Removed and RemovedTimeMs
/// mark a later removal.
/// </summary>
public sealed class WorldSpawnRecord
{
	public int TimeMs;

	public byte Kind;

	public int Slot;

	public Guid Guid;

	public ushort ItemId;

	public int ViewId;

	public int Prefix;

	public byte[] InstantiationDataBlob;

	public string Name = "";

	public float Px;
	public float Py;
	public float Pz;

	public ushort Yaw;
	public ushort Pitch;
	public ushort Roll;

	public bool Removed;
	public int RemovedTimeMs;

	public int CreatorActor = -1;
}

/// <summary>
/// One actor's inventory at TimeMs as parallel arrays: SlotIds[i], ItemIds[i] and Uses[i] describe
/// the same slot.
/// </summary>
public sealed class InventorySnapshot
{
	public int TimeMs;

	public int Actor;

	public byte[] SlotIds = Array.Empty<byte>();

	public ushort[] ItemIds = Array.Empty<ushort>();

	public int[] Uses = Array.Empty<int>();

	public byte SelectedSlot = byte.MaxValue;

	public byte BackpackType;

	public ushort BackpackItemId;

	public ushort[] BackpackItemIds = Array.Empty<ushort>();

	public int[] BackpackUses = Array.Empty<int>();

	/// <summary>
	/// Counts ItemIds only and gives 0 when it is null; SameAs uses this to bound its loop.
	/// </summary>
	public int Count
	{
		get
		{
			if (ItemIds != null)
			{
				return ItemIds.Length;
			}
			return 0;
		}
	}

	/// <summary>
	/// Returns the array position of the first matching id, not the id, or -1; for SlotIds {0, 2,
	/// 5}, FindSlot(5) returns 2.
	/// </summary>
	public int FindSlot(byte slotId)
	{
		for (int i = 0; i < SlotIds.Length; i++)
		{
			if (SlotIds[i] == slotId)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Compares count, selected slot, backpack type and every index of SlotIds, ItemIds and Uses,
	/// but not BackpackItemId, BackpackItemIds or BackpackUses. A null other gives false; SlotIds
	/// and Uses must be at least Count long on both sides or indexing throws.
	/// </summary>
	public bool SameAs(InventorySnapshot other)
	{
		if (other == null || other.Count != Count || other.SelectedSlot != SelectedSlot || other.BackpackType != BackpackType)
		{
			return false;
		}
		for (int i = 0; i < Count; i++)
		{
			if (other.SlotIds[i] != SlotIds[i] || other.ItemIds[i] != ItemIds[i] || other.Uses[i] != Uses[i])
			{
				return false;
			}
		}
		return true;
	}
}

[Serializable]
public sealed class RecordManifest
{
	public string format = "PeakRecord";

	public int formatVersion = 1;

	public string modVersion = "0.3.2";

	public string gameVersion = "";

	public string sessionId = "";

	public int recordMode = 2;

	public string ownerName = "";

	public int ownerActor = -1;

	public string ownerUserId = "";

	public long startUnixMs;

	public int startServerTime;

	public int endServerTime;

	public int durationMs;

	/// <summary>
	/// DurationMs divides by this; 0 or less disables its frame-based check.
	/// </summary>
	public float frameRate = 20f;

	public int ascent;

	public int frameCount;

	public string sceneName = "";

	public int levelIndex = -1;

	public string biomeId = "";

	public string runSettings = "";

	public int voiceMode;

	public string compression = "Deflate";

	public string compressionMode = "Optimal";

	public string encryption = "AES-256-CBC + HMAC-SHA256";

	public string kdf = "PBKDF2-SHA256";

	public int kdfIterations;

	public string kdfSalt = "";

	public string iv = "";

	public string hmac = "";

	public string payloadSha256 = "";

	public int payloadSize;

	public bool encrypted;

	public bool merged;

	public int sourceCount = 1;

	public bool recovered;

	public int mapSeed = -1;

	public string mapBundleEntry = "";

	public string mapBundleSha256 = "";

	public long mapBundleSize;

	public string mapBundleName = "";

	public string mapSetHash = "";

	public string buildId = "";

	public string assemblyMvid = "";

	public string unityDataStamp = "";

	public string bepinexVersion = "";

	public bool optimized;

	public int optimizerVersion;

	public long optimizedAtUnixMs;

	public string[] mods = Array.Empty<string>();

	public string modStateJson = "";

	public string[] players = Array.Empty<string>();

	/// <summary>
	/// Checks only the format string, so a freshly constructed manifest passes since format starts
	/// with that text.
	/// </summary>
	public bool IsValid => format == "PeakRecord";

	/// <summary>
	/// Copies every field into a new manifest; the mods and players arrays are shared with the
	/// source rather than copied.
	/// </summary>
	public RecordManifest Clone()
	{
		return new RecordManifest
		{
			format = format,
			formatVersion = formatVersion,
			modVersion = modVersion,
			gameVersion = gameVersion,
			sessionId = sessionId,
			recordMode = recordMode,
			ownerName = ownerName,
			ownerActor = ownerActor,
			ownerUserId = ownerUserId,
			startUnixMs = startUnixMs,
			startServerTime = startServerTime,
			endServerTime = endServerTime,
			durationMs = durationMs,
			frameRate = frameRate,
			sceneName = sceneName,
			levelIndex = levelIndex,
			biomeId = biomeId,
			ascent = ascent,
			runSettings = runSettings,
			frameCount = frameCount,
			voiceMode = voiceMode,
			compression = compression,
			compressionMode = compressionMode,
			encryption = encryption,
			kdf = kdf,
			kdfIterations = kdfIterations,
			kdfSalt = kdfSalt,
			iv = iv,
			hmac = hmac,
			payloadSha256 = payloadSha256,
			payloadSize = payloadSize,
			encrypted = encrypted,
			merged = merged,
			sourceCount = sourceCount,
			recovered = recovered,
			mapSeed = mapSeed,
			mapBundleEntry = mapBundleEntry,
			mapBundleSha256 = mapBundleSha256,
			mapBundleSize = mapBundleSize,
			mapBundleName = mapBundleName,
			mapSetHash = mapSetHash,
			buildId = buildId,
			assemblyMvid = assemblyMvid,
			unityDataStamp = unityDataStamp,
			bepinexVersion = bepinexVersion,
			optimized = optimized,
			optimizerVersion = optimizerVersion,
			optimizedAtUnixMs = optimizedAtUnixMs,
			mods = mods,
			modStateJson = modStateJson,
			players = players
		};
	}
}
