using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeakRecord.Tests
{
    /// <summary>Network traffic and identify queries while recording.</summary>
    public class NetworkRecordingTests
    {
        /// <summary>
        /// Reuses RecordingTests' helper for an item lying on the ground, which a character can
        /// pick up with Interact.
        /// </summary>
        static Item GroundItem(ushort itemID) => RecordingTests.GroundItem(itemID);

        /// <summary>An event from another client arrives at this one.</summary>
        internal static void Receive(byte code, object content, int sender)
        {
            EventData received = new EventData { Code = code };
            received.Parameters[245] = content;
            received.Parameters[254] = sender;
            PhotonNetwork.NetworkingClient.OnEvent(received);
        }

        /// <summary>What the owner's client sends for a view on its observation stream (code 201).</summary>
        internal static object[] Observation(PhotonView view)
        {
            // Calls PUN's private OnSerializeWrite by reflection to get the view's entry as its
            // owner would write it; the entry starts with the view ID.
            var data = (List<object>)typeof(PhotonNetwork).GetMethod("OnSerializeWrite", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { view });
            // Wraps the entry as a one-view batch: the server timestamp, a prefix byte 0, then the
            // view entry.
            return new object[] { PhotonNetwork.ServerTimestamp, (byte)0, data.ToArray() };
        }

        [Fact]
        public void RpcsEventsInstantiationsAndStreamsAreRecorded()
        {
            using var boot = new Boot();
            var (me, bob) = boot.EnterLevel();
            boot.Run(0.5f);
            // The spawns are recorded too (the map initialises first); count what comes after them.
            var (spawnRpcs, spawnEvents) = (PeakRecorder.Instance.Data.Rpcs.Count, PeakRecorder.Instance.Data.NetEvents.Count);
            // Pings on the local player's PointPinger view; the RPCs below target All, then Bob's
            // owner, then the local player, alongside one SyncInventory call.
            PhotonView mine = me.GetComponent<PointPinger>().photonView;
            Vector3 point = new Vector3(1f, 2f, 3f);
            mine.RPC("ReceivePoint_Rpc", RpcTarget.All, point, Vector3.up);
            me.player.SyncInventory();
            mine.RPC("ReceivePoint_Rpc", bob.photonView.Owner, point, Vector3.up);
            mine.RPC("ReceivePoint_Rpc", PhotonNetwork.LocalPlayer, point, Vector3.up);
            // Builds an RPC hashtable by PUN's keys: 0 view ID, 2 timestamp, 3 method name, 4
            // arguments, as Bob's client would send it on code 200.
            var fromBob = new Hashtable { [(byte)0] = bob.photonView.ViewID, [(byte)2] = PhotonNetwork.ServerTimestamp, [(byte)3] = "ReceivePoint_Rpc", [(byte)4] = new object[] { point, Vector3.up } };
            Receive(200, fromBob, 2);
            GameObject ghost = PhotonNetwork.Instantiate("PlayerGhost", new Vector3(5f, 1f, 5f), Quaternion.identity, 0, new object[] { 7 });
            int ghostView = ghost.GetComponent<PhotonView>().ViewID;
            // Destroying the ghost should produce the one outgoing destroy event (code 204)
            // asserted below.
            PhotonNetwork.Destroy(ghost);
            // Bob is moved before the batch is taken so the stream carries a fresh position.
            GameStandIn.MoveCharacter(bob, new Vector3(2f, 1f, 9f));
            object[] stream = Observation(bob.photonView);
            Receive(201, stream, 2);
            boot.Run(1f);
            RunManager.Instance.EndGame();
            RecordData data = PeakRecorder.Instance.Data;

            // Picks the first RPC record after the spawn traffic with the given target byte.
            RpcRecord Rpc(byte target) => data.Rpcs.Skip(spawnRpcs).First(r => r.Target == target);
            // The call to All is recorded as sent by actor 1 and executed locally.
            Assert.Equal(("ReceivePoint_Rpc", 1, true), (Rpc(0).Method, Rpc(0).SenderActor, Rpc(0).Local));
            Assert.Equal("SyncInventoryRPC", Rpc(1).Method);
            // The call addressed to Bob's owner is the one recorded with target 7 and player
            // target actor 2.
            Assert.Equal(("ReceivePoint_Rpc", 2), (Rpc(7).Method, Rpc(7).PlayerTargetActor));
            // The hashtable received from actor 2 is recorded with target 8, as not local, with
            // Bob's view ID.
            Assert.Equal((2, false, bob.photonView.ViewID), (Rpc(8).SenderActor, Rpc(8).Local, Rpc(8).ViewId));

            // Counts event records after the spawns by event code and origin.
            int Count(byte code, byte origin) => data.NetEvents.Skip(spawnEvents).Count(n => n.Code == code && n.Origin == origin);
            // Three RPC events went out after the spawns; RPCEndGame sends, which EndGame itself
            // may produce, are subtracted so the count does not depend on them.
            Assert.Equal(3, Count(200, NetEventOrigin.Out) - data.Rpcs.Count(r => r.Method == "RPCEndGame"));
            Assert.Equal(1, Count(200, 2));
            Assert.Equal(2, data.NetEvents.Single(n => n.Code == 200 && n.Origin == NetEventOrigin.In).Sender);
            Assert.Equal(1, Count(202, NetEventOrigin.Out));
            Assert.Equal(1, Count(204, NetEventOrigin.Out));
            Assert.Equal(0, Count(206, NetEventOrigin.Out));
            NetEventRecord observed = data.NetEvents.Single(n => n.Code == 201);
            Assert.Equal((NetEventOrigin.In, (sbyte)2), (observed.Origin, observed.Sender));
            // The recorded content deserializes back to the batch: index 2 is the first view
            // entry, whose element 0 is Bob's view ID.
            Assert.Equal(bob.photonView.ViewID, ((object[])((object[])PunCodec.Deserialize(observed.Content))[2])[0]);

            // Kind 2 spawn records hold network instantiations; the last one is the ghost.
            WorldSpawnRecord spawned = data.Spawns.Last(s => s.Kind == 2);
            Assert.Equal(("PlayerGhost", ghostView), (spawned.Name, spawned.ViewId));
            Assert.Equal(new object[] { 7 }, PunCodec.DeserializeArgs(spawned.InstantiationDataBlob));
            // The point ping RPC also gives a kind 3 spawn at the pinged x and z.
            Assert.Contains(data.Spawns, s => s.Kind == 3 && s.Name == "PointPing" && s.Px == 1f && s.Pz == 3f);
        }

        [Fact]
        public void RpcArgumentsOutsideTheCodecKeepTheirValuesInTheFileAndOlderFilesStillLoad()
        {
            using var boot = new Boot();
            var (me, bob) = boot.EnterLevel();
            // The picked-up apple becomes me.data.currentItem, which is passed as an RPC argument
            // below.
            GroundItem(GameStandIn.AppleItemID).Interact(me);
            boot.Run(0.3f);
            Item apple = me.data.currentItem;
            me.photonView.RPC("RPCA_Args", RpcTarget.Others, bob.photonView, apple, BackpackSlot.BackpackType.Fannypack, bob);
            RunManager.Instance.EndGame();
            string file = null;
            // Ending the game exports the recording; frames run for up to 10 seconds until a
            // .peakrec file appears in the export directory.
            Assert.True(boot.RunUntil(() => (file = Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*.peakrec").FirstOrDefault()) != null, 10f));
            RpcArg[] args = RecordPack.LoadAny(file, "", out _).Rpcs.Single(r => r.Method == "RPCA_Args").Args;
            // The view gives its view ID, the item its itemID with its data guid as text, and both
            // the enum and Bob's character give 2.
            Assert.Equal(new[] { (11, (long)bob.photonView.ViewID, ""), (12, apple.itemID, apple.data.guid.ToString()), (13, 2L, ""), (14, 2L, "") },
                args.Select(a => ((int)a.Kind, a.Int, a.Text ?? "")));

            // Version 22 wrote only the kind byte of these arguments, as it does for null (kind 10).
            var old = new RecordData();
            old.Rpcs.Add(new RpcRecord { Method = "RPCA_Args", Args = Enumerable.Repeat(new RpcArg { Kind = 10 }, 4).ToArray() });
            // The patch below relies on byte 4 of the serialized file holding the format version
            // and on the four one-byte arguments being the file's last four bytes.
            byte[] bytes = RecordFile.Serialize(old);
            bytes[4] = 22;
            for (int k = 0; k < 4; k++) bytes[bytes.Length - 4 + k] = (byte)(11 + k);
            Assert.Equal(new byte[] { 11, 12, 13, 14 }, RecordFile.Deserialize(bytes).Rpcs.Single().Args.Select(a => a.Kind));
        }

        /// <summary>
        /// Static because the Harmony prefix below is a static method; it is cleared before use.
        /// </summary>
        static readonly List<(byte code, Hashtable content, RaiseEventOptions options)> Sent = new List<(byte, Hashtable, RaiseEventOptions)>();

        static void CaptureSend(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions)
        {
            // A prefix returning void lets RaiseEventInternal still run; only identify traffic
            // (code 220) is kept.
            if (eventCode == 220) Sent.Add((eventCode, (Hashtable)eventContent, raiseEventOptions));
        }

        [Fact]
        public void IdentifyQueriesGetAReplyOnlyToTheAskerWithTheRecordingState()
        {
            using var boot = new Boot();
            var harmony = new Harmony("PeakRecord.Tests.IdentifySends");
            harmony.Patch(AccessTools.Method(typeof(PhotonNetwork), "RaiseEventInternal"), prefix: new HarmonyMethod(typeof(NetworkRecordingTests), nameof(CaptureSend)));
            Sent.Clear();
            try
            {
                // Identify replies are checked in an online room, and the last part of the test
                // checks that offline mode gives none.
                PhotonNetwork.ConnectUsingSettings();
                PhotonNetwork.CreateRoom("climb");
                SceneManager.LoadScene("Level_1");
                boot.Run(0.2f);
                GameStandIn.SpawnLocalCharacter(Vector3.up);
                GameStandIn.SpawnRemoteCharacter(2, "Bob", new Vector3(2f, 1f, 0f));
                MapHandler.InitializeMap();
                boot.Run(1f);
                Receive(220, new Hashtable { [(byte)1] = (byte)1 }, 2);
                Receive(220, new Hashtable { [(byte)1] = (byte)3 }, 2);
                Receive(220, new Hashtable { [(byte)1] = (byte)2 }, 0);
                // Query types 1 and 3 from actor 2, and type 2 from actor 0, all get no reply.
                Assert.Empty(Sent);

                Receive(220, new Hashtable { [(byte)1] = (byte)2 }, 2);
                var reply = Sent.Single();
                // The reply goes to the asking actor alone.
                Assert.Equal(new[] { 2 }, reply.options.TargetActors);
                PeakRecorder recorder = PeakRecorder.Instance;
                // Reply type 3 carries the plug-in version, the values false and true under keys 3
                // and 4, the first eight characters of the session ID and the current sample
                // count.
                Assert.Equal((byte)3, reply.content[(byte)1]);
                Assert.Equal(Plugin.Version, reply.content[(byte)2]);
                Assert.Equal(false, reply.content[(byte)3]);
                Assert.Equal(true, reply.content[(byte)4]);
                Assert.Equal(recorder.SessionId.Substring(0, 8), reply.content[(byte)8]);
                Assert.Equal(recorder.SampleCount, reply.content[(byte)7]);
                // The identify query itself is not kept as a recorded event.
                Assert.DoesNotContain(recorder.Data.NetEvents, n => n.Code == 220);

                RunManager.Instance.EndGame();
                Receive(220, new Hashtable { [(byte)1] = (byte)2 }, 2);
                Hashtable idle = Sent.Last().content;
                // After EndGame a query still gets a reply, now with key 4 false and no key 5.
                Assert.Equal((2, false), (Sent.Count, idle[(byte)4]));
                Assert.False(idle.ContainsKey((byte)5));

                PhotonNetwork.Disconnect();
                PhotonNetwork.OfflineMode = true;
                Receive(220, new Hashtable { [(byte)1] = (byte)2 }, 2);
                // Once disconnected and offline, a query gets no reply, so the count stays at 2.
                Assert.Equal(2, Sent.Count);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        [Fact]
        public void OwnStreamsAreCapturedWhenAloneAndReceivedStreamsBecomeSyncsWithNetEventsOff()
        {
            using (var boot = new Boot())
            {
                PhotonNetwork.OfflineMode = true;
                SceneManager.LoadScene("Level_1");
                boot.Run(0.2f);
                Character me = GameStandIn.SpawnLocalCharacter(Vector3.up);
                MapHandler.InitializeMap();
                boot.Run(1f);
                // Alone in an offline room, the local player's own observation stream is recorded
                // as an outgoing code 206 event from actor 1.
                NetEventRecord own = PeakRecorder.Instance.Data.NetEvents.First(n => n.Code == 206);
                Assert.Equal((NetEventOrigin.Out, (sbyte)1), (own.Origin, own.Sender));
                Assert.Contains(PeakRecorder.Instance.Data.NetEvents, n => n.Code == 206
                    && (int)((object[])((object[])PunCodec.Deserialize(n.Content))[2])[0] == me.photonView.ViewID);
            }

            using (var boot = new Boot(root =>
            {
                Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config", "PeakRecord"));
                // The settings file turns net event recording off for this boot only.
                File.WriteAllText(Path.Combine(root, "BepInEx", "config", "PeakRecord", "settings.json"), "{ \"netEvents\": false }");
            }))
            {
                try
                {
                    PhotonNetwork.OfflineMode = true;
                    SceneManager.LoadScene("Level_1");
                    boot.Run(0.2f);
                    Character me = GameStandIn.SpawnLocalCharacter(Vector3.up);
                    Character bob = GameStandIn.SpawnRemoteCharacter(2, "Bob", new Vector3(2f, 1f, 0f));
                    // The batch is taken once here and reused for both recordings below.
                    object[] stream = Observation(bob.photonView);
                    MapHandler.InitializeMap();
                    boot.Run(0.5f);
                    GroundItem(GameStandIn.AppleItemID).Interact(me);
                    Receive(201, stream, 2);
                    boot.Run(1f);
                    RecordData data = PeakRecorder.Instance.Data;
                    Assert.Empty(data.NetEvents);
                    // With net events off, the received batch is kept only as one SyncRecord for
                    // Bob's view from actor 2.
                    SyncRecord sync = data.Syncs.Single();
                    Assert.Equal((bob.photonView.ViewID, 2), (sync.ViewId, sync.SenderActor));
                    Assert.Contains(data.Inventories, i => i.Actor == 1 && i.ItemIds.SequenceEqual(new[] { GameStandIn.AppleItemID }));

                    // The next recording in the process starts with its own caps, item slots and visual paths.
                    boot.Run(1f);
                    // 40000 RPCs and 112 batches padded with 600000 bytes each (67,200,000 bytes
                    // in all) fill the first recording before EndGame.
                    for (int i = 0; i < 40000; i++) me.photonView.RPC("RPCA_Args", RpcTarget.Others);
                    object[] heavy = ((object[])stream[2]).Append(new byte[600000]).ToArray();
                    for (int i = 0; i < 112; i++) Receive(201, new object[] { PhotonNetwork.ServerTimestamp, (byte)0, heavy }, 2);
                    RunManager.Instance.EndGame();
                    RunManager.Instance.StartRun();
                    boot.Run(2f);
                    me.photonView.RPC("RPCA_Args", RpcTarget.Others);
                    Receive(201, stream, 2);
                    data = PeakRecorder.Instance.Data;
                    // The new run records the one RPC and the one batch that follow it, so the
                    // first recording's load does not carry over.
                    Assert.Equal((1, 1), (data.Syncs.Count, data.Rpcs.Count(r => r.Method == "RPCA_Args")));
                    Assert.NotNull(data.Visuals.First(v => v.Actor == 1).Paths);
                    WorldItemState[] states = data.ItemSnapshots.SelectMany(s => s.Items).ToArray();
                    Assert.NotEmpty(states);
                    // Each item state in the new recording's snapshots matches a kind 0 spawn with
                    // the same slot.
                    Assert.All(states, i => Assert.Contains(data.Spawns, s => s.Kind == 0 && s.Slot == i.Slot));
                }
                finally { typeof(RecordSettings).GetProperty(nameof(RecordSettings.NetEventsEnabled)).SetValue(null, true); }
            }
        }

        [Fact]
        public void CrowdedRoomsThinFarIdleItemsOutOfReceivedStreamsButKeepThePlayers()
        {
            using var boot = new Boot();
            var (me, bob) = boot.EnterLevel();
            // Four players in the room in total, which is the crowded case being tested.
            GameStandIn.SpawnRemoteCharacter(3, "Carl", new Vector3(4f, 1f, 0f));
            GameStandIn.SpawnRemoteCharacter(4, "Dan", new Vector3(6f, 1f, 0f));
            int[] far = Enumerable.Range(0, 4).Select(i =>
            {
                GameObject apple = PhotonNetwork.Instantiate("0_Items/Apple", new Vector3(i, 0f, 300f), Quaternion.identity);
                // Sleeping rigidbodies make the apples idle; at z = 300 they are far from the
                // players.
                apple.GetComponent<Rigidbody>().Sleep();
                return apple.GetComponent<PhotonView>().ViewID;
            }).ToArray();
            boot.Run(0.2f);
            // An entry shaped like a view entry in an observation batch: view ID, false, null,
            // then a position 300 units out and an identity rotation.
            object Idle(int view) => new object[] { view, false, null, new Vector3(0f, 0f, 300f), Quaternion.identity };
            object bobs = Observation(bob.photonView)[2];
            Receive(201, new object[] { PhotonNetwork.ServerTimestamp, (byte)0, bobs, Idle(far[0]), Idle(far[1]), Idle(far[2]), Idle(far[3]) }, 2);
            Receive(201, new object[] { PhotonNetwork.ServerTimestamp, (byte)0, Idle(far[0]) }, 2);
            RunManager.Instance.EndGame();

            object[] kept = (object[])PunCodec.Deserialize(PeakRecorder.Instance.Data.NetEvents.Single(n => n.Code == 201).Content);
            // Bob's entry stays, while far[0] and far[2] are dropped from the recorded batch.
            Assert.Equal(new[] { bob.photonView.ViewID, far[1], far[3] }, kept.Skip(2).Select(m => (int)((object[])m)[0]));
            Assert.Contains("跳过 3 条不含玩家角色的不可靠观察批次", boot.LogText);
        }
    }
}
