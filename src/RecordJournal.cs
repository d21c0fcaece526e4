/*
 * Keeps a recording recoverable while it runs by appending incremental batches to a .peakrec.part
 * journal file. Begin creates the file with a magic and version header and writes a first batch at
 * once. After that, Tick, Flush and Complete build deltas on the main thread using per-stream
 * cursors and queue them; a single background task drains the queue and appends each batch as a
 * length-prefixed serialized record. Complete and End wait for that writer before clearing the
 * path and cursors. TryLoadJournal replays every readable record and merges them into one
 * RecordData, while TryReadJournalManifest decodes only the last record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace PeakRecord {
    // 实时落盘: 录制期间每隔 autoSaveInterval 把"自上次落盘"的增量追加为一帧 journal (.peakrec.part),
    // 结束后调用 Complete() 做一次收尾落盘。
    public static class RecordJournal {
        /// <summary>
        /// Used both to name new journals in Begin and as the search pattern in ListRecoverable, so
        /// changing it hides older part files from recovery.
        /// </summary>
        public const string PartExtension = ".peakrec.part";
        /// <summary>
        /// Written as the first four bytes of every journal; both readers return false when a file
        /// does not start with it.
        /// </summary>
        const uint JournalMagic = 0x4A_52_4B_50; // "PKRJ"
        /// <summary>
        /// Written right after the magic; readers accept any version up to this value and reject
        /// higher ones.
        /// </summary>
        const byte JournalVersion = 1;
        /// <summary>
        /// Seconds accumulated since the last queued batch; only reset when a batch is actually
        /// queued or the journal is started or stopped.
        /// </summary>
        static float _timer;
        /// <summary>
        /// One shared flag for the backlog notice in Tick, BuildDelta failures and writer failures,
        /// so after the first of these is logged the others stay silent until Begin resets it.
        /// </summary>
        static bool _warned;
        /// <summary>
        /// Cleared by Complete and End before they wait on the writer, so Tick and Flush cannot
        /// queue new batches during shutdown.
        /// </summary>
        static bool _accepting;
        static Task _writerTask;
        /// <summary>
        /// True while a WriterLoop task owns the queue; read and written only under QueueLock, and
        /// Enqueue starts a new task only when it is false.
        /// </summary>
        static bool _writerActive;

        // 每种数据上次写出到的下标, 增量只收取"自上次落盘之后"追加的样本
        static int _eventCursor;
        static int _itemSnapshotCursor;
        static int _voiceCursor;
        static int _digestCursor;
        static int _inventoryCursor;
        static int _skeletonCursor;
        static int _rpcCursor;
        static int _syncCursor;
        static int _netEventCursor;
        static int _lineCursor;
        static int _visualCursor;
        /// <summary>
        /// Per-actor count of samples already copied, keyed by ActorTrack.Actor.
        /// </summary>
        static readonly Dictionary<int, int> TrackSampleCursors = new Dictionary<int, int>();

        // 主线程 -> 后台写线程传递待写批次 (克隆已在主线程完成, 子线程只做序列化 + 写盘)
        static readonly Queue<RecordData> Pending = new Queue<RecordData>();
        /// <summary>
        /// Guards Pending, _writerActive and _writerTask across the main thread and the writer
        /// task.
        /// </summary>
        static readonly object QueueLock = new object();
        /// <summary>
        /// An empty string means no journal is open; Active and every write path check it.
        /// </summary>
        public static string CurrentPath { get; private set; } = "";
        /// <summary>
        /// Upper bound on queued batches before Tick stops producing new ones.
        /// </summary>
        const int MaxPendingBatches = 24;

        /// <summary>
        /// Counts successful WriteBatch calls, including the synchronous first batch written by
        /// Begin.
        /// </summary>
        public static int WriteCount { get; private set; }
        public static int LastWriteMs { get; private set; }       // 被落盘为止的录制时长
        public static long LastSnapshotMs { get; private set; }   // 主线程本轮产出增量的克隆耗时
        public static long LastWriteMsSpent { get; private set; } // 子线程本轮序列化+写盘的总耗时 (不影响主线程)

        public static bool Active => !string.IsNullOrEmpty(CurrentPath);

        /// <summary>
        /// Calls End(false) first so a still-open journal is closed but left on disk for recovery.
        /// The first batch is written synchronously on the calling thread with append false, which
        /// creates or truncates the file and writes the header; any failure clears CurrentPath, so
        /// Active stays false and nothing else writes.
        /// </summary>
        public static void Begin(RecordData data) {
            End(false);
            try {
                var dir = RecordPack.DefaultExportDirectory();
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The owner name is sanitized for use in a file name and falls back to "Player"
                // when empty.
                var owner = RecordPack.SanitizeFileName(data?.Manifest != null ? data.Manifest.ownerName : "");
                if (string.IsNullOrEmpty(owner)) owner = "Player";
                var session = ShortSession(data);
                // The name joins owner, local time to the second and up to eight characters of the
                // session id.
                CurrentPath = Path.Combine(dir, $"{owner}_{DateTime.Now:yyyyMMdd_HHmmss}_{session}{PartExtension}");
                _timer = 0f;
                WriteCount = 0;
                LastWriteMs = 0;
                LastSnapshotMs = 0;
                LastWriteMsSpent = 0;
                _warned = false;
                // Cursors are reset before the first BuildDelta so this first batch carries
                // everything recorded so far.
                ResetCursors();
                _accepting = true;
                WriteBatch(BuildDelta(data), append: false);
                Plugin.Log?.LogInfo("录制实时落盘已开启(增量 journal): " + Path.GetFileName(CurrentPath));
            } catch (Exception ex) {
                CurrentPath = "";
                _accepting = false;
                Plugin.Log?.LogWarning("开启录制实时落盘失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Called per frame; once the interval elapses it queues one delta for the background
        /// writer.
        /// </summary>
        public static void Tick(RecordData data, float deltaTime) {
            if (!_accepting || string.IsNullOrEmpty(CurrentPath) || data == null) return;
            _timer += deltaTime;
            // The interval has a floor of two seconds: an AutoSaveInterval of 0.5 still waits 2
            // seconds.
            if (_timer < Mathf.Max(2f, RecordSettings.AutoSaveInterval)) return;
            int pending;
            lock (QueueLock) pending = Pending.Count;
            // On backlog the timer is not reset and no cursor moves, so the next Tick retries at
            // once and the skipped samples go into a later batch.
            if (pending >= MaxPendingBatches) {
                // 磁盘/压缩极慢导致积压时本轮暂缓, 不影响主线程; 下一轮会继续追加
                if (!_warned) { _warned = true; Plugin.Log?.LogInfo("录制实时落盘: 后台 journal 队列较长，本轮暂缓（不会丢数据，下一轮继续追加）。"); }
                return;
            }
            _timer = 0f;
            Enqueue(BuildDelta(data));
        }

        // 强制把自上次落盘之后的增量落盘
        public static bool Flush(RecordData data) {
            if (!_accepting || string.IsNullOrEmpty(CurrentPath) || data == null) return false;
            Enqueue(BuildDelta(data));
            WaitWriter();
            return true;
        }

        // 结束时做最后一次增量落盘, 返回 part 路径
        public static string Complete(RecordData data) {
            if (!Active) return "";
            var t0 = Stopwatch.GetTimestamp();
            _accepting = false;
            // With null data no final batch is built, but batches already queued are still
            // drained.
            if (data != null) Enqueue(BuildDelta(data));
            WaitWriter();
            // 进程可能很快被杀: 最后再 fsync 一次确保落盘完整
            FlushToDisk();
            // Converts Stopwatch ticks to milliseconds: with a Frequency of 10,000,000, 3,000,000
            // ticks give 300 ms, which exceeds the 200 ms logging threshold.
            var waitMs = (long)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
            if (waitMs > 200) {
                Plugin.Log?.LogInfo($"[结束体检] 实时 journal 收尾: 等待后台追加 {waitMs}ms(记录 {(data == null ? 0 : data.NetEvents.Count)} 条网络事件)。");
            }
            var path = CurrentPath;
            CurrentPath = "";
            _timer = 0f;
            ResetCursors();
            return path;
        }

        // deleteFile=false 保留文件留给崩溃恢复
        public static void End(bool deleteFile) {
            _accepting = false;
            WaitWriter();
            lock (QueueLock) Pending.Clear();
            var path = CurrentPath;
            CurrentPath = "";
            _timer = 0f;
            ResetCursors();
            if (deleteFile && !string.IsNullOrEmpty(path)) TryDelete(path);
        }

        public static void RemoveFile(string path) { if (!string.IsNullOrEmpty(path)) TryDelete(path); }
        /// <summary>
        /// Errors are swallowed; a locked or missing file is left as it is.
        /// </summary>
        public static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

        /// <summary>
        /// Returns top-level part files in the export directory, sorted by name, so files group by
        /// owner and then by timestamp; a missing directory or scan error yields an empty array.
        /// </summary>
        public static string[] ListRecoverable() {
            try {
                var dir = RecordPack.DefaultExportDirectory();
                if (!Directory.Exists(dir)) return Array.Empty<string>();
                var files = Directory.GetFiles(dir, "*" + PartExtension, SearchOption.TopDirectoryOnly);
                Array.Sort(files);
                return files;
            } catch (Exception ex) {
                Plugin.Log?.LogWarning("扫描未完成录制失败: " + ex.Message);
                return Array.Empty<string>();
            }
        }

        // journal 恢复入口: 依次解码 journal 里的每个批次并合并成一份 RecordData
        public static bool TryLoadJournal(string path, out RecordData data, out string error) {
            data = null; error = null;
            try {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(fs)) {
                    // Five bytes is the minimum header: four for the magic and one for the
                    // version.
                    if (fs.Length < 5) return false;
                    if (reader.ReadUInt32() != JournalMagic) return false;
                    var ver = reader.ReadByte();
                    if (ver > JournalVersion) { error = "journal 版本 " + ver + " 高于支持的 " + JournalVersion; return false; }
                    var combined = new RecordData();
                    var any = false;
                    while (fs.Position + 4 <= fs.Length) {
                        int len;
                        try { len = reader.ReadInt32(); } catch { break; }
                        // Lengths must be positive, at most 256 MiB and fit in the remaining file;
                        // a length prefix written just before a crash usually fails the last check
                        // and ends the scan.
                        if (len <= 0 || len > 256 * 1024 * 1024 || fs.Position + len > fs.Length) break;
                        var bytes = reader.ReadBytes(len);
                        if (bytes == null || bytes.Length != len) break;
                        try {
                            var delta = RecordFile.Deserialize(bytes, true);
                            if (delta != null) {
                                MergeInto(combined, delta);
                                any = true;
                            }
                        } catch (Exception ex) { error = "journal 批次损坏: " + ex.Message; break; }
                    }
                    if (!any) { error = "journal 为空或全部损坏"; return false; }
                    if (combined.Manifest == null) combined.Manifest = new RecordManifest();
                    // The merged data is marked recovered and tagged with the journal path it came
                    // from.
                    combined.Manifest.recovered = true;
                    combined.SourcePath = path;
                    data = combined;
                    return true;
                }
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        // 只解码最后一个可用批次的清单(不解码整个 journal)
        public static bool TryReadJournalManifest(string path, out RecordManifest manifest) {
            manifest = null;
            try {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(fs)) {
                    if (fs.Length < 5 || reader.ReadUInt32() != JournalMagic || reader.ReadByte() > JournalVersion) return false;
                    long lastOffset = -1;
                    int lastLen = 0;
                    while (fs.Position + 4 <= fs.Length) {
                        int len;
                        try { len = reader.ReadInt32(); } catch { break; }
                        if (len <= 0 || len > 256 * 1024 * 1024 || fs.Position + len > fs.Length) break;
                        lastOffset = fs.Position;
                        lastLen = len;
                        fs.Position += len;
                    }
                    if (lastOffset < 0) return false;
                    fs.Position = lastOffset;
                    var bytes = reader.ReadBytes(lastLen);
                    if (RecordFile.TryReadManifest(bytes, out var m) && m != null) { manifest = m; return true; }
                    return false;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Merge rules per field: manifest from the last batch, roster and status caps from the
        /// last non-empty batch, tracks matched by actor with samples appended in batch order and
        /// metadata overwritten, sample streams appended, digests replaced by this batch's list,
        /// and spawns replaced only when this batch has some.
        /// </summary>
        static void MergeInto(RecordData target, RecordData delta) {
            if (target == null || delta == null) return;
            // manifest 取最后一批的快照
            if (delta.Manifest != null) target.Manifest = delta.Manifest;
            // roster 取最后一批非空快照
            if (delta.Roster != null && delta.Roster.Count > 0) target.Roster = delta.Roster;
            // 任一批次非空就取它
            if (delta.StatusCaps != null && delta.StatusCaps.Length > 0) target.StatusCaps = delta.StatusCaps;
            for (int i = 0; i < delta.Tracks.Count; i++) {
                var incoming = delta.Tracks[i];
                // Linear search; the first track with the same actor number receives the samples.
                var existing = target.Tracks.Find(t => t.Actor == incoming.Actor);
                if (existing == null) {
                    target.Tracks.Add(incoming);
                } else {
                    // 后续批次的 meta(皮肤/名牌等)可能在会话中途变化, 取最新的
                    existing.Samples.AddRange(incoming.Samples);
                    CopyTrackMetadata(existing, incoming);
                }
            }
            target.Events.AddRange(delta.Events);
            target.ItemSnapshots.AddRange(delta.ItemSnapshots);
            target.Voice.AddRange(delta.Voice);
            // digest 每批带完整快照, 取最后一批的
            if (delta.Digests.Count > 0 || target.Digests.Count > 0) {
                target.Digests.Clear();
                target.Digests.AddRange(delta.Digests);
            }
            target.Inventories.AddRange(delta.Inventories);
            target.Skeletons.AddRange(delta.Skeletons);
            target.Rpcs.AddRange(delta.Rpcs);
            target.Syncs.AddRange(delta.Syncs);
            target.NetEvents.AddRange(delta.NetEvents);
            target.Lines.AddRange(delta.Lines);
            target.Visuals.AddRange(delta.Visuals);
            // BuildDelta copies the full spawn list into every batch, so the latest non-empty list
            // is the complete one.
            if (delta.Spawns.Count > 0) { target.Spawns.Clear(); target.Spawns.AddRange(delta.Spawns); }
        }

        // ---- 主线程: 克隆自上次落盘之后追加的样本 ----
        static RecordData BuildDelta(RecordData data) {
            var sw = Stopwatch.GetTimestamp();
            var delta = new RecordData();
            try {
                // manifest(含 players/durationMs 汇总)每批都取一份最新的; MergeInto 会用最后一批的 manifest 覆盖
                var m = data?.Manifest != null ? data.Manifest.Clone() : new RecordManifest();
                if (data != null) {
                    m.durationMs = data.DurationMs;
                    m.frameCount = data.SampleCount;
                    m.players = RecordPack.BuildPlayerList(data);
                }
                delta.Manifest = m;
                // With null data the batch holds only a fresh default manifest.
                if (data == null) return delta;
                // roster/caps 每批都带完整快照, 不走增量游标
                delta.Roster = CloneRoster(data.Roster);
                if (data.StatusCaps != null) delta.StatusCaps = (ushort[])data.StatusCaps.Clone();

                for (int t = 0; t < data.Tracks.Count; t++) {
                    var track = data.Tracks[t];
                    // If the stored cursor exceeds the current sample count the copy restarts at
                    // zero. Example: cursor 120 and 150 samples copies samples 120 to 149 and
                    // stores 150.
                    var since = TrackSampleCursors.TryGetValue(track.Actor, out var c) && c <= track.Samples.Count ? c : 0;
                    var trackDelta = CloneTrackMeta(track);
                    // The slice goes into a new list so the writer task never iterates the live
                    // sample list.
                    if (track.Samples.Count > since) trackDelta.Samples.AddRange(track.Samples.GetRange(since, track.Samples.Count - since));
                    TrackSampleCursors[track.Actor] = track.Samples.Count;
                    // Tracks without new samples are still emitted, carrying their current
                    // metadata.
                    delta.Tracks.Add(trackDelta);
                }
                for (int i = 0; i < data.Spawns.Count; i++) delta.Spawns.Add(CloneSpawn(data.Spawns[i]));
                delta.Events.AddRange(TakeNew(data.Events, ref _eventCursor));
                delta.ItemSnapshots.AddRange(TakeNew(data.ItemSnapshots, ref _itemSnapshotCursor));
                delta.Voice.AddRange(TakeNew(data.Voice, ref _voiceCursor));
                // digest 不是样本流: 每批带上最新的完整快照, Merge 时取最后一批的(MergeInto)
                delta.Digests.Clear();
                // Digests are copied in full into every batch rather than sliced by a cursor.
                delta.Digests.AddRange(data.Digests);
                _digestCursor = data.Digests.Count; // 保留游标语义: 已写出的 digest 视为已落盘
                delta.Inventories.AddRange(TakeNew(data.Inventories, ref _inventoryCursor));
                delta.Skeletons.AddRange(TakeNew(data.Skeletons, ref _skeletonCursor));
                delta.Rpcs.AddRange(TakeNew(data.Rpcs, ref _rpcCursor));
                delta.Syncs.AddRange(TakeNew(data.Syncs, ref _syncCursor));
                delta.NetEvents.AddRange(TakeNew(data.NetEvents, ref _netEventCursor));
                delta.Lines.AddRange(TakeNew(data.Lines, ref _lineCursor));
                delta.Visuals.AddRange(TakeNew(data.Visuals, ref _visualCursor));
            } catch (Exception ex) {
                if (!_warned) { _warned = true; Plugin.Log?.LogWarning("生成 journal 增量失败: " + ex.Message); }
            }
            LastSnapshotMs = (long)((Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency);
            return delta;
        }

        /// <summary>
        /// Returns elements added since the cursor and moves the cursor to the end. Example: cursor
        /// 10 with 14 elements returns elements 10 to 13 and sets the cursor to 14. A null or empty
        /// source resets the cursor to zero, as does a cursor larger than the list.
        /// </summary>
        static List<T> TakeNew<T>(List<T> source, ref int cursor) {
            if (source == null || source.Count == 0) { cursor = 0; return new List<T>(); }
            if (cursor > source.Count) cursor = 0;
            var since = cursor;
            cursor = source.Count;
            return source.GetRange(since, source.Count - since);
        }

        static ActorTrack CloneTrackMeta(ActorTrack source) {
            var t = new ActorTrack();
            CopyTrackMetadata(t, source);
            return t;
        }

        /// <summary>
        /// Copies identity, cosmetic indices, colour and visibility data and replaces the
        /// visible-renderer list; samples are left untouched.
        /// </summary>
        static void CopyTrackMetadata(ActorTrack target, ActorTrack source) {
            if (target == null || source == null) return;
            target.Actor = source.Actor;
            target.PlayerName = source.PlayerName;
            target.UserId = source.UserId;
            target.Color = source.Color;
            target.IsLocalOwner = source.IsLocalOwner;
            target.SkinIndex = source.SkinIndex;
            target.EyesIndex = source.EyesIndex;
            target.MouthIndex = source.MouthIndex;
            target.AccessoryIndex = source.AccessoryIndex;
            target.OutfitIndex = source.OutfitIndex;
            target.HatIndex = source.HatIndex;
            target.SashIndex = source.SashIndex;
            target.MedalIndex = source.MedalIndex;
            target.ViewId = source.ViewId;
            target.VisibilityMask = source.VisibilityMask;
            target.MeshName = source.MeshName;
            target.ColorR = source.ColorR;
            target.ColorG = source.ColorG;
            target.ColorB = source.ColorB;
            target.VisibleRenderers.Clear();
            target.VisibleRenderers.AddRange(source.VisibleRenderers);
        }

        /// <summary>
        /// Builds new lists so later changes to the live roster do not alter a batch already
        /// queued.
        /// </summary>
        static ReplayRoster CloneRoster(ReplayRoster source) {
            if (source == null) return null;
            var r = new ReplayRoster { LocalActor = source.LocalActor, MasterActor = source.MasterActor, RoomName = source.RoomName };
            r.Actors.AddRange(source.Actors);
            r.Names.AddRange(source.Names);
            r.UserIds.AddRange(source.UserIds);
            return r;
        }

        static WorldSpawnRecord CloneSpawn(WorldSpawnRecord source) {
            if (source == null) return null;
            return new WorldSpawnRecord {
                TimeMs = source.TimeMs, Kind = source.Kind, Slot = source.Slot, Guid = source.Guid, ItemId = source.ItemId,
                ViewId = source.ViewId, CreatorActor = source.CreatorActor, Prefix = source.Prefix,
                InstantiationDataBlob = source.InstantiationDataBlob, Px = source.Px, Py = source.Py, Pz = source.Pz,
                Yaw = source.Yaw, Pitch = source.Pitch, Roll = source.Roll, Removed = source.Removed,
                RemovedTimeMs = source.RemovedTimeMs, Name = source.Name
            };
        }

        // ---- 队列与后台写线程 ----
        static void Enqueue(RecordData delta) {
            if (delta == null || string.IsNullOrEmpty(CurrentPath)) return;
            lock (QueueLock) {
                Pending.Enqueue(delta);
                if (!_writerActive) {
                    _writerActive = true;
                    _writerTask = Task.Run(WriterLoop);
                }
            }
        }

        /// <summary>
        /// Peeks, writes, then dequeues, so a batch leaves the queue only after it is written and
        /// batches reach the file in queue order. On failure the loop exits with the batch still at
        /// the head; the next Enqueue starts a new loop that retries it first.
        /// </summary>
        static void WriterLoop() {
            while (true) {
                RecordData delta = null;
                lock (QueueLock) {
                    if (Pending.Count > 0) { delta = Pending.Peek(); }
                    else { _writerActive = false; break; }
                }
                try {
                    var sw = Stopwatch.GetTimestamp();
                    WriteBatch(delta, append: true);
                    // The count check covers a queue cleared by End while this write was running.
                    lock (QueueLock) { if (Pending.Count > 0) Pending.Dequeue(); }
                    LastWriteMsSpent = (long)((Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency);
                } catch (Exception ex) {
                    // A failed batch stays at the head of the queue and is retried by the next
                    // writer run. Only the first failure is logged.
                    WarnOnce("录制实时 journal 后台写入失败: " + ex.Message);
                    lock (QueueLock) _writerActive = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Waits up to 30 seconds for the captured task, then polls about 200 times with 1 ms
        /// sleeps until no writer is active and the queue is empty. It returns either way, so after
        /// a failed write it gives up with batches still queued.
        /// </summary>
        static void WaitWriter() {
            Task t;
            lock (QueueLock) t = _writerTask;
            // A task started by a later Enqueue is not the one captured here; the polling loop
            // covers it.
            if (t != null) { try { t.Wait(30000); } catch { } }
            // 兜底: 等队列真正排空
            for (int i = 0; i < 200; i++) {
                lock (QueueLock) { if (!_writerActive && Pending.Count == 0) break; }
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Serializes before opening the file, so a serialization error writes nothing. On an
        /// append failure the file is truncated back to its previous length, keeping the journal
        /// parseable, and the exception is rethrown for WriterLoop to handle.
        /// </summary>
        static void WriteBatch(RecordData delta, bool append) {
            var path = CurrentPath;
            if (string.IsNullOrEmpty(path)) return;
            var bytes = RecordFile.Serialize(delta);
            long start = -1;
            try {
                using (var fs = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                using (var writer = new BinaryWriter(fs)) {
                    if (append) start = fs.Length;
                    // Only a newly created file gets the magic and version header; appends add
                    // just the length and payload.
                    if (!append) { writer.Write(JournalMagic); writer.Write(JournalVersion); }
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                    writer.Flush();
                    // Flush(false) hands data to the operating system without forcing it to
                    // storage; FlushToDisk does that at the end.
                    fs.Flush(false);
                }
            } catch {
                if (start >= 0) {
                    try { using (var tfs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read)) tfs.SetLength(start); }
                    catch { }
                }
                throw;
            }
            WriteCount++;
            LastWriteMs = delta.Manifest != null ? delta.Manifest.durationMs : 0;
        }

        static void FlushToDisk() {
            var path = CurrentPath;
            if (string.IsNullOrEmpty(path)) return;
            // Reopens the file and calls Flush(true) to force buffered data to storage; errors are
            // ignored.
            try { using (var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) fs.Flush(true); }
            catch { /* best-effort */ }
        }

        static void WarnOnce(string message) {
            if (_warned) return;
            _warned = true;
            Plugin.Log?.LogWarning(message);
        }

        static void ResetCursors() {
            _eventCursor = 0; _itemSnapshotCursor = 0; _voiceCursor = 0; _digestCursor = 0; _inventoryCursor = 0;
            _skeletonCursor = 0; _rpcCursor = 0; _syncCursor = 0; _netEventCursor = 0; _lineCursor = 0; _visualCursor = 0;
            TrackSampleCursors.Clear();
        }

        /// <summary>
        /// Uses up to the first eight characters of the session id, or "session" when none is set.
        /// </summary>
        static string ShortSession(RecordData data) {
            var id = data != null && data.Manifest != null ? data.Manifest.sessionId : null;
            if (string.IsNullOrEmpty(id)) return "session";
            return id.Substring(0, Mathf.Min(8, id.Length));
        }
    }
}
