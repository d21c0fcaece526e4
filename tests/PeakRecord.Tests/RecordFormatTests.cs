/*
 * Builds one sample recording that carries every part of the record format. It then checks four
 * things: that RecordFile writes and reads back each part, that RecWriter and RecReader keep edge
 * values in a fixed byte layout, that damaged bytes throw or, in lenient mode, are cut at the
 * damage, and that half-float and byte quantization round and clamp as stated. Sample also feeds
 * the pack and diagnostics tests, so counts asserted there, such as 60 samples, 6 digests and 3
 * network events, come straight from its loops.
 */
using System;
using System.IO;
using System.Linq;
using PeakRecord;
using UnityEngine;
using Xunit;

namespace PeakRecord.Tests
{
    public class RecordFormatTests
    {
        /// <summary>A small recording with every part the format carries; also used by the pack tests.</summary>
        internal static RecordData Sample()
        {
            var data = new RecordData();
            data.Manifest.sessionId = "a1b2c3d4e5";
            data.Manifest.ownerName = "Ann";
            data.Manifest.ownerActor = 1;
            data.Manifest.startUnixMs = 1700000000123L;
            data.Manifest.sceneName = "Level_2";
            data.Manifest.mapSeed = 77;
            data.Manifest.buildId = "b-9";
            data.Manifest.players = new[] { "1:Ann", "2:Bo" };
            // Actors 1 and 2 each get a track of 30 samples.
            for (int actor = 1; actor <= 2; actor++)
            {
                // ViewId actor * 1000 + 1 gives 1001 and 2001, and the first RPC below targets
                // 1001.
                var track = new ActorTrack { Actor = actor, PlayerName = actor == 1 ? "Ann" : "Bo", ViewId = actor * 1000 + 1 };
                track.VisibleRenderers.Add("Body");
                for (int i = 0; i < 30; i++)
                {
                    // TimeMs runs from 0 to 1450 in 50 ms steps, Yaw reaches 29 × 7 = 203, and
                    // stamina is stored as half-float bits.
                    var s = new CharacterSample { TimeMs = i * 50, Px = i * 0.5f, Py = actor, Pz = -i, Vx = 1.5f, Vz = -0.25f, Yaw = (ushort)(i * 7), Flags = CharFlags.Grounded, Stamina = HalfUtil.Encode(0.5f), CarrierIndex = -1, ItemId = 300 };
                    // Only slot 14 is filled, so the round trip checks one non-default affliction
                    // at a fixed index.
                    s.Afflictions[14] = (ushort)(100 + i);
                    track.Samples.Add(s);
                    // i = 0, 10 and 20 give three digests per actor, six in all. Each hash comes
                    // from its sample, so editing that sample later makes its digest disagree,
                    // which the Verify test relies on.
                    if (i % 10 == 0) data.Digests.Add(new WitnessDigest { SubjectActor = (sbyte)actor, FromActor = 1, TimeMs = s.TimeMs, Hash = RecordFile.ComputeDigest(s) });
                }
                data.Tracks.Add(track);
            }
            // The item Guid is new on every call, so tests compare against the source data rather
            // than a literal.
            data.Events.Add(new RecordEvent { TimeMs = 100, Type = RecordEventType.ItemPickedUp, Actor = 1, ItemId = 300, ItemGuid = Guid.NewGuid(), Position = new Vector3(1f, 2f, 3f), Text = "绳子" });
            // Actor -1 marks an event with no player; it carries only a value.
            data.Events.Add(new RecordEvent { TimeMs = 900, Type = RecordEventType.DayChanged, Actor = -1, Value = 2 });
            // The three typed arguments carry long.MinValue, non-ASCII text and four floats, to
            // test the widest and least plain values.
            data.Rpcs.Add(new RpcRecord { TimeMs = 200, ViewId = 1001, SenderActor = 2, Method = "RPCA_Test", Args = new[] { new RpcArg { Kind = 6, Int = long.MinValue }, new RpcArg { Kind = 2, Text = "文本" }, new RpcArg { Kind = 5, X = 0.5f, Y = -0.5f, Z = 0.25f, W = 1f } } });
            // This RPC has both a blob and a typed argument; after the round trip only the blob is
            // left.
            data.Rpcs.Add(new RpcRecord { TimeMs = 250, ViewId = 1002, Method = "RPCA_Blob", ArgsBlob = new byte[] { 1, 2, 3 }, Args = new[] { new RpcArg { Kind = 0, Int = 9 } } });
            // The three network events carry bytes, null and an empty array, which must stay
            // distinct after reading back.
            data.NetEvents.Add(new NetEventRecord { TimeMs = 300, Code = 200, Sender = 2, Origin = 1, Content = new byte[] { 5, 6 } });
            data.NetEvents.Add(new NetEventRecord { TimeMs = 310, Code = 204, Sender = 1, Content = null });
            data.NetEvents.Add(new NetEventRecord { TimeMs = 320, Code = 206, Sender = 1, Content = new byte[0] });
            var voice = new VoiceSegment { Actor = 2, StartMs = 400, EndMs = 500 };
            // The voice samples include both short extremes, so 16-bit audio must keep its full
            // range.
            voice.Samples.AddRange(new short[] { 0, short.MaxValue, short.MinValue, -7 });
            data.Voice.Add(voice);
            // A spawn that was later removed, with its removal time and instantiation blob, checks
            // the optional spawn fields.
            data.Spawns.Add(new WorldSpawnRecord { TimeMs = 0, Kind = 1, Slot = -3, Guid = Guid.NewGuid(), Name = "Luggage", Px = 4f, ViewId = 3001, CreatorActor = 2, Removed = true, RemovedTimeMs = 800, InstantiationDataBlob = new byte[] { 9 } });
            return data;
        }

