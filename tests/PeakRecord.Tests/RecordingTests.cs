using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeakRecord.Tests
{
    /// <summary>Recording a climb through the game's own calls.</summary>
    public class RecordingTests
    {
        /// <summary>
        /// Counts frames at 60 per second and runs Boot.Frame once per frame. Each frame, every
        /// given character is nudged 5 mm up and 5 cm forward from its hip. For example, 1.5 s
        /// gives 90 frames and 4.5 m of forward travel per character.
        /// </summary>
        internal static void Walk(Boot boot, float seconds, params Character[] who)
        {
            // Math.Round keeps float error from costing a frame, so 0.5 s is exactly 30 frames.
            for (int i = 0; i < (int)Math.Round(seconds * 60f); i++)
            {
                foreach (Character c in who)
                    GameStandIn.MoveCharacter(c, c.GetBodypart(BodypartType.Hip).Rig.position + new Vector3(0f, 0.005f, 0.05f));
                boot.Run(Boot.Frame);
            }
        }

        /// <summary>
        /// Polls up to 500 times with 10 ms sleeps, about five seconds in all. It checks once more
        /// at the end, so a condition that turned true during the last sleep still passes. It
        /// returns false rather than throwing, which is why callers wrap it in Assert.True.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++) System.Threading.Thread.Sleep(10);
            return condition();
        }

        /// <summary>
        /// Skips null entries and items no longer lying on the ground. First throws if nothing
        /// matches, for example once the only item with that ID has been picked up.
        /// </summary>
        internal static Item GroundItem(ushort itemID) =>
            Item.ALL_ACTIVE_ITEMS.First(x => x != null && x.itemID == itemID && x.itemState == ItemState.Ground);

        /// <summary>
        /// Keeps recording order, so index 0 and ^1 are the earliest and latest events of that
        /// type.
        /// </summary>
        internal static RecordEvent[] Events(RecordData data, RecordEventType type) => data.Events.Where(e => e.Type == type).ToArray();

        [Fact]
        public void ClimbSamplesEveryCharacterIntoTracksAndTheJournalGrowsEachAutosave()
        {
            using var boot = new Boot();
            // With a 2 s interval, 1.5 s of walking must leave the journal untouched, and the next
            // 0.5 s must trigger the first autosave.
            RecordSettings.SetAutoSaveInterval(2f);
            var (me, bob) = boot.EnterLevel();
            string journal = RecordJournal.CurrentPath;
            // The journal already exists once the level is entered; its size here is the baseline
            // each autosave must exceed.
            long first = new FileInfo(journal).Length;
            Walk(boot, 1.5f, me, bob);
            Assert.Equal(first, new FileInfo(journal).Length);
            Walk(boot, 0.5f, me, bob);
            Assert.True(WaitFor(() => new FileInfo(journal).Length > first));
            long second = new FileInfo(journal).Length;
            Walk(boot, 2f, me, bob);
            Assert.True(WaitFor(() => new FileInfo(journal).Length > second));

            RecordData data = PeakRecorder.Instance.Data;
            Assert.Equal(new[] { 1, 2 }, data.Tracks.Select(t => t.Actor).OrderBy(a => a));
            foreach (ActorTrack track in data.Tracks)
            {
                // 4 s have been walked so far, which at about 20 samples a second gives about 80
                // samples; the upper bound allows a few extra from entering the level.
                Assert.InRange(track.Samples.Count, 80, 90);
                // Pairs each sample with the next, so timestamps must strictly increase, with no
                // duplicates.
                Assert.True(track.Samples.Zip(track.Samples.Skip(1), (a, b) => b.TimeMs > a.TimeMs).All(x => x));
                Character c = track.Actor == 1 ? me : bob;
                // Compared to one decimal place, so the newest sample must hold the character's
                // final forward position.
                Assert.Equal(c.GetBodypart(BodypartType.Hip).Rig.position.z, track.Samples[^1].Pz, 1);
            }
            Assert.True(data.Tracks.Single(t => t.Actor == 1).IsLocalOwner);
            Assert.Equal("Bob", data.Tracks.Single(t => t.Actor == 2).PlayerName);

            // An autosave that finds the journal held by another program is written with the next one.
            using (new FileStream(journal, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Walk(boot, 2f, me, bob);
                Assert.True(WaitFor(() => boot.LogText.Contains("录制实时 journal 后台写入失败")));
            }
            // Taken after the handle is released; the following autosave must grow the file past
            // this size.
            long held = new FileInfo(journal).Length;
            Walk(boot, 2f, me, bob);
            Assert.True(WaitFor(() => new FileInfo(journal).Length > held));
            int[] saved = RecordPack.LoadAny(journal, null, out _).Tracks.Single(t => t.Actor == 1).Samples.Select(x => x.TimeMs).ToArray();
            // Gaps between saved timestamps stay between 1 and 100 ms, so samples taken while the
            // file was held were still written by the next autosave.
            Assert.All(saved.Zip(saved.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 1, 100));
        }

        [Fact]
        public void RecordingStartsAtLevelInitOrStartRunWithACharacterButNotOutsideALevel()
        {
            using var boot = new Boot();
            PhotonNetwork.OfflineMode = true;
            // Airport is not an island scene, so InitializeMap there starts nothing and logs the
            // scene name instead.
            SceneManager.LoadScene("Airport");
            boot.Run(0.2f);
            GameStandIn.SpawnLocalCharacter(Vector3.up);
            MapHandler.InitializeMap();
            Assert.False(PeakRecorder.Instance.IsRecording);
            Assert.Contains("非岛屿场景(Airport)", boot.LogText);

            SceneManager.LoadScene("Level_1");
            boot.Run(0.2f);
            // StartRun with no character yet does not start recording; the same call after
            // spawning does.
            RunManager.Instance.StartRun();
            Assert.False(PeakRecorder.Instance.IsRecording);
            GameStandIn.SpawnLocalCharacter(Vector3.up);
            RunManager.Instance.StartRun();
            Assert.True(PeakRecorder.Instance.IsRecording);
            boot.Run(0.5f);
            // Only the local character exists, so exactly one track is sampled.
            Assert.Single(PeakRecorder.Instance.Data.Tracks);

            // With recording disabled, neither StartRun nor InitializeMap after EndGame starts a
            // new recording.
            RecordSettings.SetRecordingEnabled(false);
            RunManager.Instance.EndGame();
            RunManager.Instance.StartRun();
            MapHandler.InitializeMap();
            Assert.False(PeakRecorder.Instance.IsRecording);
        }

        [Fact]
        public void QuitOrPluginDestroyStopsAndExportsTheRecording()
        {
            // Runs the same checks twice: once through application quit, once by destroying the
            // plugin's GameObject. Each pass uses a fresh Boot.
            foreach (bool quit in new[] { true, false })
            {
                using var boot = new Boot();
                var (me, bob) = boot.EnterLevel();
                Walk(boot, 1f, me, bob);
                string journal = RecordJournal.CurrentPath;
                PeakRecorder recorder = PeakRecorder.Instance;
                if (quit) StandInLoop.Quit();
                else
                {
                    UnityEngine.Object.Destroy(boot.Plugin.gameObject);
                    // Destroy takes effect at the end of a frame, so one frame must run before the
                    // recorder is stopped.
                    boot.Run(Boot.Frame);
                }
                Assert.False(recorder.IsRecording);
                // Single fails on zero or several exports, so each stop writes exactly one
                // .peakrec file.
                string exported = Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*.peakrec").Single();
                // The live journal is removed once the export exists.
                Assert.False(File.Exists(journal));
                RecordData data = RecordPack.LoadAny(exported, "", out string error);
                Assert.True(data != null, error);
                Assert.Equal(2, data.Tracks.Count);
                // 1 s of walking at about 20 samples a second gives about 20; more than 15 allows
                // for start-up.
                Assert.True(data.Tracks.All(t => t.Samples.Count > 15));
            }
        }

        [Fact]
        public void GameActionsAndStateChangesBecomeEventsWithActorsAndItems()
        {
            using var boot = new Boot();
            var (me, bob) = boot.EnterLevel();
            boot.Run(0.5f);
            GroundItem(GameStandIn.AppleItemID).Interact(me);
            boot.Run(0.3f);
            GroundItem(GameStandIn.BackpackItemID).Interact(me);
            boot.Run(0.3f);
            // Slot 0 holds the apple, the first item picked up.
            me.refs.items.EquipSlot(0);
            Campfire fire = UnityEngine.Object.FindObjectOfType<Campfire>();
            fire.photonView.RPC("Light_Rpc", RpcTarget.All);
            // Places the character 1.5 m in front of the lit fire and 1 m up, then runs 2.5 s so
            // the held apple cooks.
            GameStandIn.MoveCharacter(me, fire.transform.position + new Vector3(0f, 1f, -1.5f));
            boot.Run(2.5f);
            me.data.currentItem.Consume();
            boot.Run(0.3f);

            Luggage luggage = UnityEngine.Object.FindObjectOfType<Luggage>();
            luggage.photonView.RPC("OpenLuggageRPC", RpcTarget.All, true);
            boot.Run(0.3f);
            GroundItem(GameStandIn.RemedyItemID).Interact(me);
            boot.Run(0.3f);
            // A drop with force 0.8 is recorded as ItemThrown, while the later drop with force 0
            // is recorded as ItemDropped.
            me.photonView.RPC("DropItemRpc", RpcTarget.All, 0.8f, me.refs.items.currentSelectedSlot.Value, me.Center);
            boot.Run(0.3f);
            GroundItem(GameStandIn.RemedyItemID).Interact(bob);
            boot.Run(0.3f);
            bob.data.currentItem.Consume();
            boot.Run(0.3f);
            bob.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, bob.refs.items.currentSelectedSlot.Value, bob.Center);
            boot.Run(0.3f);

            // One carry produces two CarryStart events: actor 1 with target 2 and actor 2 with
            // target 1.
            me.photonView.RPC("RPCA_StartCarry", RpcTarget.All, bob.photonView);
            boot.Run(0.3f);
            // Each state flip is followed by 0.3 s of frames, so the sampler sees every change on
            // its own and emits one event per change.
            bob.data.dead = true;
            boot.Run(0.3f);
            bob.data.dead = false;
            boot.Run(0.3f);
            bob.data.passedOut = bob.data.fullyPassedOut = true;
            boot.Run(0.3f);
            bob.data.passedOut = bob.data.fullyPassedOut = false;
            boot.Run(0.3f);
            VoiceRecordingTests.Say(bob, 0.5f);
            boot.Run(1.5f);
            RunManager.Instance.EndGame();
            RecordData data = PeakRecorder.Instance.Data;

            // An item of 0 accepts any item ID, and the default target of -1 requires an event
            // with no target actor.
            void Has(RecordEventType type, int actor, ushort item = 0, int target = -1) =>
                Assert.Contains(data.Events, e => e.Type == type && e.Actor == actor && (item == 0 || e.ItemId == item) && e.TargetActor == target);
            ushort apple = GameStandIn.AppleItemID, remedy = GameStandIn.RemedyItemID;
            Has(RecordEventType.ItemPickedUp, 1, apple);
            Has(RecordEventType.ItemEquipped, 1, apple);
            Has(RecordEventType.ItemCooked, 1, apple);
            Has(RecordEventType.LuggageOpened, -1);
            Has(RecordEventType.ItemPickedUp, 1, remedy);
            Has(RecordEventType.ItemThrown, 1, remedy);
            Has(RecordEventType.ItemPickedUp, 2, remedy);
            Has(RecordEventType.ItemDropped, 2, remedy);
            Has(RecordEventType.CarryStart, 1, target: 2);
            Has(RecordEventType.CarryStart, 2, target: 1);
            Has(RecordEventType.PlayerDied, 2);
            Has(RecordEventType.PlayerRevived, 2);
            Has(RecordEventType.PassedOut, 2);
            Has(RecordEventType.WokeUp, 2);
            Has(RecordEventType.VoiceStart, 2);
            Has(RecordEventType.VoiceStop, 2);
            // Switching away from or dropping an item with uses is no consume; real uses keep the uses left.
            Assert.Equal(new[] { (1, apple, 0), (2, remedy, 1) }, Events(data, RecordEventType.ItemConsumed).Select(e => ((int)e.Actor, e.ItemId, (int)e.Value)));
            // The 0.8 throw force is stored as 80, the force times 100.
            Assert.Equal(80, Events(data, RecordEventType.ItemThrown).Single().Value);
            Assert.Equal(1, Events(data, RecordEventType.ItemCooked).Single().Value);
            Assert.Equal("Luggage", Events(data, RecordEventType.LuggageOpened).Single().Text);
            RecordEvent lit = Events(data, RecordEventType.CampfireLit).Single();
            Assert.Equal((0, 1), (lit.Value, lit.Slot));
            Assert.Equal(new[] { 1, 2 }, Events(data, RecordEventType.SegmentChanged).Where(e => e.Value == 1).Select(e => (int)e.Actor).OrderBy(a => a));
        }

        [Fact]
        public void BackpackStoresAndPingsAreRecordedWithSlotsAndPosition()
        {
            using var boot = new Boot();
            var (me, bob) = boot.EnterLevel();
            boot.Run(0.5f);
            // The cast fails unless the backpack item spawns as a Backpack.
            Backpack pack = (Backpack)GroundItem(GameStandIn.BackpackItemID);
            GroundItem(GameStandIn.AppleItemID).Interact(me);
            boot.Run(0.3f);
            Assert.True(pack.Stash(me.player.photonView, me.refs.items.currentSelectedSlot.Value));
            pack.Interact(bob);
            UnityEngine.Object.FindObjectOfType<Luggage>().photonView.RPC("OpenLuggageRPC", RpcTarget.All, true);
            boot.Run(0.3f);
            GroundItem(GameStandIn.RemedyItemID).Interact(me);
            byte remedySlot = me.refs.items.currentSelectedSlot.Value;
            // Called on actor 2's view, but the item comes from actor 1's slot and goes into
            // backpack slot 1, so the event is credited to actor 1 with both slots.
            bob.photonView.RPC("RPCAddItemToCharacterBackpack", RpcTarget.All, me.player.photonView, remedySlot, (byte)1);
            PhotonView myPinger = me.GetComponent<PointPinger>().photonView;
            myPinger.RPC("ReceivePoint_Rpc", RpcTarget.All, new Vector3(4f, 5f, 6f), Vector3.left);
            // This second ping by the same actor in the same frame is not recorded: only one ping
            // per actor appears, with the first one's position.
            myPinger.RPC("ReceivePoint_Rpc", RpcTarget.All, new Vector3(9f, 9f, 9f), Vector3.up);
            bob.GetComponent<PointPinger>().photonView.RPC("ReceivePoint_Rpc", RpcTarget.All, new Vector3(7f, 8f, 9f), Vector3.up);
            boot.Run(0.3f);
            RunManager.Instance.EndGame();
            RecordData data = PeakRecorder.Instance.Data;

            RecordEvent[] stored = Events(data, RecordEventType.BackpackStored);
            Assert.Equal(2, stored.Length);
            Assert.Equal((1, 0, 0, GameStandIn.AppleItemID), (stored[0].Actor, stored[0].Slot, stored[0].Slot2, stored[0].ItemId));
            Assert.Equal((1, remedySlot, 1, GameStandIn.RemedyItemID), (stored[1].Actor, stored[1].Slot, stored[1].Slot2, stored[1].ItemId));
            Assert.Equal("Remedy", stored[1].Text);
            RecordEvent[] pings = Events(data, RecordEventType.Ping);
            Assert.Equal(2, pings.Length);
            // For a ping, Velocity carries the direction vector passed with the point.
            Assert.Equal((1, new Vector3(4f, 5f, 6f), Vector3.left), (pings[0].Actor, pings[0].Position, pings[0].Velocity));
            Assert.Equal((2, new Vector3(7f, 8f, 9f)), (pings[1].Actor, pings[1].Position));
        }

        [Fact]
        public void StopReportsTheTimelineAndBatchedStampsAreSpreadOverTheSampledSpan()
        {
            using var boot = new Boot();
            var (me, bob) = boot.EnterLevel();
            Walk(boot, 6f, me, bob);
            RunManager.Instance.EndGame();
            Assert.Contains("事件时间轴=正常", boot.LogText);
            Assert.Contains("[时间轴自检] 结论: 时间轴自洽", boot.LogText);

            // What an older recorder wrote: a thousand network events all stamped in one batch.
            RecordData data = PeakRecorder.Instance.Data;
            int recorded = data.NetEvents.Count;
            // Adds 1200 network events all stamped 500 ms, enough for NeedsRepair to flag the
            // timeline.
            for (int i = 0; i < 1200; i++) data.NetEvents.Add(new NetEventRecord { TimeMs = 500, Code = 201, Sender = 2, Origin = NetEventOrigin.In });
            Assert.True(TimelineRepair.NeedsRepair(data));
            int[] samples = data.Tracks[0].Samples.Select(s => s.TimeMs).ToArray();
            Assert.Contains("时间轴已重建", TimelineRepair.Repair(data));
            // Each sample spans 50 ms, so about 6 s of walking at about 120 samples gives a 6000
            // ms span.
            int duration = data.Tracks.Max(t => t.Samples.Count) * 1000 / 20;
            // Repair spreads the stamps from 0 to the sampled span's end, within 60 ms. It keeps
            // the order non-decreasing and the event count. Sample times stay as they were.
            Assert.Equal(0, data.NetEvents[0].TimeMs);
            Assert.InRange(data.NetEvents[^1].TimeMs, duration - 60, duration + 60);
            Assert.True(data.NetEvents.Zip(data.NetEvents.Skip(1), (a, b) => b.TimeMs >= a.TimeMs).All(x => x));
            Assert.Equal(recorded + 1200, data.NetEvents.Count);
            Assert.Equal(samples, data.Tracks[0].Samples.Select(s => s.TimeMs));
        }

        [Fact]
        public void PerformanceMonitorReportsOnlyWindowsWithSlowFrames()
        {
            using var boot = new Boot();
            boot.EnterLevel();
            // The first 15.5 s covers start-up; the log length afterwards marks where the checked
            // part of the log begins.
            boot.Run(15.5f);
            int clean = boot.LogText.Length;
            boot.Run(15.5f);
            Assert.DoesNotContain("[录制帧体检·掉帧]", boot.LogText.Substring(clean));
            // One 80 ms frame must produce exactly one slow-frame report in the next 15.5 s,
            // naming 80ms as the longest frame and including a distribution line.
            StandInLoop.Step(0.08f);
            boot.Run(15.5f);
            string report = boot.LogText.Substring(clean);
            Assert.Contains("最长单帧 80ms", report);
            Assert.Contains("[帧体检·分布]", report);
            Assert.Equal(1, report.Split("[录制帧体检·掉帧]").Length - 1);
        }

        [Fact]
        public void DetectionSeedsOnTheFirstSampleFollowsFullPassOutAndNoticesGoneCharacters()
        {
            using var boot = new Boot();
            PhotonNetwork.OfflineMode = true;
            SceneManager.LoadScene("Level_1");
            boot.Run(0.2f);
            Character me = GameStandIn.SpawnLocalCharacter(Vector3.up);
            Character bob = GameStandIn.SpawnRemoteCharacter(2, "Bob", new Vector3(2f, 1f, 0f));
            // The dead and carried states are set before InitializeMap, so they are seeded into
            // the first sample's flags and not reported as events.
            bob.data.dead = true;
            me.photonView.RPC("RPCA_StartCarry", RpcTarget.All, bob.photonView);
            MapHandler.InitializeMap();
            boot.Run(0.5f);
            // passedOut without fullyPassedOut yields no PassedOut event.
            me.data.passedOut = true;
            boot.Run(0.5f);
            // Network event code 204 carrying actor 2's view ID, received from sender 2, must
            // produce a PlayerLeft event for actor 2.
            NetworkRecordingTests.Receive(204, new ExitGames.Client.Photon.Hashtable { [(byte)0] = bob.photonView.ViewID }, 2);
            boot.Run(0.5f);
            RunManager.Instance.EndGame();
            RecordData data = PeakRecorder.Instance.Data;

            Assert.DoesNotContain(data.Events, e => e.Type is RecordEventType.PlayerDied or RecordEventType.CarryStart or RecordEventType.PassedOut);
            Assert.True(data.Tracks.Single(t => t.Actor == 2).Samples[0].Flags.HasFlag(CharFlags.Dead | CharFlags.Carried));
            Assert.Equal(2, Events(data, RecordEventType.PlayerLeft).Single().Actor);
        }

        [Fact]
        public void EventsBeyondSixtyASecondAreDroppedAndCounted()
        {
            using var boot = new Boot();
            boot.EnterLevel();
            // Waits past the first second, so all 70 markers fall within one second: 60 are kept
            // and 10 are dropped and counted in the log.
            boot.Run(1.1f);
            for (int i = 0; i < 70; i++) PeakRecorder.Instance.AddMarker("m" + i);
            // After 1.5 s a new second has begun, so "later" is accepted, making 61 markers.
            boot.Run(1.5f);
            PeakRecorder.Instance.AddMarker("later");
            RunManager.Instance.EndGame();
            RecordEvent[] markers = Events(PeakRecorder.Instance.Data, RecordEventType.Marker);
            Assert.Equal(61, markers.Length);
            Assert.Equal("later", markers[^1].Text);
            Assert.Contains("事件限流丢弃了 10 条高频事件", boot.LogText);
        }
    }
}
