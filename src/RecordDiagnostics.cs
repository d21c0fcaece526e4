/*
 * Self-check tools for the record format. RunRoundTripTest builds a sample RecordData covering
 * every section. It passes the sample through RecordFile.Serialize, Deserialize and the
 * manifest-only TryReadManifest, then compares each section by rendering both copies to canonical
 * strings with the private describe helpers. CheckPrefabs asks PrefabResolver for a fixed set of
 * prefab names. WriteReport writes a text report next to a record file and ends it with a
 * TimelineRepair scan. Failures are caught and turned into report text or an empty path rather
 * than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakRecord
{
    /// <summary>自检用: 记录格式往返、预制件可用性, 以及单个记录文件的文字报告。</summary>
    public static class RecordDiagnostics
    {
        /// <summary>回放会通过 PrefabResolver 加载的固定预制件。</summary>
        private static readonly string[] PrefabNames = { "Character", "Luggage", "PlayerGhost", "Player" };

        /// <summary>
        /// 造一份小的记录(和录制器填的一样), 序列化再读回, 逐部分比较。全部一致返回 true。
        /// </summary>
        public static bool RunRoundTripTest(out string report)
        {
            var sb = new StringBuilder();
            // Every section result is ANDed into ok with &=, which does not short-circuit. One
            // mismatch fails the test, but every section is still checked and listed in the
            // report.
            bool ok = true;
            try
            {
                RecordData src = BuildSample();
                byte[] bytes = RecordFile.Serialize(src);
                RecordData back = RecordFile.Deserialize(bytes);
                sb.Append("序列化 ").Append(bytes.Length).Append(" 字节");
                ok &= Check(sb, "清单", Manifest(src.Manifest) == Manifest(back.Manifest));
                // If TryReadManifest fails, && skips the comparison and this section reports a
                // mismatch.
                ok &= Check(sb, "清单(列表读取)", RecordFile.TryReadManifest(bytes, out RecordManifest listed) && Manifest(src.Manifest) == Manifest(listed));
                // List sections compare element by element through Same. Small record types are
                // described inline by lambdas that Join their fields, with arrays rendered through
                // Seq.
                ok &= Check(sb, "轨迹", Same(src.Tracks, back.Tracks, Track));
                ok &= Check(sb, "事件", Same(src.Events, back.Events, Event));
                ok &= Check(sb, "见证摘要", Same(src.Digests, back.Digests, d => Join(d.SubjectActor, d.FromActor, d.TimeMs, d.Hash)));
                ok &= Check(sb, "物品快照", Same(src.ItemSnapshots, back.ItemSnapshots, ItemSnapshot));
                ok &= Check(sb, "语音", Same(src.Voice, back.Voice, v => Join(v.Actor, v.StartMs, v.EndMs, v.SampleRate, Seq(v.Samples))));
                ok &= Check(sb, "生成物", Same(src.Spawns, back.Spawns, Spawn));
                ok &= Check(sb, "库存", Same(src.Inventories, back.Inventories, Inventory));
                ok &= Check(sb, "骨骼", Same(src.Skeletons, back.Skeletons, s => Join(s.TimeMs, s.Actor, Seq(s.Types), Seq(s.Offsets), Seq(s.Rots))));
                ok &= Check(sb, "RPC", Same(src.Rpcs, back.Rpcs, Rpc));
                ok &= Check(sb, "观察流", Same(src.Syncs, back.Syncs, s => Join(s.TimeMs, s.ViewId, s.SenderActor, Seq(s.PayloadBlob))));
                ok &= Check(sb, "网络事件", Same(src.NetEvents, back.NetEvents, e => Join(e.TimeMs, e.Code, e.Sender, e.Origin, Seq(e.Content))));
                ok &= Check(sb, "名单", Roster(src.Roster) == Roster(back.Roster));
                ok &= Check(sb, "线条", Same(src.Lines, back.Lines, l => Join(l.TimeMs, l.Guid, Seq(l.Points.Select(V)))));
                ok &= Check(sb, "视觉状态", Same(src.Visuals, back.Visuals, v => Join(v.TimeMs, v.Actor, Seq(v.Active), Seq(v.Renderers), Seq(v.Paths))));
                ok &= Check(sb, "状态上限", Seq(src.StatusCaps) == Seq(back.StatusCaps));
            }
            catch (Exception ex)
            {
                // Any exception, including a Deserialize failure, marks the test failed and adds
                // its message; the partial report is still returned.
                ok = false;
                sb.Append("\n  异常: ").Append(ex.Message);
            }
            report = sb.ToString();
            return ok;
        }

        /// <summary>逐个尝试回放要用的预制件, 返回一行结果。</summary>
        public static string CheckPrefabs()
        {
            var parts = new List<string>();
            int found = 0;
            foreach (string name in PrefabNames)
            {
                bool ok;
                // A loader that throws counts as missing, so one bad prefab does not stop the
                // check of the rest.
                try { ok = PrefabResolver.Load(name) != null; }
                catch { ok = false; }
                if (ok) found++;
                parts.Add(name + (ok ? "=可用" : "=缺失"));
            }
            // Example result: "3/4 可用: Character=可用, Luggage=缺失, ..." with one entry per name in
            // PrefabNames order.
            return $"{found}/{PrefabNames.Length} 可用: " + string.Join(", ", parts);
        }

        /// <summary>
        /// 在记录文件旁边写 &lt;文件名&gt;.diag.txt: 清单、各部分数量、每条轨迹、按类型的事件数和时间轴体检。
        /// 返回报告路径, 失败返回空串。
        /// </summary>
        public static string WriteReport(string recordPath, RecordData data)
        {
            // The report path is the record path plus ".diag.txt"; File.WriteAllText overwrites an
            // earlier report.
            string path = recordPath + ".diag.txt";
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("PeakRecord 记录诊断: " + Path.GetFileName(recordPath));
                // Uses local time in a fixed invariant format, so the header reads the same under
                // any culture.
                sb.AppendLine("生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                sb.AppendLine();
                sb.AppendLine("[清单]");
                sb.AppendLine(JsonConvert.SerializeObject(data.Manifest, Formatting.Indented));
                sb.AppendLine();
                sb.AppendLine("[数量]");
                sb.AppendLine($"轨迹 {data.Tracks.Count}, 采样 {data.SampleCount}, 事件 {data.Events.Count}, 见证摘要 {data.Digests.Count}, 物品快照 {data.ItemSnapshots.Count}, 语音 {data.Voice.Count}, 生成物 {data.Spawns.Count}");
                // A null roster is reported as 0 instead of throwing.
                sb.AppendLine($"库存 {data.Inventories.Count}, 骨骼 {data.Skeletons.Count}, RPC {data.Rpcs.Count}, 观察流 {data.Syncs.Count}, 网络事件 {data.NetEvents.Count}, 线条 {data.Lines.Count}, 视觉状态 {data.Visuals.Count}, 名单 {(data.Roster == null ? 0 : data.Roster.Count)}, 时长 {data.DurationMs / 1000f:F1}s");
                sb.AppendLine();
                sb.AppendLine("[轨迹]");
                foreach (var track in data.Tracks)
                    sb.AppendLine($"玩家 {track.Actor} {track.PlayerName}: {track.Count} 个采样, {track.StartTimeMs / 1000f:F2}s - {track.EndTimeMs / 1000f:F2}s");
                sb.AppendLine();
                sb.AppendLine("[事件(按类型)]");
                // Groups events by Type and lists the groups in ascending Type order with their
                // counts.
                foreach (var group in data.Events.GroupBy(e => e.Type).OrderBy(g => g.Key))
                    sb.AppendLine($"{group.Key} = {group.Count()}");
                sb.AppendLine();
                sb.AppendLine("[时间轴体检]");
                // The timeline scan runs on the same data and record path, and its Text() output
                // forms the last section.
                sb.AppendLine(TimelineRepair.Scan(data, recordPath).Text());
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                return path;
            }
            catch (Exception ex)
            {
                // Plugin.Log may be null, in which case nothing is logged. The empty string tells
                // callers that no report was written.
                Plugin.Log?.LogWarning("写诊断报告失败 " + path + ": " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Fills every section with distinctive values so encoding mistakes show up as mismatches.
        /// These include negative ints (-1 slots and uses), null next to non-empty arrays,
        /// non-ASCII text and a null event Content.
        /// </summary>
        private static RecordData BuildSample()
        {
            var data = new RecordData();
            var m = data.Manifest;
            m.modVersion = Plugin.Version;
            m.gameVersion = "1.0.test";
            m.sessionId = "a1b2c3d4e5f6";
            m.ownerName = "自检";
            m.ownerActor = 1;
            m.ownerUserId = "user-1";
            m.startUnixMs = 1700000000000L;
            m.startServerTime = 123456;
            m.endServerTime = 125456;
            m.sceneName = "Level_3";
            m.levelIndex = 3;
            m.biomeId = "Shore";
            m.mapSeed = 42;
            m.buildId = "build-7";
            m.voiceMode = (byte)VoiceRecordMode.Full;
            m.players = new[] { "1:自检", "2:Remote" };
            // Two actors with 40 samples each, 50 ms apart, so sample times run from 0 to 1950.
            for (int actor = 1; actor <= 2; actor++)
            {
                var track = new ActorTrack { Actor = actor, PlayerName = actor == 1 ? "自检" : "Remote", UserId = "user-" + actor, IsLocalOwner = actor == 1, ViewId = actor * 1000 + 1, Color = new Color(0.9f, 0.4f, 0.2f), SkinIndex = 3, MeshName = "Body", VisibilityMask = 7 };
                track.VisibleRenderers.Add("Body/Mesh");
                for (int i = 0; i < 40; i++)
                {
                    var s = new CharacterSample { TimeMs = i * 50, Px = i * 0.25f, Py = 10f + actor, Pz = -i * 0.5f, Vx = 1.5f, Vy = -0.25f, Vz = 3f, Yaw = (ushort)(i * 100), Pitch = 200, Flags = CharFlags.Grounded | CharFlags.Sprinting, Segment = 1, Stamina = HalfUtil.Encode(0.75f), CarrierIndex = -1, CarriedIndex = -1, ItemId = 17, ItemUses = 2, DayTime = HalfUtil.Encode(9.5f), DayCount = 1 };
                    s.Afflictions[3] = (ushort)(i * 10);
                    track.Samples.Add(s);
                    // Only actor 1 gets digests, at i = 0 and 20 (TimeMs 0 and 1000). They are
                    // hashed with RecordFile.ComputeDigest, the same function Verify uses.
                    if (actor == 1 && i % 20 == 0)
                        data.Digests.Add(new WitnessDigest { SubjectActor = 1, FromActor = 1, TimeMs = s.TimeMs, Hash = RecordFile.ComputeDigest(s) });
                }
                data.Tracks.Add(track);
            }
            data.Events.Add(new RecordEvent { TimeMs = 0, Type = RecordEventType.RecordStarted });
            data.Events.Add(new RecordEvent { TimeMs = 500, Type = RecordEventType.ItemPickedUp, Actor = 1, ItemId = 17, Slot = 1, ItemGuid = new Guid("0123456789abcdef0123456789abcdef"), Position = new Vector3(1f, 2f, 3f), Text = "绳子" });
            data.Events.Add(new RecordEvent { TimeMs = 1500, Type = RecordEventType.CarryStart, Actor = 2, TargetActor = 1, Velocity = new Vector3(0f, -1f, 0f) });
            var snapshot = new WorldItemSnapshot { TimeMs = 1000 };
            // Random Guids are fine here, because each comparison is between the source object and
            // its own deserialized copy.
            snapshot.Items.Add(new WorldItemState { Guid = Guid.NewGuid(), ItemId = 17, HolderActor = 1, HolderSlot = 1, Px = 4f, Py = 5f, Pz = 6f, Uses = 3, Slot = 2, Yaw = 90f, Pitch = 45f, Roll = -30f, Active = true });
            data.ItemSnapshots.Add(snapshot);
            var voice = new VoiceSegment { Actor = 2, StartMs = 200, EndMs = 300 };
            // 1600 samples of a sine wave scaled to ±8000, well inside the short range.
            for (int i = 0; i < 1600; i++) voice.Samples.Add((short)(Math.Sin(i * 0.05) * 8000));
            data.Voice.Add(voice);
            data.Spawns.Add(new WorldSpawnRecord { TimeMs = 0, Kind = 1, Slot = -1, Guid = Guid.NewGuid(), Name = "Luggage", Px = 7f, Py = 8f, Pz = 9f, Yaw = HalfUtil.Encode(180f), ViewId = 3001, CreatorActor = 1, Prefix = 0 });
            data.Spawns.Add(new WorldSpawnRecord { TimeMs = 800, Kind = 2, Name = "Prefabs/Flare", ViewId = 3002, Removed = true, RemovedTimeMs = 1800, InstantiationDataBlob = new byte[] { 1, 2, 3 } });
            data.Inventories.Add(new InventorySnapshot { TimeMs = 100, Actor = 1, SelectedSlot = 0, BackpackType = 1, SlotIds = new byte[] { 0, 1 }, ItemIds = new ushort[] { 17, 0 }, Uses = new[] { 2, -1 }, BackpackItemIds = new ushort[] { 5 }, BackpackUses = new[] { 1 }, BackpackItemId = 9 });
            data.Skeletons.Add(new SkeletonSample { TimeMs = 50, Actor = 1, Types = new byte[] { 0, 4 }, Offsets = new ushort[] { 1, 2, 3, 4, 5, 6 }, Rots = new ushort[] { 7, 8, 9, 10, 11, 12 } });
            // Covers RpcArg Kind values 0, 1, 2, 3 and 5, each with a different payload field set.
            data.Rpcs.Add(new RpcRecord { TimeMs = 300, ViewId = 1001, SenderActor = 1, Target = 1, Method = "RPCA_Jump", Args = new[] { new RpcArg { Kind = 0, Int = 5 }, new RpcArg { Kind = 1, Float = 2.5f }, new RpcArg { Kind = 2, Text = "文本" }, new RpcArg { Kind = 3, Int = 1 }, new RpcArg { Kind = 5, X = 0f, Y = 0.5f, Z = 0f, W = 0.5f } } });
            data.Rpcs.Add(new RpcRecord { TimeMs = 350, ViewId = 1001, Prefix = 1, Timestamp = 99, SenderActor = 2, PlayerTargetActor = 1, Local = true, Method = "RPC_Blob", ArgsBlob = new byte[] { 9, 8, 7 } });
            data.Syncs.Add(new SyncRecord { TimeMs = 60, ViewId = 2001, SenderActor = 2, PayloadBlob = new byte[] { 4, 5 } });
            data.NetEvents.Add(new NetEventRecord { TimeMs = 70, Code = 200, Sender = 2, Origin = 1, Content = new byte[] { 1, 0, 1 } });
            // Origin keeps its default of 0, and Content is null to exercise the null-bytes path.
            data.NetEvents.Add(new NetEventRecord { TimeMs = 80, Code = 204, Sender = 1, Content = null });
            data.Roster = new ReplayRoster { LocalActor = 1, MasterActor = 1, RoomName = "room" };
            data.Roster.Actors.AddRange(new[] { 1, 2 });
            data.Roster.Names.AddRange(new[] { "自检", "Remote" });
            data.Roster.UserIds.AddRange(new[] { "user-1", "user-2" });
            data.Lines.Add(new LineSnapshot { TimeMs = 400, Guid = Guid.NewGuid(), Points = new[] { new Vector3(0f, 1f, 2f), new Vector3(3f, 4f, 5f) } });
            data.Visuals.Add(new VisualStateSample { TimeMs = 10, Actor = 1, Active = new byte[] { 1, 0 }, Renderers = new byte[] { 1 }, Paths = new[] { "Hat", "Scarf" } });
            // Only index 2 is set, so the Seq comparison also checks that the other entries come
            // back unchanged.
            data.StatusCaps[2] = 500;
            return data;
        }

        private static bool Check(StringBuilder sb, string part, bool same)
        {
            sb.Append("\n  ").Append(part).Append(same ? ": 一致" : ": 不一致");
            return same;
        }

        private static bool Same<T>(List<T> a, List<T> b, Func<T, string> describe)
        {
            // Lists of different lengths compare unequal. A null list makes Select throw, which
            // the catch in RunRoundTripTest reports as a failure.
            return a.Select(describe).SequenceEqual(b.Select(describe));
        }

        private static string Join(params object[] values)
        {
            // Floats use the "R" format so that a difference in the last bit still shows. Other
            // values use the invariant culture, and null becomes an empty string. Example: Join(1,
            // 2.5f, "a") gives "1|2.5|a".
            return string.Join("|", values.Select(v => v is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture)));
        }

        // null 与空序列区分开
        private static string Seq<T>(IEnumerable<T> values)
        {
            // Example: Seq(new byte[] { 1, 0 }) gives "[1,0]", an empty array gives "[]", and null
            // gives "null".
            return values == null ? "null" : "[" + string.Join(",", values.Select(v => Join(v))) + "]";
        }

        private static string V(Vector3 v)
        {
            return Join(v.x, v.y, v.z);
        }

        /// <summary>
        /// Only the fields listed here take part in the manifest comparison.
        /// </summary>
        private static string Manifest(RecordManifest m)
        {
            if (m == null) return "null";
            return Join(m.format, m.formatVersion, m.modVersion, m.gameVersion, m.sessionId, m.recordMode, m.ownerName, m.ownerActor, m.ownerUserId,
                m.startUnixMs, m.startServerTime, m.endServerTime, m.durationMs, m.frameRate, m.sceneName, m.levelIndex, m.biomeId, m.ascent,
                m.runSettings, m.frameCount, m.voiceMode, m.sourceCount, m.merged, Seq(m.players), m.mapSeed, m.buildId, m.assemblyMvid,
                m.unityDataStamp, m.bepinexVersion, m.optimized, m.optimizerVersion, m.optimizedAtUnixMs);
        }

        private static string Track(ActorTrack t)
        {
            // Colour channels are compared after Quantize.Byte01 rather than as raw floats, so
            // values that give the same result count as equal.
            return Join(t.Actor, t.PlayerName, t.UserId, Quantize.Byte01(t.Color.r), Quantize.Byte01(t.Color.g), Quantize.Byte01(t.Color.b),
                t.IsLocalOwner, t.SkinIndex, t.EyesIndex, t.MouthIndex, t.AccessoryIndex, t.OutfitIndex, t.HatIndex, t.SashIndex, t.MedalIndex,
                t.VisibilityMask, t.ColorR, t.ColorG, t.ColorB, t.MeshName, t.ViewId, Seq(t.VisibleRenderers), Seq(t.Samples.Select(Sample)));
        }

        private static string Sample(CharacterSample s)
        {
            // Afflictions is read by index into a plain array of AfflictionFrame.Count entries so
            // that Seq can render it.
            var afflictions = new ushort[AfflictionFrame.Count];
            for (int i = 0; i < afflictions.Length; i++) afflictions[i] = s.Afflictions[i];
            // Velocities are compared after HalfUtil.Encode, so two floats that encode to the same
            // half value count as equal.
            return Join(s.TimeMs, s.Px, s.Py, s.Pz, HalfUtil.Encode(s.Vx), HalfUtil.Encode(s.Vy), HalfUtil.Encode(s.Vz), s.Yaw, s.Pitch, (uint)s.Flags,
                s.Segment, s.Biome, s.Stamina, s.ExtraStamina, s.PassOut, s.DeathTimer, s.CarrierIndex, s.CarriedIndex, s.SelectedSlot, s.ItemId,
                s.ItemUses, s.InputFlags, s.MoveX, s.MoveY, s.SinceGrounded, s.InWater, s.ThrowCharge, s.DayTime, s.DayCount, s.Extra, Seq(afflictions));
        }

        private static string Event(RecordEvent e)
        {
            return Join(e.TimeMs, e.Type, e.Actor, e.TargetActor, e.ItemId, e.Slot, e.Slot2, e.Value, e.ItemGuid, V(e.Position), V(e.Velocity), e.Text);
        }

        private static string ItemSnapshot(WorldItemSnapshot s)
        {
            // Yaw, pitch and roll are compared after HalfUtil.Encode, like the sample velocities.
            return Join(s.TimeMs, Seq(s.Items.Select(i => Join(i.Guid, i.ItemId, i.HolderActor, i.HolderSlot, i.Px, i.Py, i.Pz, i.Uses, i.Slot,
                HalfUtil.Encode(i.Yaw), HalfUtil.Encode(i.Pitch), HalfUtil.Encode(i.Roll), i.Active))));
        }

        private static string Spawn(WorldSpawnRecord s)
        {
            return Join(s.TimeMs, s.Kind, s.Slot, s.Guid, s.ItemId, s.ViewId, s.Px, s.Py, s.Pz, s.Yaw, s.Pitch, s.Roll, s.Removed, s.RemovedTimeMs,
                s.Name, s.CreatorActor, s.Prefix, Seq(s.InstantiationDataBlob));
        }

        private static string Inventory(InventorySnapshot s)
        {
            return Join(s.TimeMs, s.Actor, s.SelectedSlot, s.BackpackType, Seq(s.SlotIds), Seq(s.ItemIds), Seq(s.Uses),
                Seq(s.BackpackItemIds), Seq(s.BackpackUses), s.BackpackItemId);
        }

        private static string Rpc(RpcRecord r)
        {
            return Join(r.TimeMs, r.ViewId, r.Prefix, r.Timestamp, r.SenderActor, r.Target, r.PlayerTargetActor, r.Local, r.Method, Seq(r.ArgsBlob),
                Seq(r.Args.Select(a => Join(a.Kind, a.Int, a.Float, a.Text ?? "", a.X, a.Y, a.Z, a.W))));
        }

        private static string Roster(ReplayRoster r)
        {
            // A null roster renders as "null", so a null turning into an empty roster is caught.
            return r == null ? "null" : Join(r.LocalActor, r.MasterActor, r.RoomName, Seq(r.Actors), Seq(r.Names), Seq(r.UserIds));
        }
    }
}