        [Fact]
        public void SerializeThenDeserializeGivesBackEveryPart()
        {
            var src = Sample();
            // A sample earlier than its predecessor is stored as a negative time delta.
            var late = src.Tracks[1].Samples[29];
            // Sample 28 sits at 1400 ms, so 20 gives the last step a delta of 20 - 1400 = -1380.
            late.TimeMs = 20;
            src.Tracks[1].Samples[29] = late;
            byte[] bytes = RecordFile.Serialize(src);
            var back = RecordFile.Deserialize(bytes);

            // TryReadManifest reads only the manifest from the same bytes, and the loop checks
            // that it agrees with the full read.
            Assert.True(RecordFile.TryReadManifest(bytes, out var listed));
            foreach (var m in new[] { back.Manifest, listed })
            {
                Assert.Equal(("a1b2c3d4e5", "Ann", 1700000000123L, "Level_2", 77, "b-9"), (m.sessionId, m.ownerName, m.startUnixMs, m.sceneName, m.mapSeed, m.buildId));
                Assert.Equal(src.Manifest.players, m.players);
            }
            Assert.Equal(2, back.Tracks.Count);
            for (int t = 0; t < 2; t++)
            {
                ActorTrack a = src.Tracks[t], b = back.Tracks[t];
                Assert.Equal((a.Actor, a.PlayerName, a.ViewId, "Body"), (b.Actor, b.PlayerName, b.ViewId, b.VisibleRenderers.Single()));
                // Every field is compared per sample in order, so the -1380 delta must come back
                // as TimeMs 20.
                Assert.Equal(a.Samples.Select(s => (s.TimeMs, s.Px, s.Py, s.Pz, s.Vx, s.Vz, s.Yaw, s.Flags, s.Stamina, s.CarrierIndex, s.ItemId, s.Afflictions[14])),
                    b.Samples.Select(s => (s.TimeMs, s.Px, s.Py, s.Pz, s.Vx, s.Vz, s.Yaw, s.Flags, s.Stamina, s.CarrierIndex, s.ItemId, s.Afflictions[14])));
            }
            Assert.Equal(src.Events.Select(e => (e.TimeMs, e.Type, e.Actor, e.ItemId, e.Value, e.ItemGuid, e.Position.x, e.Position.z, e.Text)),
                back.Events.Select(e => (e.TimeMs, e.Type, e.Actor, e.ItemId, e.Value, e.ItemGuid, e.Position.x, e.Position.z, e.Text)));
            // Digests are compared element by element with their default equality.
            Assert.Equal(src.Digests, back.Digests);
            // Text is normalised with ?? "" because a null string reads back as empty, as the
            // writer test below shows.
            Assert.Equal(src.Rpcs[0].Args.Select(a => (a.Kind, a.Int, a.Text ?? "", a.X, a.Y, a.Z, a.W)), back.Rpcs[0].Args.Select(a => (a.Kind, a.Int, a.Text ?? "", a.X, a.Y, a.Z, a.W)));
            Assert.Equal(("RPCA_Test", 1001, 2), (back.Rpcs[0].Method, back.Rpcs[0].ViewId, back.Rpcs[0].SenderActor));
            // A raw argument blob replaces the typed arguments.
            Assert.Equal(new byte[] { 1, 2, 3 }, back.Rpcs[1].ArgsBlob);
            Assert.Empty(back.Rpcs[1].Args);
            // An RPC saved without a blob reads back with a null blob, not an empty one.
            Assert.Null(back.Rpcs[0].ArgsBlob);
            Assert.Equal(new byte[] { 5, 6 }, back.NetEvents[0].Content);
            Assert.Null(back.NetEvents[1].Content);
            Assert.Equal(new byte[0], back.NetEvents[2].Content);
            // Code 206 is checked to confirm that the event with empty content keeps its code.
            Assert.Equal((byte)206, back.NetEvents[2].Code);
            Assert.Equal(src.Voice[0].Samples, back.Voice[0].Samples);
            Assert.Equal((2, 400, 500), (back.Voice[0].Actor, back.Voice[0].StartMs, back.Voice[0].EndMs));
            WorldSpawnRecord sp = src.Spawns[0], bp = back.Spawns[0];
            // All spawn fields, including Removed and RemovedTimeMs, must survive.
            Assert.Equal((sp.Kind, sp.Slot, sp.Guid, sp.Name, sp.Px, sp.ViewId, sp.CreatorActor, sp.Removed, sp.RemovedTimeMs), (bp.Kind, bp.Slot, bp.Guid, bp.Name, bp.Px, bp.ViewId, bp.CreatorActor, bp.Removed, bp.RemovedTimeMs));
            Assert.Equal(new byte[] { 9 }, bp.InstantiationDataBlob);
        }

