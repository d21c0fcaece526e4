/*
 * Turns an in-memory recording into one binary file and back. Serialize encodes each part of the
 * record with its own Serialize helper, wraps every result as a chunk (type byte, stored length,
 * raw length, payload gzipped only when that makes it smaller) and puts them after a header of
 * magic, format version and chunk count. Deserialize walks the same header, inflates each chunk
 * and sends it to the matching Deserialize helper along with the file's version, so older files
 * can still be read through the version checks inside each helper. TryReadManifest uses the same
 * walk but stops at the manifest chunk. ComputeDigest is a separate hash over one character
 * sample.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using System.IO;
using System.IO.Compression;

namespace PeakRecord
{
    /// <summary>
    /// Stateless: every member is static and shares nothing between calls. Each
    /// SerializeX/DeserializeX pair must emit and consume exactly the same fields in the same
    /// order, because chunk bodies carry no field tags and a single extra or missing read shifts
    /// everything after it.
    /// </summary>
    public static class RecordFile
    {
        /// <summary>
        /// Written first in every file as a uint; Deserialize throws and TryReadManifest returns
        /// false when the first four bytes differ.
        /// </summary>
        public const uint Magic = 0x43524B50;
        /// <summary>
        /// Stamped into each file header. Readers accept this version and any lower one, and the
        /// per-chunk readers gate later fields on thresholds such as 2, 4, 7, 9, 15, 17, 21 and 22.
        /// Adding a field means raising this value and guarding the new read with a matching
        /// version check.
        /// </summary>
        public const byte FormatVersion = 23;

        /// <summary>
        /// Chunk type ids, written as the first byte of each chunk and matched in Deserialize.
        /// Files already written hold these numbers, so existing ids must keep their meaning, and a
        /// new chunk needs an unused id.
        /// </summary>
        public const byte ChunkTrack = 1;
        public const byte ChunkEvents = 2;
        public const byte ChunkWitness = 3;
        public const byte ChunkItems = 4;
        public const byte ChunkVoice = 5;
        public const byte ChunkManifest = 6;

        public const byte ChunkSpawns = 7;
        public const byte ChunkCaps = 8;
        public const byte ChunkInventory = 9;
        public const byte ChunkSkeleton = 10;
        public const byte ChunkRpc = 11;

        public const byte ChunkLines = 12;
        public const byte ChunkVisuals = 13;

        public const byte ChunkSyncs = 14;
        public const byte ChunkRoster = 15;
        public const byte ChunkNetEvents = 16;

        /// <summary>
        /// Builds the whole file in memory. Manifest and tracks are always emitted; every other
        /// section becomes a chunk only when it has content, so a reader that finds no chunk for a
        /// section keeps RecordData's default for it.
        /// </summary>
        public static byte[] Serialize(RecordData data)
        {
            // Each entry is a finished chunk (header plus stored bytes), so the final size can be
            // summed before copying.
            var chunks = new List<byte[]>();
            // The manifest is always the first chunk, so TryReadManifest usually finds it without
            // inflating any other chunk.
            chunks.Add(WrapChunk(ChunkManifest, SerializeManifest(data.Manifest)));
            // One chunk per actor track, written even when a track has no samples; on read each
            // chunk appends one ActorTrack in the same order.
            foreach (var track in data.Tracks)
                chunks.Add(WrapChunk(ChunkTrack, SerializeTrack(track)));
            if (data.Events.Count > 0)
                chunks.Add(WrapChunk(ChunkEvents, SerializeEvents(data.Events)));
            if (data.Digests.Count > 0)
                chunks.Add(WrapChunk(ChunkWitness, SerializeDigests(data.Digests)));
            if (data.ItemSnapshots.Count > 0)
                chunks.Add(WrapChunk(ChunkItems, SerializeItems(data.ItemSnapshots)));
            if (data.Voice.Count > 0)
                chunks.Add(WrapChunk(ChunkVoice, SerializeVoice(data.Voice)));
            if (data.Spawns.Count > 0)
                chunks.Add(WrapChunk(ChunkSpawns, SerializeSpawns(data.Spawns)));
            // StatusCaps is an array and not a list, so the test is for null instead of for a
            // count; an empty array still produces a chunk.
            if (data.StatusCaps != null)
                chunks.Add(WrapChunk(ChunkCaps, SerializeCaps(data.StatusCaps)));
            if (data.Inventories.Count > 0)
                chunks.Add(WrapChunk(ChunkInventory, SerializeInventories(data.Inventories)));
            if (data.Skeletons.Count > 0)
                chunks.Add(WrapChunk(ChunkSkeleton, SerializeSkeletons(data.Skeletons)));
            if (data.Rpcs.Count > 0)
                chunks.Add(WrapChunk(ChunkRpc, SerializeRpcs(data.Rpcs)));
            if (data.Syncs.Count > 0)
                chunks.Add(WrapChunk(ChunkSyncs, SerializeSyncs(data.Syncs)));
            // Roster is the only list-like section that is checked for null here, so a record
            // without a roster simply has no roster chunk.
            if (data.Roster != null && data.Roster.Count > 0)
                chunks.Add(WrapChunk(ChunkRoster, SerializeRoster(data.Roster)));
            if (data.NetEvents.Count > 0)
                chunks.Add(WrapChunk(ChunkNetEvents, SerializeNetEvents(data.NetEvents)));
            if (data.Lines.Count > 0)
                chunks.Add(WrapChunk(ChunkLines, SerializeLines(data.Lines)));
            if (data.Visuals.Count > 0)
                chunks.Add(WrapChunk(ChunkVisuals, SerializeVisuals(data.Visuals)));

            // Header layout: 4-byte magic, 1-byte format version, then the chunk count as a
            // varint. The readers decode these in the same order.
            using (var head = new RecWriter(16))
            {
                head.WriteUInt(Magic);
                head.WriteByte(FormatVersion);
                // The count must equal the number of chunks appended after the header, because
                // readers loop exactly this many times.
                head.WriteVarInt(chunks.Count);
                var headBytes = head.ToArray();
                // Sums the header and every chunk length so the result array is allocated once.
                // For example, a 6-byte header with chunks of 40 and 120 bytes gives 166.
                int total = headBytes.Length;
                for (int i = 0; i < chunks.Count; i++) total += chunks[i].Length;
                var result = new byte[total];
                Buffer.BlockCopy(headBytes, 0, result, 0, headBytes.Length);
                int offset = headBytes.Length;
                for (int i = 0; i < chunks.Count; i++)
                {
                    // Chunks are laid down in list order with no padding; offset advances by each
                    // chunk's length.
                    Buffer.BlockCopy(chunks[i], 0, result, offset, chunks[i].Length);
                    offset += chunks[i].Length;
                }
                return result;
            }
        }

        /// <summary>
        /// Chunk layout: type byte, varint stored length (bytes that follow), varint raw length
        /// (size after inflating), then the stored bytes. For example, a 1000-byte body that gzips
        /// to 300 bytes is written as type, 300, 1000, then 300 bytes.
        /// </summary>
        private static byte[] WrapChunk(byte type, byte[] payload)
        {
            // Compress may hand back the original array when gzip does not shrink it; in that case
            // stored and raw lengths are equal and the reader sees no gzip header.
            var stored = Compress(payload);
            using (var head = new RecWriter(stored.Length + 12))
            {
                head.WriteByte(type);
                // Stored length comes before raw length. Readers of version 17 and later expect
                // both values, and older files carry only the stored length.
                head.WriteVarInt(stored.Length);
                head.WriteVarInt(payload.Length);
                var headBytes = head.ToArray();
                var result = new byte[headBytes.Length + stored.Length];
                Buffer.BlockCopy(headBytes, 0, result, 0, headBytes.Length);
                Buffer.BlockCopy(stored, 0, result, headBytes.Length, stored.Length);
                return result;
            }
        }

        /// <summary>
        /// Gzips a chunk body and keeps the result only if it is strictly shorter; otherwise, or if
        /// compression throws, the unmodified payload is returned. A null payload becomes an empty
        /// array so callers always get a byte array.
        /// </summary>
        private static byte[] Compress(byte[] payload)
        {
            if (payload == null || payload.Length == 0) return payload ?? new byte[0];
            try
            {
                // The initial capacity is only a guess at the compressed size; MemoryStream grows
                // as needed.
                using (var ms = new MemoryStream(payload.Length / 2 + 64))
                {
                    // leaveOpen is true so ms stays usable after the GZipStream is disposed;
                    // disposing it first is what flushes the final gzip block and trailer, so
                    // ToArray must come after the inner using.
                    using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                        gz.Write(payload, 0, payload.Length);
                    var z = ms.ToArray();
                    // Example: a 1000-byte payload that gzips to 1010 bytes, as tiny or random
                    // data can, is stored raw, with stored length equal to raw length.
                    return z.Length < payload.Length ? z : payload;
                }
            }
            catch { return payload; }
        }

        /// <summary>
        /// Reads storedLength bytes from the shared reader, which moves it to the next chunk
        /// header, and returns them inflated to rawLength bytes when they begin with the two gzip
        /// signature bytes; otherwise the bytes are returned as they are. Both Deserialize and
        /// TryReadManifest rely on this to keep the reader aligned.
        /// </summary>
        private static byte[] ReadChunkPayload(RecReader reader, int storedLength, int rawLength)
        {
            var stored = new byte[storedLength];
            for (int j = 0; j < storedLength; j++) stored[j] = reader.ReadByte();
            // Chunks shorter than two bytes or without the 0x1F 0x8B gzip signature are taken as
            // stored uncompressed.
            if (storedLength < 2 || stored[0] != 0x1F || stored[1] != 0x8B) return stored;
            using (var src = new MemoryStream(stored))
            using (var gz = new GZipStream(src, CompressionMode.Decompress))
            using (var dst = new MemoryStream())
            {
                var buffer = new byte[81920];
                int filled = 0;
                // Inflates exactly rawLength bytes. Each read asks for at most the remaining
                // count, so the result never exceeds rawLength even if the stream holds more.
                while (filled < rawLength)
                {
                    int n = gz.Read(buffer, 0, Math.Min(buffer.Length, rawLength - filled));
                    // A zero read means the gzip stream has ended; the shortfall check after the
                    // loop turns that into an error.
                    if (n <= 0) break;
                    dst.Write(buffer, 0, n);
                    filled += n;
                }
                // A truncated or inconsistent chunk throws, which Deserialize either rethrows or,
                // in tolerant mode, treats as the end of usable data.
                if (filled < rawLength) throw new InvalidDataException($"分块解压不完整({filled}/{rawLength})");
                return dst.ToArray();
            }
        }

        /// <summary>
        /// Strict form: any damaged chunk makes the whole call throw.
        /// </summary>
        public static RecordData Deserialize(byte[] payload) { return Deserialize(payload, false); }

        /// <summary>
        /// When tolerant is true, everything decoded before the first damaged chunk is returned and
        /// the rest of the file is skipped with a warning, so partly written recordings can still
        /// be opened. Header faults (bad magic, newer version) throw in both modes because they are
        /// checked outside the per-chunk try.
        /// </summary>
        public static RecordData Deserialize(byte[] payload, bool tolerant)
        {
            var data = new RecordData();
            using (var reader = new RecReader(payload))
            {
                if (reader.ReadUInt() != Magic) throw new InvalidDataException("记录文件头无效 (magic mismatch)");
                var version = reader.ReadByte();
                // Newer files are refused because their chunks may contain fields this reader
                // would skip and so misalign; older versions are read through the version checks
                // in each helper.
                if (version > FormatVersion) throw new InvalidDataException($"记录文件版本 {version} 高于本 mod 支持的 {FormatVersion}");
                int chunkCount = reader.ReadVarInt();
                for (int i = 0; i < chunkCount; i++)
                {
                  // One try per chunk, so a failure while reading a chunk header, inflating it or
                  // parsing its body is handled the same way.
                  try
                  {
                    byte type = reader.ReadByte();
                    int storedLength = reader.ReadVarInt();
                    // A negative length (a varint that decoded past int range) ends chunk reading
                    // without an exception, in strict mode as well.
                    if (storedLength < 0) break;
                    // A chunk cannot be longer than the file holding it; this stops a damaged
                    // length from allocating a huge buffer.
                    if (storedLength > payload.Length) throw new InvalidDataException($"分块长度 {storedLength} 超出文件大小");
                    int rawLength = storedLength;
                    // Before version 17 no raw length was stored, so the stored length is used as
                    // the expected inflated size.
                    if (version >= 17) { rawLength = reader.ReadVarInt(); if (rawLength < 0) break; }
                    var chunk = ReadChunkPayload(reader, storedLength, rawLength);
                    // Types with no case are ignored; their bytes were already consumed by
                    // ReadChunkPayload, so the following chunk is still read from the right place.
                    switch (type)
                    {
                        // Manifest, StatusCaps and Roster are single values: if a file holds
                        // several chunks of one of these types, the last one read wins.
                        case ChunkManifest: data.Manifest = DeserializeManifest(chunk, version); break;
                        // List sections are appended, so several chunks of the same type are
                        // merged in file order.
                        case ChunkTrack: data.Tracks.Add(DeserializeTrack(chunk, version)); break;
                        case ChunkEvents: data.Events.AddRange(DeserializeEvents(chunk)); break;
                        case ChunkWitness: data.Digests.AddRange(DeserializeDigests(chunk)); break;
                        case ChunkItems: data.ItemSnapshots.AddRange(DeserializeItems(chunk, version)); break;
                        case ChunkVoice: data.Voice.AddRange(DeserializeVoice(chunk)); break;
                        case ChunkSpawns: data.Spawns.AddRange(DeserializeSpawns(chunk, version)); break;
                        case ChunkCaps: data.StatusCaps = DeserializeCaps(chunk); break;
                        case ChunkInventory: data.Inventories.AddRange(DeserializeInventories(chunk, version)); break;
                        case ChunkSkeleton: data.Skeletons.AddRange(DeserializeSkeletons(chunk)); break;
                        case ChunkRpc: data.Rpcs.AddRange(DeserializeRpcs(chunk, version)); break;
                        case ChunkLines: data.Lines.AddRange(DeserializeLines(chunk)); break;
                        case ChunkVisuals: data.Visuals.AddRange(DeserializeVisuals(chunk, version)); break;
                        case ChunkSyncs: data.Syncs.AddRange(DeserializeSyncs(chunk)); break;
                        case ChunkRoster: data.Roster = DeserializeRoster(chunk); break;
                        case ChunkNetEvents: data.NetEvents.AddRange(DeserializeNetEvents(chunk)); break;
                    }
                  }
                  catch (Exception ex)
                  {
                    // In strict mode the original exception goes to the caller unchanged.
                    if (!tolerant) throw;
                    Plugin.Log?.LogWarning("恢复未完成记录时跳过了损坏的分块: " + ex.Message);
                    // After one bad chunk the position of later chunks can't be trusted, so
                    // reading stops and the partial data is returned.
                    break;
                  }
                }
            }
            return data;
        }

        /// <summary>
        /// 列表用：只读出头部和清单分块。
        /// </summary>
        public static bool TryReadManifest(byte[] payload, out RecordManifest manifest)
        {
            // Stays null on every false return; the method never throws, because all failures,
            // including exceptions, end in false.
            manifest = null;
            try
            {
                using (var reader = new RecReader(payload))
                {
                    if (reader.ReadUInt() != Magic) return false;
                    byte version = reader.ReadByte();
                    // Files newer than this build are left out of the listing because their
                    // manifest layout may differ.
                    if (version > FormatVersion) return false;
                    int chunkCount = reader.ReadVarInt();
                    // Walks chunk headers until the manifest appears; Serialize always writes it
                    // first, so for files from Serialize this ends on the first chunk.
                    for (int i = 0; i < chunkCount; i++)
                    {
                        byte type = reader.ReadByte();
                        int storedLength = reader.ReadVarInt();
                        // Unlike Deserialize, a bad length here simply reports failure.
                        if (storedLength < 0 || storedLength > payload.Length) return false;
                        int rawLength = storedLength;
                        if (version >= 17) { rawLength = reader.ReadVarInt(); if (rawLength < 0) return false; }
                        var chunk = ReadChunkPayload(reader, storedLength, rawLength);
                        if (type == ChunkManifest)
                        {
                            manifest = DeserializeManifest(chunk, version);
                            // A decoded manifest ends the scan at once; any chunks after it are
                            // never read.
                            return manifest != null;
                        }
                        reader.Skip(storedLength);
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Layout per sample: varint time, varint actor, length-prefixed Active bytes,
        /// length-prefixed Renderers bytes, then a count and that many Paths strings. Null arrays
        /// are written as zero length, so on read they come back as empty arrays, or as null for
        /// Paths.
        /// </summary>
        private static byte[] SerializeVisuals(List<VisualStateSample> list)
        {
            using (var w = new RecWriter(256 + list.Count * 64))
            {
                w.WriteVarInt(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    w.WriteVarInt(s.TimeMs);
                    w.WriteVarInt(s.Actor);
                    var active = s.Active ?? Array.Empty<byte>();
                    w.WriteVarInt(active.Length);
                    for (int j = 0; j < active.Length; j++) w.WriteByte(active[j]);
                    var rend = s.Renderers ?? Array.Empty<byte>();
                    w.WriteVarInt(rend.Length);
                    for (int j = 0; j < rend.Length; j++) w.WriteByte(rend[j]);
                    var paths = s.Paths;
                    w.WriteVarInt(paths == null ? 0 : paths.Length);
                    // Null entries inside Paths are written as empty strings, so they come back as
                    // empty strings rather than null.
                    if (paths != null) for (int j = 0; j < paths.Length; j++) w.WriteString(paths[j] ?? string.Empty);
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// The version decides whether the Paths block is present; it was added in version 14, and
        /// older samples leave Paths null.
        /// </summary>
        private static List<VisualStateSample> DeserializeVisuals(byte[] chunk, byte version)
        {
            var list = new List<VisualStateSample>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var s = new VisualStateSample();
                    s.TimeMs = r.ReadVarInt();
                    s.Actor = r.ReadVarInt();
                    int na = r.ReadVarInt();
                    // Each byte takes at least one byte of the chunk, so a length above the chunk
                    // size can only come from damaged data; the same bound is used for Renderers
                    // and path counts.
                    if (na < 0 || na > chunk.Length) throw new InvalidDataException("视觉状态数据长度无效");
                    s.Active = new byte[na];
                    for (int j = 0; j < na; j++) s.Active[j] = r.ReadByte();
                    int nr = r.ReadVarInt();
                    if (nr < 0 || nr > chunk.Length) throw new InvalidDataException("视觉状态数据长度无效");
                    s.Renderers = new byte[nr];
                    for (int j = 0; j < nr; j++) s.Renderers[j] = r.ReadByte();
                    if (version >= 14)
                    {
                        int np = r.ReadVarInt();
                        if (np > chunk.Length) throw new InvalidDataException("视觉状态数据长度无效");
                        // A zero or negative path count leaves Paths null instead of an empty
                        // array.
                        if (np > 0)
                        {
                            s.Paths = new string[np];
                            for (int j = 0; j < np; j++) s.Paths[j] = r.ReadString();
                        }
                    }
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Layout per line: fixed 4-byte time (not a varint as in most chunks), the Guid as text, a
        /// varint point count, then three floats per point.
        /// </summary>
        private static byte[] SerializeLines(List<LineSnapshot> lines)
        {
            using (var w = new RecWriter(1024))
            {
                w.WriteVarInt(lines.Count);
                for (int i = 0; i < lines.Count; i++)
                {
                    var l = lines[i];
                    w.WriteInt(l.TimeMs);
                    // Guid.Empty is stored as an empty string; other guids use the "N" format of
                    // 32 hex digits with no hyphens.
                    w.WriteString(l.Guid == Guid.Empty ? string.Empty : l.Guid.ToString("N"));
                    var pts = l.Points ?? Array.Empty<Vector3>();
                    w.WriteVarInt(pts.Length);
                    for (int j = 0; j < pts.Length; j++)
                    {
                        w.WriteFloat(pts[j].x);
                        w.WriteFloat(pts[j].y);
                        w.WriteFloat(pts[j].z);
                    }
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Reads the layout written by SerializeLines; no version checks, so the layout has been
        /// the same since the chunk was added.
        /// </summary>
        private static List<LineSnapshot> DeserializeLines(byte[] chunk)
        {
            var list = new List<LineSnapshot>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var l = new LineSnapshot();
                    l.TimeMs = r.ReadInt();
                    string g = r.ReadString();
                    // An empty or unparsable Guid string leaves the line's Guid at its default
                    // value instead of failing the chunk.
                    if (!string.IsNullOrEmpty(g))
                    {
                        try { l.Guid = Guid.ParseExact(g, "N"); }
                        catch { }
                    }
                    int n = r.ReadVarInt();
                // A negative point count stops reading and returns the lines read so far; a count
                // above 4096 does the same, so one bad count cannot allocate a huge array.
                if (n < 0) break; if (n > 4096) return list;
                    var pts = new Vector3[n];
                    for (int j = 0; j < n; j++)
                    {
                        float x = r.ReadFloat();
                        float y = r.ReadFloat();
                        float z = r.ReadFloat();
                        pts[j] = new Vector3(x, y, z);
                    }
                    l.Points = pts;
                    list.Add(l);
                }
            }
            return list;
        }

        /// <summary>
        /// Writes every manifest field in a fixed order, including the fields added in later
        /// versions, so files from this build always carry the complete set.
        /// </summary>
        private static byte[] SerializeManifest(RecordManifest m)
        {
            // A null manifest is written as a default RecordManifest, so a manifest chunk can
            // always be decoded.
            var mm = m ?? new RecordManifest();
            using (var w = new RecWriter(512))
            {
                w.WriteString(mm.format);
                w.WriteInt(mm.formatVersion);
                w.WriteString(mm.modVersion);
                w.WriteString(mm.gameVersion);
                w.WriteString(mm.sessionId);
                w.WriteInt(mm.recordMode);
                w.WriteString(mm.ownerName);
                w.WriteInt(mm.ownerActor);
                w.WriteString(mm.ownerUserId);
                w.WriteLong(mm.startUnixMs);
                w.WriteInt(mm.startServerTime);
                w.WriteInt(mm.endServerTime);
                w.WriteInt(mm.durationMs);
                w.WriteFloat(mm.frameRate);
                w.WriteString(mm.sceneName);
                w.WriteInt(mm.levelIndex);
                w.WriteString(mm.biomeId);
                w.WriteInt(mm.ascent);
                w.WriteString(mm.runSettings);
                w.WriteInt(mm.frameCount);
                w.WriteInt(mm.voiceMode);
                w.WriteInt(mm.sourceCount);
                w.WriteBool(mm.merged);
                // A null players array is written as count 0, which DeserializeManifest turns back
                // into null.
                var players = mm.players ?? Array.Empty<string>();
                w.WriteVarInt(players.Length);
                for (int i = 0; i < players.Length; i++) w.WriteString(players[i]);
                // Version 18 added mapSeed and version 19 the four build-identity strings;
                // DeserializeManifest reads them only for those versions.
                w.WriteInt(mm.mapSeed); w.WriteString(mm.buildId); w.WriteString(mm.assemblyMvid); w.WriteString(mm.unityDataStamp); w.WriteString(mm.bepinexVersion);
                // v22：优化器邮戳
                w.WriteBool(mm.optimized); w.WriteInt(mm.optimizerVersion); w.WriteLong(mm.optimizedAtUnixMs);
                return w.ToArray();
            }
        }

        /// <summary>
        /// The core fields are read unconditionally; each later field needs both a high enough file
        /// version and remaining bytes, so a shorter chunk leaves the rest at their defaults
        /// instead of throwing.
        /// </summary>
        private static RecordManifest DeserializeManifest(byte[] chunk, byte version)
        {
            var m = new RecordManifest();
            using (var r = new RecReader(chunk))
            {
                m.format = r.ReadString();
                m.formatVersion = r.ReadInt();
                m.modVersion = r.ReadString();
                m.gameVersion = r.ReadString();
                m.sessionId = r.ReadString();
                m.recordMode = r.ReadInt();
                m.ownerName = r.ReadString();
                m.ownerActor = r.ReadInt();
                m.ownerUserId = r.ReadString();
                m.startUnixMs = r.ReadLong();
                m.startServerTime = r.ReadInt();
                m.endServerTime = r.ReadInt();
                m.durationMs = r.ReadInt();
                m.frameRate = r.ReadFloat();
                m.sceneName = r.ReadString();
                m.levelIndex = r.ReadInt();
                m.biomeId = r.ReadString();
                m.ascent = r.ReadInt();
                m.runSettings = r.ReadString();
                m.frameCount = r.ReadInt();
                m.voiceMode = r.ReadInt();
                m.sourceCount = r.ReadInt();
                m.merged = r.ReadBool();
                int playerCount = r.ReadVarInt();
                // With zero players the array stays null instead of being empty.
                if (playerCount > 0)
                {
                    m.players = new string[playerCount];
                    for (int i = 0; i < playerCount; i++) m.players[i] = r.ReadString();
                }
                // HasMore also covers chunks that end before the fields their version implies.
                if (version >= 18 && r.HasMore) m.mapSeed = r.ReadInt();
                if (version >= 19 && r.HasMore) m.buildId = r.ReadString();
                if (version >= 19 && r.HasMore) m.assemblyMvid = r.ReadString();
                if (version >= 19 && r.HasMore) m.unityDataStamp = r.ReadString();
                if (version >= 19 && r.HasMore) m.bepinexVersion = r.ReadString();
                if (version >= 22 && r.HasMore) m.optimized = r.ReadBool();
                if (version >= 22 && r.HasMore) m.optimizerVersion = r.ReadInt();
                if (version >= 22 && r.HasMore) m.optimizedAtUnixMs = r.ReadLong();
            }
            return m;
        }

        /// <summary>
        /// Writes the newest spawn layout. Fields that older versions lacked (Slot from 9, ViewId
        /// from 8, Pitch/Roll from 7, creator data from 15) are always written here and gated by
        /// version on read.
        /// </summary>
        private static byte[] SerializeSpawns(List<WorldSpawnRecord> spawns)
        {
            using (var w = new RecWriter(256 + spawns.Count * 40))
            {
                w.WriteVarInt(spawns.Count);
                for (int i = 0; i < spawns.Count; i++)
                {
                    var s = spawns[i];
                    w.WriteVarInt(s.TimeMs);
                    w.WriteByte(s.Kind);
                    w.WriteVarInt(s.Slot);
                    w.WriteGuid(s.Guid);
                    w.WriteUShort(s.ItemId);
                    w.WriteInt(s.ViewId);
                    w.WriteFloat(s.Px);
                    w.WriteFloat(s.Py);
                    w.WriteFloat(s.Pz);
                    w.WriteUShort(s.Yaw);
                    w.WriteUShort(s.Pitch);
                    w.WriteUShort(s.Roll);
                    w.WriteBool(s.Removed);
                    // The removal time is only meaningful when Removed is set; otherwise 0 is
                    // written whatever the field holds.
                    w.WriteVarInt(s.Removed ? s.RemovedTimeMs : 0);
                    w.WriteString(s.Name ?? "");
                    // v15
                    w.WriteSByte((sbyte)Mathf.Clamp(s.CreatorActor, -128, 127));
                    // Prefix and the raw instantiation blob follow the creator byte; the reader
                    // takes all three only for version 15 and later.
                    w.WriteVarInt(s.Prefix);
                    w.WriteBytes(s.InstantiationDataBlob);
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Reads spawns field by field, with version checks for fields added later; fields missing
        /// from an older file keep their defaults.
        /// </summary>
        private static List<WorldSpawnRecord> DeserializeSpawns(byte[] chunk, byte version)
        {
            var list = new List<WorldSpawnRecord>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var s = new WorldSpawnRecord();
                    s.TimeMs = r.ReadVarInt();
                    s.Kind = r.ReadByte();
                    // Slot sits between Kind and Guid, so for files older than version 9 it must
                    // be skipped here to keep the rest aligned.
                    if (version >= 9) s.Slot = r.ReadVarInt();
                    s.Guid = r.ReadGuid();
                    s.ItemId = r.ReadUShort();
                    if (version >= 8) s.ViewId = r.ReadInt();
                    s.Px = r.ReadFloat();
                    s.Py = r.ReadFloat();
                    s.Pz = r.ReadFloat();
                    s.Yaw = r.ReadUShort();
                    // Before version 7 only yaw was stored; pitch and roll stay zero.
                    if (version >= 7)
                    {
                        s.Pitch = r.ReadUShort();
                        s.Roll = r.ReadUShort();
                    }
                    s.Removed = r.ReadBool();
                    s.RemovedTimeMs = r.ReadVarInt();
                    s.Name = r.ReadString();
                    // v15
                    if (version >= 15)
                    {
                        s.CreatorActor = r.ReadSByte();
                        s.Prefix = r.ReadVarInt();
                        s.InstantiationDataBlob = r.ReadBytes();
                    }
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Per sample: varint time, varint actor, a count byte, then for each joint a type byte
        /// plus three offset and three rotation ushorts (13 bytes per joint).
        /// </summary>
        private static byte[] SerializeSkeletons(List<SkeletonSample> list)
        {
            using (var w = new RecWriter(1024 + list.Count * 512))
            {
                w.WriteVarInt(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    w.WriteVarInt(s.TimeMs);
                    w.WriteVarInt(s.Actor);
                    // Count is taken from the sample, and Offsets and Rots are read three entries
                    // per joint at j * 3, so both arrays need at least 3 * Count entries.
                    int n = s.Count;
                    w.WriteByte((byte)Mathf.Clamp(n, 0, 254));
                    for (int j = 0; j < n; j++)
                    {
                        w.WriteByte(s.Types[j]);
                        w.WriteUShort(s.Offsets[j * 3]);
                        w.WriteUShort(s.Offsets[j * 3 + 1]);
                        w.WriteUShort(s.Offsets[j * 3 + 2]);
                        w.WriteUShort(s.Rots[j * 3]);
                        w.WriteUShort(s.Rots[j * 3 + 1]);
                        w.WriteUShort(s.Rots[j * 3 + 2]);
                    }
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Rebuilds Types, Offsets and Rots with sizes n, 3n and 3n from the count byte; for
        /// example, 20 joints give 20 types and 60 values each in Offsets and Rots.
        /// </summary>
        private static List<SkeletonSample> DeserializeSkeletons(byte[] chunk)
        {
            var list = new List<SkeletonSample>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var s = new SkeletonSample();
                    s.TimeMs = r.ReadVarInt();
                    s.Actor = r.ReadVarInt();
                    // The count is a single byte, so at most 255 joints are read per sample.
                    int n = r.ReadByte();
                    s.Types = new byte[n];
                    s.Offsets = new ushort[n * 3];
                    s.Rots = new ushort[n * 3];
                    for (int j = 0; j < n; j++)
                    {
                        s.Types[j] = r.ReadByte();
                        s.Offsets[j * 3] = r.ReadUShort();
                        s.Offsets[j * 3 + 1] = r.ReadUShort();
                        s.Offsets[j * 3 + 2] = r.ReadUShort();
                        s.Rots[j * 3] = r.ReadUShort();
                        s.Rots[j * 3 + 1] = r.ReadUShort();
                        s.Rots[j * 3 + 2] = r.ReadUShort();
                    }
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Writes the version 15 layout: time, view id, prefix, timestamp, sender, target, player
        /// target, local flag, method, raw argument blob, then the typed arguments.
        /// </summary>
        private static byte[] SerializeRpcs(List<RpcRecord> list)
        {
            using (var w = new RecWriter(1024 + list.Count * 48))
            {
                w.WriteVarInt(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var e = list[i];
                    w.WriteVarInt(e.TimeMs);
                    // ViewId and Timestamp are fixed 4-byte ints, not varints.
                    w.WriteInt(e.ViewId);
                    // —— v15 ——
                    w.WriteVarInt(e.Prefix);
                    w.WriteInt(e.Timestamp);
                    // Actor numbers are stored in one signed byte, so values outside -128..127 are
                    // clamped; for example, 200 is stored as 127.
                    w.WriteSByte((sbyte)Mathf.Clamp(e.SenderActor, -128, 127));
                    w.WriteByte(e.Target);
                    w.WriteSByte((sbyte)Mathf.Clamp(e.PlayerTargetActor, -128, 127));
                    w.WriteBool(e.Local);
                    w.WriteString(e.Method);
                    w.WriteBytes(e.ArgsBlob);
                    // 原始串存在时不写类型化参数
                    int n = (e.ArgsBlob != null && e.ArgsBlob.Length > 0) ? 0 : (e.Args?.Length ?? 0);
                    // When ArgsBlob has data, n is 0 and only a zero count byte follows the blob.
                    w.WriteByte((byte)Mathf.Clamp(n, 0, 255));
                    for (int j = 0; j < n; j++)
                    {
                        var a = e.Args[j];
                        w.WriteByte(a.Kind);
                        // Each argument is its kind byte plus a value whose shape depends on the
                        // kind: 64-bit integer, float, string, integer with string, bool, or four
                        // floats. A kind with no case writes only its kind byte, and ReadLegacyArg
                        // reads it back the same way.
                        switch (a.Kind)
                        {
                            case 0: case 6: case 8: case 9: case 11: case 13: case 14: w.WriteLong(a.Int); break;
                            case 1: case 7: w.WriteFloat(a.Float); break;
                            case 2: w.WriteString(a.Text ?? ""); break;
                            case 12: w.WriteLong(a.Int); w.WriteString(a.Text ?? ""); break;
                            case 3: w.WriteBool(a.Int != 0); break;
                            // Kinds 4 and 5 both carry four floats X, Y, Z, W; for three-component
                            // values W is still written.
                            case 4: case 5: w.WriteFloat(a.X); w.WriteFloat(a.Y); w.WriteFloat(a.Z); w.WriteFloat(a.W); break;
                        }
                    }
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// For version 15 and later the full layout is read and the loop moves on at once; older
        /// records hold only time, view id, method and typed arguments, so the remaining fields
        /// keep their defaults.
        /// </summary>
        private static List<RpcRecord> DeserializeRpcs(byte[] chunk, byte version)
        {
            var list = new List<RpcRecord>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var e = new RpcRecord();
                    e.TimeMs = r.ReadVarInt();
                    e.ViewId = r.ReadInt();
                    if (version >= 15)
                    {
                        e.Prefix = r.ReadVarInt();
                        e.Timestamp = r.ReadInt();
                        e.SenderActor = r.ReadSByte();
                        e.Target = r.ReadByte();
                        e.PlayerTargetActor = r.ReadSByte();
                        e.Local = r.ReadBool();
                        e.Method = r.ReadString();
                        e.ArgsBlob = r.ReadBytes();
                        int n = r.ReadByte();
                        e.Args = new RpcArg[n];
                        // Typed arguments of both layouts are read by ReadLegacyArg, which gets
                        // the file version so it can handle older kinds.
                        for (int j = 0; j < n; j++) { ReadLegacyArg(r, ref e.Args[j], version); }
                        list.Add(e);
                        continue;
                    }
                    // Pre-15 layout: method name follows ViewId directly.
                    e.Method = r.ReadString();
                    int n2 = r.ReadByte();
                    e.Args = new RpcArg[n2];
                    for (int j = 0; j < n2; j++) { ReadLegacyArg(r, ref e.Args[j], version); }
                    list.Add(e);
                }
            }
            return list;
        }

        /// <summary>
        /// Fills one argument in place through ref, so the array element itself is updated. The
        /// kind-to-value layout must match the switch in SerializeRpcs.
        /// </summary>
        private static void ReadLegacyArg(RecReader r, ref RpcArg arg, byte version)
        {
            arg.Kind = r.ReadByte();
            // Before v23 kinds 11-14 were written without their values.
            if (arg.Kind > 10 && version < 23) return;
            // Unknown kinds read no value, like the writer, so the next argument starts at the
            // following byte.
            switch (arg.Kind)
            {
                case 0: case 6: case 8: case 9: case 11: case 13: case 14: arg.Int = r.ReadLong(); break;
                case 1: case 7: arg.Float = r.ReadFloat(); break;
                case 2: arg.Text = r.ReadString(); break;
                case 12: arg.Int = r.ReadLong(); arg.Text = r.ReadString(); break;
                // Booleans are stored as one byte and turned into 1 or 0 in Int, the same field
                // the writer tests.
                case 3: arg.Int = r.ReadBool() ? 1 : 0; break;
                case 4: case 5: arg.X = r.ReadFloat(); arg.Y = r.ReadFloat(); arg.Z = r.ReadFloat(); arg.W = r.ReadFloat(); break;
            }
        }

        /// <summary>
        /// Per record: varint time, 4-byte view id, sender clamped to a signed byte, then the raw
        /// payload bytes.
        /// </summary>
        private static byte[] SerializeSyncs(List<SyncRecord> list)
        {
            using (var w = new RecWriter(1024 + list.Count * 64))
            {
                w.WriteVarInt(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    w.WriteVarInt(s.TimeMs);
                    w.WriteInt(s.ViewId);
                    w.WriteSByte((sbyte)Mathf.Clamp(s.SenderActor, -128, 127));
                    w.WriteBytes(s.PayloadBlob);
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Mirror of SerializeSyncs with no version checks.
        /// </summary>
        private static List<SyncRecord> DeserializeSyncs(byte[] chunk)
        {
            var list = new List<SyncRecord>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var s = new SyncRecord();
                    s.TimeMs = r.ReadVarInt();
                    s.ViewId = r.ReadInt();
                    s.SenderActor = r.ReadSByte();
                    s.PayloadBlob = r.ReadBytes();
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Per event: varint time, code byte, signed sender byte, origin byte and the raw content
        /// bytes. Sender is already an sbyte, so no clamping is needed here.
        /// </summary>
        private static byte[] SerializeNetEvents(List<NetEventRecord> list)
        {
            using (var w = new RecWriter(2048 + list.Count * 48))
            {
                w.WriteVarInt(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var e = list[i];
                    w.WriteVarInt(e.TimeMs);
                    w.WriteByte(e.Code);
                    w.WriteSByte(e.Sender);
                    w.WriteByte(e.Origin);
                    w.WriteBytes(e.Content);
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Mirror of SerializeNetEvents; the content comes back as the stored byte array.
        /// </summary>
        private static List<NetEventRecord> DeserializeNetEvents(byte[] chunk)
        {
            var list = new List<NetEventRecord>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var e = new NetEventRecord();
                    e.TimeMs = r.ReadVarInt();
                    e.Code = r.ReadByte();
                    e.Sender = r.ReadSByte();
                    e.Origin = r.ReadByte();
                    e.Content = r.ReadBytes();
                    list.Add(e);
                }
            }
            return list;
        }

        /// <summary>
        /// Writes local and master actor, room name, then one (actor, name, user id) entry per
        /// roster member. Actors, Names and UserIds are parallel lists indexed together.
        /// </summary>
        private static byte[] SerializeRoster(ReplayRoster roster)
        {
            using (var w = new RecWriter(128))
            {
                w.WriteSByte((sbyte)Mathf.Clamp(roster.LocalActor, -128, 127));
                w.WriteSByte((sbyte)Mathf.Clamp(roster.MasterActor, -128, 127));
                w.WriteString(roster.RoomName ?? "");
                // Count determines how many entries are written and Actors is indexed directly, so
                // Actors must hold at least Count items.
                int n = roster.Count;
                w.WriteByte((byte)Mathf.Clamp(n, 0, 255));
                for (int i = 0; i < n; i++)
                {
                    w.WriteSByte((sbyte)Mathf.Clamp(roster.Actors[i], -128, 127));
                    // A shorter Names or UserIds list is padded with empty strings, so every entry
                    // still has all three values.
                    w.WriteString(roster.Names.Count > i ? roster.Names[i] : "");
                    w.WriteString(roster.UserIds.Count > i ? roster.UserIds[i] : "");
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Rebuilds the three parallel lists together, so after reading they always have the same
        /// length.
        /// </summary>
        private static ReplayRoster DeserializeRoster(byte[] chunk)
        {
            var r = new ReplayRoster();
            using (var rr = new RecReader(chunk))
            {
                r.LocalActor = rr.ReadSByte();
                r.MasterActor = rr.ReadSByte();
                r.RoomName = rr.ReadString();
                int n = rr.ReadByte();
                for (int i = 0; i < n; i++)
                {
                    r.Actors.Add(rr.ReadSByte());
                    r.Names.Add(rr.ReadString());
                    r.UserIds.Add(rr.ReadString());
                }
            }
            return r;
        }

        /// <summary>
        /// Per snapshot: time, actor, selected slot, backpack type, the slots, then the backpack
        /// contents (version 6) and the backpack item id (version 12).
        /// </summary>
        private static byte[] SerializeInventories(List<InventorySnapshot> list)
        {
            using (var w = new RecWriter(128 + list.Count * 24))
            {
                w.WriteVarInt(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var s = list[i];
                    w.WriteVarInt(s.TimeMs);
                    w.WriteVarInt(s.Actor);
                    w.WriteByte(s.SelectedSlot);
                    w.WriteByte(s.BackpackType);
                    int n = s.Count;
                    w.WriteByte((byte)Mathf.Clamp(n, 0, 254));
                    for (int j = 0; j < n; j++)
                    {
                        w.WriteByte(s.SlotIds[j]);
                        w.WriteUShort(s.ItemIds[j]);
                        // Use counts are stored as shorts, clamped to -1..32767; for example,
                        // 40000 is stored as 32767 and anything below -1 as -1.
                        w.WriteShort((short)Mathf.Clamp(s.Uses[j], -1, short.MaxValue));
                    }

                    // v6
                    int bn = s.BackpackItemIds == null ? 0 : s.BackpackItemIds.Length;
                    // BackpackUses is indexed with the same j, so it must be at least as long as
                    // BackpackItemIds.
                    w.WriteByte((byte)Mathf.Clamp(bn, 0, 254));
                    for (int j = 0; j < bn; j++)
                    {
                        w.WriteUShort(s.BackpackItemIds[j]);
                        w.WriteShort((short)Mathf.Clamp(s.BackpackUses[j], -1, short.MaxValue));
                    }
                    w.WriteUShort(s.BackpackItemId);
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Reads the fixed part, then the backpack list from version 6 and the backpack item id
        /// from version 12; older files leave those fields at their defaults.
        /// </summary>
        private static List<InventorySnapshot> DeserializeInventories(byte[] chunk, byte version)
        {
            var list = new List<InventorySnapshot>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var s = new InventorySnapshot();
                    s.TimeMs = r.ReadVarInt();
                    s.Actor = r.ReadVarInt();
                    s.SelectedSlot = r.ReadByte();
                    s.BackpackType = r.ReadByte();
                    // The slot count is one byte, so at most 255 slots are read.
                    int n = r.ReadByte();
                    s.SlotIds = new byte[n];
                    s.ItemIds = new ushort[n];
                    s.Uses = new int[n];
                    for (int j = 0; j < n; j++)
                    {
                        s.SlotIds[j] = r.ReadByte();
                        s.ItemIds[j] = r.ReadUShort();
                        s.Uses[j] = r.ReadShort();
                    }
                    if (version >= 6)
                    {
                        int bn = r.ReadByte();
                        s.BackpackItemIds = new ushort[bn];
                        s.BackpackUses = new int[bn];
                        for (int j = 0; j < bn; j++)
                        {
                            s.BackpackItemIds[j] = r.ReadUShort();
                            s.BackpackUses[j] = r.ReadShort();
                        }
                    }
                    if (version >= 12)
                    {
                        s.BackpackItemId = r.ReadUShort();
                    }
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// No count prefix: the chunk is just the caps as consecutive ushorts, so its length is
        /// twice the number of caps.
        /// </summary>
        private static byte[] SerializeCaps(ushort[] caps)
        {
            using (var w = new RecWriter(64))
            {
                for (int i = 0; i < caps.Length; i++) w.WriteUShort(caps[i]);
                return w.ToArray();
            }
        }

        /// <summary>
        /// Always returns 15 entries. It reads min(15, chunk length / 2) values and leaves the rest
        /// 0; for example, a 10-byte chunk fills caps 0 to 4, and a 40-byte chunk yields only the
        /// first 15.
        /// </summary>
        private static ushort[] DeserializeCaps(byte[] chunk)
        {
            var caps = new ushort[15];
            using (var r = new RecReader(chunk))
            {
                int n = Mathf.Min(15, chunk.Length / 2);
                for (int i = 0; i < n; i++) caps[i] = r.ReadUShort();
            }
            return caps;
        }

        /// <summary>
        /// Writes the track header (identity, colour, cosmetics, mesh, view id, visible renderers)
        /// and then every sample in the newest layout, including the full affliction block.
        /// </summary>
        private static byte[] SerializeTrack(ActorTrack track)
        {
            using (var w = new RecWriter(1024 + track.Count * 48))
            {
                w.WriteVarInt(track.Actor);
                w.WriteString(track.PlayerName);
                w.WriteString(track.UserId);
                // The colour is stored as three bytes through Quantize.Byte01, so it loses
                // precision; DeserializeTrack maps each byte back with Quantize.Byte01Back.
                w.WriteByte(Quantize.Byte01(track.Color.r));
                w.WriteByte(Quantize.Byte01(track.Color.g));
                w.WriteByte(Quantize.Byte01(track.Color.b));
                w.WriteBool(track.IsLocalOwner);
                // v2+
                w.WriteByte(track.SkinIndex);
                w.WriteByte(track.EyesIndex);
                w.WriteByte(track.MouthIndex);
                w.WriteByte(track.AccessoryIndex);
                // v4+
                w.WriteByte(track.OutfitIndex);
                w.WriteByte(track.HatIndex);
                w.WriteByte(track.SashIndex);
                w.WriteByte(track.MedalIndex);
                // v7
                w.WriteUShort(track.VisibilityMask);
                w.WriteUShort(track.ColorR);
                w.WriteUShort(track.ColorG);
                w.WriteUShort(track.ColorB);
                w.WriteString(track.MeshName);
                // v8
                w.WriteInt(track.ViewId);
                // v9
                w.WriteVarInt(track.VisibleRenderers.Count);
                // Null renderer names are stored as empty strings.
                for (int vi = 0; vi < track.VisibleRenderers.Count; vi++) w.WriteString(track.VisibleRenderers[vi] ?? "");
                w.WriteVarInt(track.Count);
                // Holds the previous sample's time so only the difference is stored.
                int previous = 0;
                for (int i = 0; i < track.Count; i++)
                {
                    var s = track.Samples[i];
                    // Times are delta-encoded: the first sample stores its absolute time and each
                    // later one the gap from the sample before. For example, times 100, 150 and
                    // 220 are written as 100, 50 and 70, which keeps the varints short.
                    w.WriteVarInt(i == 0 ? s.TimeMs : s.TimeMs - previous);
                    previous = s.TimeMs;
                    w.WriteFloat(s.Px);
                    w.WriteFloat(s.Py);
                    w.WriteFloat(s.Pz);
                    w.WriteHalf(s.Vx);
                    w.WriteHalf(s.Vy);
                    w.WriteHalf(s.Vz);
                    w.WriteUShort(s.Yaw);
                    w.WriteUShort(s.Pitch);
                    // Flags go out as their raw 32-bit value and are cast back to CharFlags on
                    // read.
                    w.WriteUInt((uint)s.Flags);
                    w.WriteByte(s.Segment);
                    w.WriteByte(s.Biome);
                    w.WriteUShort(s.Stamina);
                    w.WriteUShort(s.ExtraStamina);
                    w.WriteByte(s.PassOut);
                    w.WriteByte(s.DeathTimer);
                    w.WriteSByte(s.CarrierIndex);
                    w.WriteSByte(s.CarriedIndex);
                    w.WriteByte(s.SelectedSlot);
                    // ItemId is a varint here; DeserializeTrack casts it back to ushort.
                    w.WriteVarInt(s.ItemId);
                    w.WriteByte(s.ItemUses);
                    // v2+
                    w.WriteUShort(s.InputFlags);
                    w.WriteUShort(s.MoveX);
                    w.WriteUShort(s.MoveY);
                    w.WriteUShort(s.SinceGrounded);
                    w.WriteUShort(s.InWater);
                    w.WriteUShort(s.ThrowCharge);
                    w.WriteUShort(s.DayTime);
                    w.WriteByte(s.DayCount);
                    w.WriteByte(s.Extra);
                    // v21：全部 15 个列宽
                    for (int c = 0; c < 15; c++) w.WriteUShort(s.Afflictions[c]);
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Reads the header fields in the order they were added, each behind its version check,
        /// then rebuilds the samples.
        /// </summary>
        private static ActorTrack DeserializeTrack(byte[] chunk, byte version)
        {
            var track = new ActorTrack();
            using (var r = new RecReader(chunk))
            {
                track.Actor = r.ReadVarInt();
                track.PlayerName = r.ReadString();
                track.UserId = r.ReadString();
                float rr = Quantize.Byte01Back(r.ReadByte());
                float gg = Quantize.Byte01Back(r.ReadByte());
                float bb = Quantize.Byte01Back(r.ReadByte());
                // Each decoded colour channel is raised to at least 0.16, so a stored black comes
                // back as a dark grey (0.16, 0.16, 0.16).
                track.Color = new Color(Mathf.Max(rr, .16f), Mathf.Max(gg, .16f), Mathf.Max(bb, .16f));
                track.IsLocalOwner = r.ReadBool();
                if (version >= 2)
                {
                    track.SkinIndex = r.ReadByte();
                    track.EyesIndex = r.ReadByte();
                    track.MouthIndex = r.ReadByte();
                    track.AccessoryIndex = r.ReadByte();
                }
                if (version >= 4)
                {
                    track.OutfitIndex = r.ReadByte();
                    track.HatIndex = r.ReadByte();
                    track.SashIndex = r.ReadByte();
                    track.MedalIndex = r.ReadByte();
                }
                if (version >= 7)
                {
                    track.VisibilityMask = r.ReadUShort();
                    track.ColorR = r.ReadUShort();
                    track.ColorG = r.ReadUShort();
                    track.ColorB = r.ReadUShort();
                    track.MeshName = r.ReadString();
                }
                if (version >= 8) track.ViewId = r.ReadInt();
                if (version >= 9)
                {
                    int vc = r.ReadVarInt();
                    for (int vi = 0; vi < vc; vi++) track.VisibleRenderers.Add(r.ReadString());
                }
                // Sample count, followed by the delta-encoded samples.
                int count = r.ReadVarInt();
                int time = 0;
                for (int i = 0; i < count; i++)
                {
                    var s = default(CharacterSample);
                    int proto = r.ReadVarInt();
                    // Adds each delta to a running total; deltas 100, 50 and 70 give back times
                    // 100, 150 and 220.
                    time = i == 0 ? proto : time + proto;
                    s.TimeMs = time;
                    s.Px = r.ReadFloat();
                    s.Py = r.ReadFloat();
                    s.Pz = r.ReadFloat();
                    s.Vx = r.ReadHalf();
                    s.Vy = r.ReadHalf();
                    s.Vz = r.ReadHalf();
                    s.Yaw = r.ReadUShort();
                    s.Pitch = r.ReadUShort();
                    s.Flags = (CharFlags)r.ReadUInt();
                    s.Segment = r.ReadByte();
                    s.Biome = r.ReadByte();
                    s.Stamina = r.ReadUShort();
                    s.ExtraStamina = r.ReadUShort();
                    s.PassOut = r.ReadByte();
                    s.DeathTimer = r.ReadByte();
                    s.CarrierIndex = r.ReadSByte();
                    s.CarriedIndex = r.ReadSByte();
                    s.SelectedSlot = r.ReadByte();
                    // The varint is cast down to ushort, so a larger stored value keeps only its
                    // low 16 bits.
                    s.ItemId = (ushort)r.ReadVarInt();
                    s.ItemUses = r.ReadByte();
                    s.InputFlags = r.ReadUShort();
                    if (version >= 2)
                    {
                        s.MoveX = r.ReadUShort();
                        s.MoveY = r.ReadUShort();
                        s.SinceGrounded = r.ReadUShort();
                        s.InWater = r.ReadUShort();
                        s.ThrowCharge = r.ReadUShort();
                        s.DayTime = r.ReadUShort();
                        s.DayCount = r.ReadByte();
                        s.Extra = r.ReadByte();
                    }
                    // Version 21 and later store exactly 15 affliction values with no count.
                    if (version >= 21)
                    {
                        // v21 起写满 15 个列宽
                        for (int c = 0; c < 15; c++) s.Afflictions[c] = r.ReadUShort();
                    }
                    else
                    {
                        // Older files store a count byte before the values; only the first 15 fit
                        // into Afflictions.
                        int n = r.ReadByte();
                        for (int c = 0; c < n && c < 15; c++) s.Afflictions[c] = r.ReadUShort();
                    }
                    track.Samples.Add(s);
                }
            }
            return track;
        }

        /// <summary>
        /// Fixed per-event layout with no version checks; Position and Velocity go through
        /// RecWriter's Vector3 helpers and Text is written as given.
        /// </summary>
        private static byte[] SerializeEvents(List<RecordEvent> events)
        {
            using (var w = new RecWriter(events.Count * 24))
            {
                w.WriteVarInt(events.Count);
                for (int i = 0; i < events.Count; i++)
                {
                    var e = events[i];
                    w.WriteVarInt(e.TimeMs);
                    // The event type is stored as one byte, so RecordEventType values must fit in
                    // 0..255 to round-trip.
                    w.WriteByte((byte)e.Type);
                    w.WriteSByte(e.Actor);
                    w.WriteSByte(e.TargetActor);
                    w.WriteVarInt(e.ItemId);
                    w.WriteByte(e.Slot);
                    w.WriteByte(e.Slot2);
                    w.WriteUShort(e.Value);
                    w.WriteGuid(e.ItemGuid);
                    w.WriteVector3(e.Position);
                    w.WriteVector3(e.Velocity);
                    w.WriteString(e.Text);
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Mirror of SerializeEvents; the type byte is cast back to RecordEventType without
        /// checking it is a defined value.
        /// </summary>
        private static List<RecordEvent> DeserializeEvents(byte[] chunk)
        {
            var list = new List<RecordEvent>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var e = new RecordEvent();
                    e.TimeMs = r.ReadVarInt();
                    e.Type = (RecordEventType)r.ReadByte();
                    e.Actor = r.ReadSByte();
                    e.TargetActor = r.ReadSByte();
                    e.ItemId = (ushort)r.ReadVarInt();
                    e.Slot = r.ReadByte();
                    e.Slot2 = r.ReadByte();
                    e.Value = r.ReadUShort();
                    e.ItemGuid = r.ReadGuid();
                    e.Position = r.ReadVector3();
                    e.Velocity = r.ReadVector3();
                    e.Text = r.ReadString();
                    list.Add(e);
                }
            }
            return list;
        }

        /// <summary>
        /// Per digest: subject and source actor bytes, varint time, then the 64-bit hash as 8
        /// bytes.
        /// </summary>
        private static byte[] SerializeDigests(List<WitnessDigest> digests)
        {
            using (var w = new RecWriter(digests.Count * 18))
            {
                w.WriteVarInt(digests.Count);
                for (int i = 0; i < digests.Count; i++)
                {
                    var d = digests[i];
                    w.WriteSByte(d.SubjectActor);
                    w.WriteSByte(d.FromActor);
                    w.WriteVarInt(d.TimeMs);
                    // BitConverter uses the machine's byte order; DeserializeDigests reads it back
                    // with BitConverter too, so the two match on machines with the same
                    // endianness.
                    var bytes = BitConverter.GetBytes(d.Hash);
                    for (int j = 0; j < 8; j++) w.WriteByte(bytes[j]);
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Rebuilds each 64-bit hash from its 8 stored bytes, in the order BitConverter wrote them.
        /// </summary>
        private static List<WitnessDigest> DeserializeDigests(byte[] chunk)
        {
            var list = new List<WitnessDigest>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var d = default(WitnessDigest);
                    d.SubjectActor = r.ReadSByte();
                    d.FromActor = r.ReadSByte();
                    d.TimeMs = r.ReadVarInt();
                    var bytes = new byte[8];
                    for (int j = 0; j < 8; j++) bytes[j] = r.ReadByte();
                    d.Hash = BitConverter.ToUInt64(bytes, 0);
                    list.Add(d);
                }
            }
            return list;
        }

        /// <summary>
        /// Each snapshot is a time plus a full list of item states; positions are written as full
        /// floats and yaw, pitch and roll as half-precision values through HalfUtil.
        /// </summary>
        private static byte[] SerializeItems(List<WorldItemSnapshot> snapshots)
        {
            using (var w = new RecWriter(snapshots.Count * 256))
            {
                w.WriteVarInt(snapshots.Count);
                for (int i = 0; i < snapshots.Count; i++)
                {
                    var s = snapshots[i];
                    w.WriteVarInt(s.TimeMs);
                    w.WriteVarInt(s.Items.Count);
                    for (int j = 0; j < s.Items.Count; j++)
                    {
                        var it = s.Items[j];
                        w.WriteGuid(it.Guid);
                        w.WriteVarInt(it.ItemId);
                        w.WriteSByte(it.HolderActor);
                        w.WriteByte(it.HolderSlot);
                        w.WriteFloat(it.Px);
                        w.WriteFloat(it.Py);
                        w.WriteFloat(it.Pz);
                        w.WriteByte(it.Uses);
                        w.WriteVarInt(it.Slot);
                        // v9：姿态 half
                        w.WriteUShort(HalfUtil.Encode(it.Yaw));
                        w.WriteUShort(HalfUtil.Encode(it.Pitch));
                        w.WriteUShort(HalfUtil.Encode(it.Roll));
                    }
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Older files differ in two ways: before version 11 positions were shorts decoded by
        /// Quantize.CmBack, and before version 9 there was no slot or orientation block.
        /// </summary>
        private static List<WorldItemSnapshot> DeserializeItems(byte[] chunk, byte version)
        {
            var list = new List<WorldItemSnapshot>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var s = new WorldItemSnapshot();
                    s.TimeMs = r.ReadVarInt();
                    int n = r.ReadVarInt();
                    for (int j = 0; j < n; j++)
                    {
                        var it = default(WorldItemState);
                        it.Guid = r.ReadGuid();
                        it.ItemId = (ushort)r.ReadVarInt();
                        it.HolderActor = r.ReadSByte();
                        it.HolderSlot = r.ReadByte();
                        // Version 11 and later store positions as full floats, 12 bytes per item.
                        if (version >= 11)
                        {
                            it.Px = r.ReadFloat();
                            it.Py = r.ReadFloat();
                            it.Pz = r.ReadFloat();
                        }
                        else
                        {
                            it.Px = Quantize.CmBack(r.ReadShort());
                            it.Py = Quantize.CmBack(r.ReadShort());
                            it.Pz = Quantize.CmBack(r.ReadShort());
                        }
                        it.Uses = r.ReadByte();
                        // The slot and the three half-encoded angles came in together, so files
                        // older than version 9 leave all four at default.
                        if (version >= 9)
                        {
                            it.Slot = r.ReadVarInt();
                            it.Yaw = HalfUtil.Decode(r.ReadUShort());
                            it.Pitch = HalfUtil.Decode(r.ReadUShort());
                            it.Roll = HalfUtil.Decode(r.ReadUShort());
                        }
                        // Active is not stored in the file; every item read from a snapshot is
                        // marked active.
                        it.Active = true;
                        s.Items.Add(it);
                    }
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Per segment: actor, start, end, sample rate and sample count as varints, then the
        /// samples as raw 16-bit values.
        /// </summary>
        private static byte[] SerializeVoice(List<VoiceSegment> segments)
        {
            using (var w = new RecWriter(1024))
            {
                w.WriteVarInt(segments.Count);
                for (int i = 0; i < segments.Count; i++)
                {
                    var s = segments[i];
                    w.WriteVarInt(s.Actor);
                    w.WriteVarInt(s.StartMs);
                    w.WriteVarInt(s.EndMs);
                    w.WriteVarInt(s.SampleRate);
                    w.WriteVarInt(s.Samples.Count);
                    // Each sample takes two bytes before compression, so voice segments are
                    // usually the largest chunk bodies.
                    for (int j = 0; j < s.Samples.Count; j++) w.WriteShort(s.Samples[j]);
                }
                return w.ToArray();
            }
        }

        /// <summary>
        /// Mirror of SerializeVoice; samples are appended to the segment's existing Samples list.
        /// </summary>
        private static List<VoiceSegment> DeserializeVoice(byte[] chunk)
        {
            var list = new List<VoiceSegment>();
            using (var r = new RecReader(chunk))
            {
                int count = r.ReadVarInt();
                for (int i = 0; i < count; i++)
                {
                    var s = new VoiceSegment();
                    s.Actor = r.ReadVarInt();
                    s.StartMs = r.ReadVarInt();
                    s.EndMs = r.ReadVarInt();
                    s.SampleRate = r.ReadVarInt();
                    int n = r.ReadVarInt();
                    for (int j = 0; j < n; j++) s.Samples.Add(r.ReadShort());
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Builds a 64-bit FNV-1a style hash over the sample fields that matter for comparison.
        /// Position and stamina are rounded to hundredths first, so tiny float differences don't
        /// change the hash; velocity, timing and most other fields are left out.
        /// </summary>
        public static ulong ComputeDigest(CharacterSample s)
        {
            ulong h = 14695981039346656037UL;
            // Example: Px 1.234 becomes 123 and Px 1.2349 also becomes 123, so both give the same
            // hash.
            h = Mix(h, Mathf.RoundToInt(s.Px * 100));
            h = Mix(h, Mathf.RoundToInt(s.Py * 100));
            h = Mix(h, Mathf.RoundToInt(s.Pz * 100));
            h = Mix(h, s.Yaw);
            h = Mix(h, s.Pitch);
            h = Mix(h, (uint)s.Flags);
            // Stamina is stored half-encoded; it is decoded to a float and rounded to hundredths
            // like the positions.
            h = Mix(h, Mathf.RoundToInt(HalfUtil.Decode(s.Stamina) * 100));
            h = Mix(h, s.Segment);
            h = Mix(h, s.ItemId);
            return h;
        }

        /// <summary>
        /// Folds all eight bytes of value into the hash, lowest byte first: XOR the byte, then
        /// multiply by the 64-bit FNV prime with wrap-around.
        /// </summary>
        private static ulong Mix(ulong hash, long value)
        {
            // Negative values are sign-extended by the cast, so -1 mixes eight 0xFF bytes and
            // small positive numbers mix mostly zero bytes.
            var v = (ulong)value;
            for (int i = 0; i < 8; i++)
            {
                hash ^= (byte)(v >> (i * 8));
                hash *= 1099511628211UL;
            }
            return hash;
        }
    }
}