        [Fact]
        public void WriterAndReaderKeepEdgeValues()
        {
            var guid = Guid.NewGuid();
            byte[] bytes;
            using (var w = new RecWriter(0))
            {
                // The values sit at zigzag boundaries. 0, -1, 63 and -64 map to 0, 1, 126 and 127
                // and fit one byte, while 64 maps to 128 and needs two bytes, 128 and 1.
                // int.MaxValue and int.MinValue need the longest form.
                foreach (int v in new[] { 0, -1, 63, -64, 64, 300, int.MaxValue, int.MinValue }) w.WriteVarInt(v);
                // A null string is accepted, but it reads back as "" below, unlike null bytes.
                w.WriteString(null);
                w.WriteString("");
                w.WriteString("名字 ok");
                // Null bytes and empty bytes are written differently and read back as null and
                // empty.
                w.WriteBytes(null);
                w.WriteBytes(new byte[0]);
                w.WriteBytes(new byte[] { 7 });
                w.WriteInt(0x01020304);
                w.WriteLong(-2);
                w.WriteFloat(-0.75f);
                w.WriteGuid(guid);
                w.WriteHalf(2.5f);
                w.WriteVector3(new Vector3(1f, -2f, 3.5f));
                w.WriteSByte(-128);
                bytes = w.ToArray();
            }
            // Small negative numbers stay one byte long.
            Assert.Equal(new byte[] { 0, 1, 126, 127, 128, 1 }, bytes.Take(6).ToArray());
            using (var r = new RecReader(bytes))
            {
                // Reads must follow the write order exactly, since the stream carries no field
                // tags.
                Assert.Equal(new[] { 0, -1, 63, -64, 64, 300, int.MaxValue, int.MinValue }, Enumerable.Range(0, 8).Select(_ => r.ReadVarInt()));
                Assert.Equal(new[] { "", "", "名字 ok" }, new[] { r.ReadString(), r.ReadString(), r.ReadString() });
                Assert.Null(r.ReadBytes());
                Assert.Equal(new byte[0], r.ReadBytes());
                Assert.Equal(new byte[] { 7 }, r.ReadBytes());
                Assert.Equal(0x01020304, r.ReadInt());
                Assert.Equal(-2L, r.ReadLong());
                Assert.Equal(-0.75f, r.ReadFloat());
                Assert.Equal(guid, r.ReadGuid());
                Assert.Equal(2.5f, r.ReadHalf());
                var v = r.ReadVector3();
                Assert.Equal((1f, -2f, 3.5f), (v.x, v.y, v.z));
                Assert.Equal((sbyte)-128, r.ReadSByte());
                // No bytes are left over, so every write above had a matching read.
                Assert.False(r.HasMore);
            }
            using (var w = new RecWriter(4))
            {
                w.WriteInt(0x01020304);
                w.WriteUShort(0xA0B0);
                // Ints and ushorts are written little-endian: 0x01020304 becomes 4, 3, 2, 1 and
                // 0xA0B0 becomes B0, A0.
                Assert.Equal(new byte[] { 4, 3, 2, 1, 0xB0, 0xA0 }, w.ToArray());
            }
        }

        [Fact]
        public void DamagedDataIsRejectedOrCutAtTheDamage()
        {
            byte[] bytes = RecordFile.Serialize(Sample());
            // The cut falls in the last chunk (network events).
            byte[] cut = bytes.Take(bytes.Length - 5).ToArray();
            // ThrowsAny allows a subclass of InvalidDataException from the strict read.
            Assert.ThrowsAny<InvalidDataException>(() => RecordFile.Deserialize(cut));
            // The lenient read keeps every chunk before the cut, so tracks, events and RPCs
            // survive and the network events are dropped.
            var kept = RecordFile.Deserialize(cut, true);
            Assert.Equal((2, 2, 2, 0), (kept.Tracks.Count, kept.Events.Count, kept.Rpcs.Count, kept.NetEvents.Count));
            // The manifest stays readable from the cut bytes.
            Assert.True(RecordFile.TryReadManifest(cut, out _));
            byte[] wrongMagic = (byte[])bytes.Clone();
            // XOR with 0xFF flips every bit of the first byte, which breaks the magic check.
            wrongMagic[0] ^= 0xFF;
            Assert.Throws<InvalidDataException>(() => RecordFile.Deserialize(wrongMagic));
            Assert.False(RecordFile.TryReadManifest(wrongMagic, out _));
            // Five continuation bytes followed by 0x01 carry more than 32 bits, so the varint is
            // rejected.
            Assert.Throws<InvalidDataException>(() => new RecReader(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01 }).ReadVarInt());
            // 3 is -2 in zigzag: only -1 (null) is a valid negative length.
            Assert.Throws<InvalidDataException>(() => new RecReader(new byte[] { 3 }).ReadBytes());
            // A length byte of 10 is zigzag 5, but only one byte (65) follows, so the string read
            // runs past the end and throws.
            Assert.Throws<InvalidDataException>(() => new RecReader(new byte[] { 10, 65 }).ReadString());
        }

        [Fact]
        public void HalfAndByteQuantizationRoundAndClamp()
        {
            // 0x3C00 is 1.0 in IEEE 754 half precision.
            Assert.Equal((ushort)0x3C00, HalfUtil.Encode(1f));
            // Halfway between two halves rounds to the even one.
            Assert.Equal((ushort)0x3C00, HalfUtil.Encode(1f + 1f / 2048f));
            // Half precision has a step of 1/1024 near 1. 1 + 1/2048 is the midpoint of 0x3C00 and
            // 0x3C01, and 1 + 3/2048 is the midpoint of 0x3C01 and 0x3C02, so both round to the
            // even code.
            Assert.Equal((ushort)0x3C02, HalfUtil.Encode(1f + 3f / 2048f));
            // 65504 is the largest finite half, 0x7BFF, and 70000 overflows to infinity.
            Assert.Equal((ushort)0x7BFF, HalfUtil.Encode(65504f));
            Assert.Equal(float.PositiveInfinity, HalfUtil.Decode(HalfUtil.Encode(70000f)));
            // 0.1 has no exact half, and 0.099975586 is the nearest.
            Assert.Equal(0.099975586f, HalfUtil.Decode(HalfUtil.Encode(0.1f)));
            // 5e-8 rounds up to the smallest subnormal, 2^-24 ≈ 5.96e-8, while 1e-8 is below half
            // of that and becomes 0.
            Assert.Equal(5.9604645E-08f, HalfUtil.Decode(HalfUtil.Encode(5e-8f)));
            Assert.Equal(0f, HalfUtil.Decode(HalfUtil.Encode(1e-8f)));
            Assert.Equal(-2.5f, HalfUtil.Decode(HalfUtil.Encode(-2.5f)));
            Assert.True(float.IsNaN(HalfUtil.Decode(HalfUtil.Encode(float.NaN))));
            // Byte01 clamps to 0..1 and scales by 255. -1 and NaN give 0, 0.5 gives 127.5 which
            // rounds to 128, and 1 and 7 give 255.
            Assert.Equal(new byte[] { 0, 0, 128, 255, 255 }, new[] { -1f, float.NaN, 0.5f, 1f, 7f }.Select(Quantize.Byte01));
            Assert.Equal(1f, Quantize.Byte01Back(255));
            // CmBack turns centimetres into units: -150 becomes -1.5.
            Assert.Equal(-1.5f, Quantize.CmBack(-150));
            // (int)action indexes the key table, so the settings list must run 0..21 in order.
            Assert.Equal(Enumerable.Range(0, 22), RecordSettings.ReplayKeyActions.Select(a => (int)a));
        }
    }
}
