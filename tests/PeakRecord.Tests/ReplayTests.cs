/*
 * Builds two recordings once and shares them through an xUnit collection fixture, then replays
 * them through the plugin's menu and checks what the replay does to the game. RecordedClimbs plays
 * both climbs and keeps each exported file's name and bytes. ReplayTestBase.Start writes one of
 * those files into a fresh boot's export folder along with the settings, and ReplayFromMenu clicks
 * through until a ReplayEngine is active. Each test then steps frames with Play or Key and checks
 * avatars, events, logs and files against what the fixture scripted. The frame indices in the
 * fixture (voice at 30, pickup at 60, drop at 120, campfire at 180) are the moments the tests
 * later look for.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static PeakRecord.Tests.RecordUITests;

namespace PeakRecord.Tests
{
    /// <summary>
    /// Two climbs played through the game and exported once for all replay tests: a long one with two
    /// players (Bob speaks, a pickup, a drop, the campfire, then a long walk), and a short solo one,
    /// whose observation streams the recorder captures itself.
    /// </summary>
    public sealed class RecordedClimbs
    {
        public (string Name, byte[] Bytes) Duo { get; }
        public (string Name, byte[] Bytes) Solo { get; }

        /// <summary>
        /// Each climb gets its own Boot, which is disposed before the next one starts. Each climb
        /// is exported by ending the game, so the loop indices decide when every scripted event
        /// lands in the file.
        /// </summary>
        public RecordedClimbs()
        {
            using (var boot = new Boot())
            {
                var (me, bob) = boot.EnterLevel();
                // Actor 2's stamina is set only here; the replay test later expects 0.4 on his
                // avatar and the text 40 on the stamina bar.
                bob.data.currentStamina = 0.4f;
                for (int i = 0; i < 300; i++)
                {
                    // t is seconds into the climb. Actor 1 rises and moves forward faster than
                    // actor 2, so the two tracks differ on every axis.
                    float t = i * Boot.Frame;
                    GameStandIn.MoveCharacter(me, new Vector3(t, 1f + t * 0.5f, t * 2f));
                    GameStandIn.MoveCharacter(bob, new Vector3(2f + t, 1f, t * 1.5f));
                    if (i == 30) Speak(bob);
                    // Picks up the first item lying on the ground. The drop at frame 120 releases
                    // it, and the pickup test reads the held item halfway between these two
                    // events.
                    if (i == 60) Item.ALL_ACTIVE_ITEMS.First(x => x != null && x.itemState == ItemState.Ground).Interact(me);
                    if (i == 120)
                        me.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, me.refs.items.currentSelectedSlot.Value, me.Center + me.transform.forward);
                    // Lighting the campfire at frame 180 is why the replay expects the fire to be
                    // unlit at the start and lit by the 50 s mark.
                    if (i == 180) UnityEngine.Object.FindObjectOfType<Campfire>().photonView.RPC("Light_Rpc", RpcTarget.All);
                    StandInLoop.Step(Boot.Frame);
                }
                // A long walk at 20 fps, so the region after the campfire has a safe middle to seek in.
                for (int i = 0; i < 1600; i++)
                {
                    // Each 0.05 s step moves both players 0.05 along z, which is one unit per
                    // second, so z minus the replay's seconds stays constant. Actor 1 walks from z
                    // 10 and actor 2 from z 7.5, which is why the tests check ranges 2.5 apart.
                    GameStandIn.MoveCharacter(me, new Vector3(5f, 3.5f, 10f + i * 0.05f));
                    GameStandIn.MoveCharacter(bob, new Vector3(7f, 1f, 7.5f + i * 0.05f));
                    StandInLoop.Step(0.05f);
                }
                // The walk adds 1600 × 0.05 s = 80 s after the 300 scripted frames.
                Duo = Export(boot);
            }
            using (var boot = new Boot())
            {
                // The solo climb sets up offline mode, the level and a single spawned character
                // itself, instead of using EnterLevel's pair. Its campfire at frame 120 is checked
                // as lit after the replay.
                PhotonNetwork.OfflineMode = true;
                SceneManager.LoadScene("Level_1");
                boot.Run(0.2f);
                MapHandler.InitializeMap();
                Character me = GameStandIn.SpawnLocalCharacter(new Vector3(0f, 1f, 0f));
                RunManager.Instance.StartRun();
                for (int i = 0; i < 240; i++)
                {
                    GameStandIn.MoveCharacter(me, new Vector3(0f, 1f, i * 0.05f));
                    if (i == 120) UnityEngine.Object.FindObjectOfType<Campfire>().photonView.RPC("Light_Rpc", RpcTarget.All);
                    StandInLoop.Step(Boot.Frame);
                }
                Solo = Export(boot);
            }
        }

        /// <summary>Bob's voice arrives: his speaker source plays half a second of tone.</summary>
        static void Speak(Character who)
        {
            AudioSource speaker = who.GetComponentInChildren<CharacterVoiceHandler>().GetComponent<AudioSource>();
            // 24000 samples at 48000 Hz is half a second of tone.
            var tone = new float[24000];
            for (int i = 0; i < tone.Length; i++) tone[i] = 0.3f * Mathf.Sin(i * 0.06f);
            speaker.clip = AudioClip.Create("speech", tone.Length, 1, 48000, false);
            speaker.clip.SetData(tone, 0);
            speaker.Play();
        }

        static (string, byte[]) Export(Boot boot)
        {
            RunManager.Instance.EndGame();
            string file = null;
            // The assignment inside the condition keeps the path that was found. RunUntil allows
            // up to 10 s for the export, and the assert fails if no .peakrec appears.
            Assert.True(boot.RunUntil(() => (file = Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*.peakrec").FirstOrDefault()) != null, 10f));
            return (Path.GetFileName(file), File.ReadAllBytes(file));
        }
    }

    /// <summary>
    /// xUnit builds RecordedClimbs once for every class in the Replay collection and runs those
    /// classes one after another, so both climbs are played only once.
    /// </summary>
    [CollectionDefinition("Replay")]
    public sealed class ReplayCollection : ICollectionFixture<RecordedClimbs> { }

    /// <summary>Boots with a recorded file in the export folder and replays it as a player would.</summary>
    [Collection("Replay")]
    public abstract class ReplayTestBase : IDisposable
    {
        /// <summary>
        /// Start trims the closing brace so that extra settings can be appended inside the same
        /// object.
        /// </summary>
        const string English = "{\"language\":1,\"menuKey\":0,\"markerKey\":0,\"password\":\"\"}";
        readonly RecordedClimbs _climbs;
        /// <summary>
        /// Set by Start and disposed after each test; it stays null if a test never calls Start.
        /// </summary>
        protected Boot _boot;

        protected ReplayTestBase(RecordedClimbs climbs) => _climbs = climbs;

        protected (string Name, byte[] Bytes) Duo => _climbs.Duo;
        protected (string Name, byte[] Bytes) Solo => _climbs.Solo;

        public void Dispose() => _boot?.Dispose();

        /// <summary>Boots with the settings (English, plus extra ones) and the file in the export folder.</summary>
        protected Boot Start((string Name, byte[] Bytes) file, string extraSettings = "")
        {
            // Example: with extraSettings ",\"perfSweep\":true" the written text ends in
            // ,"perfSweep":true} inside the same object. With the default empty string, the
            // English settings are written unchanged.
            return _boot = new Boot(root =>
            {
                string dir = Path.Combine(root, "BepInEx", "config", "PeakRecord");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "settings.json"), English.TrimEnd('}') + extraSettings + "}");
                Directory.CreateDirectory(RecordPack.DefaultExportDirectory());
                File.WriteAllBytes(Path.Combine(RecordPack.DefaultExportDirectory(), file.Name), file.Bytes);
            });
        }

        /// <summary>Menu → Files → the file's row → Replay, then frames until the engine plays.</summary>
        protected ReplayEngine ReplayFromMenu(string name)
        {
            ClickReplay(name);
            // The boot's log text is the failure message, so a replay that never becomes active
            // shows why.
            Assert.True(_boot.RunUntil(() => ReplayEngine.Instance != null && ReplayEngine.Instance.Active, 10f), _boot.LogText);
            return ReplayEngine.Instance;
        }

        protected void ClickReplay(string name)
        {
            OpenMenu(_boot);
            Click("文件");
            // Buttons are searched including inactive ones. The first row whose text contains the
            // name is selected before the replay button is pressed.
            Window.GetComponentsInChildren<UnityEngine.UI.Button>(true)
                .First(b => b.GetComponentInChildren<TMPro.TMP_Text>(true).text.Contains(name)).onClick.Invoke();
            Click("Replay Selected File");
        }

        /// <summary>Runs frames of dt seconds until the condition holds (false at the cap).</summary>
        protected static bool Play(Func<bool> until, float capSeconds, float dt = 0.1f)
        {
            // The condition is checked before every step and once more after the cap, so a
            // condition that is already true costs no frames. For example, a 1 s cap with dt 0.1
            // gives about ten steps, and float rounding can add one.
            for (float t = 0f; t < capSeconds; t += dt)
            {
                if (until()) return true;
                StandInLoop.Step(dt);
            }
            return until();
        }

        protected static void Key(KeyCode key)
        {
            // Two frames run after the press before the caller continues.
            StandInLoop.Press(key);
            StandInLoop.Step(Boot.Frame);
            StandInLoop.Step(Boot.Frame);
        }

        /// <summary>
        /// Single throws unless exactly one avatar has that actor number.
        /// </summary>
        protected static ReplayAvatar Avatar(ReplayEngine engine, int actor) => engine.Avatars.Single(a => a.Actor == actor);

        protected static Vector3 Hip(Character c) => c.GetBodypart(BodypartType.Hip).Rig.position;

        protected static void ExitByEscTwice()
        {
            // Tests check the title scene and a null engine immediately after these two presses
            // and the extra frame.
            Key(KeyCode.Escape);
            Key(KeyCode.Escape);
            StandInLoop.Step(Boot.Frame);
        }
    }

    /// <summary>Replaying a file: start, native network replay, timeline repair, game changes, reports, markers.</summary>
    public class ReplayTests : ReplayTestBase
    {
        public ReplayTests(RecordedClimbs climbs) : base(climbs) { }

        [Fact]
        public void FileReplaysFromTheMenuToItsEnd()
        {
            Start(Duo);
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            Assert.Equal("Level_1", SceneManager.GetActiveScene().name);
            // Actors 1 and 2 are the two players that EnterLevel created in the fixture.
            Assert.Equal(new[] { 1, 2 }, engine.Avatars.Select(a => a.Actor).OrderBy(a => a));
            Campfire fire = UnityEngine.Object.FindObjectOfType<Campfire>();
            Assert.False(fire.Lit);

            // Bob's recorded voice plays from his avatar.
            AudioSource voice = Avatar(engine, 2).VoiceSource;
            // The voice begins at fixture frame 30, so it must start playing within 2 s of
            // frame-sized steps.
            Assert.True(Play(() => voice.isPlaying, 2f, Boot.Frame));
            Assert.StartsWith("voice_2_", voice.clip.name);

            // Positions and state follow the recorded tracks; the recorded campfire lights.
            Assert.True(Play(() => engine.PlayheadMs >= 50000f, 60f));
            // At a playhead of 50 s, actor 1's hip z minus 50 must lie in 4.5–5.5. Because z grows
            // one unit per second during the walk, this difference is the walk's constant offset.
            Assert.InRange(Hip(Avatar(engine, 1).Character).z - engine.PlayheadMs / 1000f, 4.5f, 5.5f);
            Assert.Equal(0.4f, Avatar(engine, 2).Character.data.currentStamina, 2);
            Assert.True(fire.Lit);

            // Runs to the end of the file. A file the recorder has just made is expected to
            // produce no repair log line, unlike the broken-timeline test.
            Assert.True(Play(() => engine.StatusText.StartsWith("回放已结束"), 60f));
            Assert.True(engine.Ended);
            Assert.False(engine.Playing);
            Assert.DoesNotContain("[时间轴修复]", _boot.LogText);
        }

        [Fact]
        public void FilesTabMergesClimbsOnOneClockAndNamesAnUnreadableFile()
        {
            Start(Duo);
            string dir = RecordPack.DefaultExportDirectory(), next = Path.Combine(dir, "next.peakrec");
            // The stand-ins run ahead of the wall clock: the next climb is stamped as started 2 s after this one's end.
            RecordData data = RecordPack.LoadAny(Path.Combine(dir, Duo.Name), "", out _);
            // Example: a DurationMs of 85000 gives an offset of 87000, so the copy starts 2 s
            // after the first climb ends.
            int offset = data.DurationMs + 2000;
            data.Manifest.startUnixMs += offset;
            RecordPack.Save(next, data, "", PackCompressionAlgorithm.Deflate, PackCompressionMode.Fastest, false);
            // An invalid file sits beside the two good ones, so the merge status must list it as
            // unreadable.
            File.WriteAllText(Path.Combine(dir, "notes.peakrec"), "not a recording");

            OpenMenu(_boot);
            Click("文件");
            Click("Merge All Files");
            // Only two files merge, and notes.peakrec appears after the failure line together with
            // its error.
            Assert.Matches("^合并 2 个文件完成。 已导出: .+\n以下文件读取失败: notes.peakrec: ", Status);
            Click("Replay Selected File");
            Assert.True(_boot.RunUntil(() => ReplayEngine.Instance != null && ReplayEngine.Instance.Active, 10f), _boot.LogText);
            ReplayEngine engine = ReplayEngine.Instance;
            // Checks that the file now being replayed is the merged one.
            Assert.True(engine.Data.Manifest.merged);

            // The first climb's walk, then past its run's end the second's walk from its offset on.
            foreach (int at in new[] { 50000, offset + 50000 })
            {
                Assert.True(Play(() => engine.PlayheadMs >= at, 120f));
                // For at = offset + 50000, walked = (PlayheadMs − offset)/1000, which is the
                // seconds into the second climb; for the first climb, walked is simply the
                // playhead in seconds.
                float walked = (engine.PlayheadMs - at + 50000) / 1000f;
                Assert.InRange(Hip(Avatar(engine, 1).Character).z - walked, 4.5f, 5.5f);
                Assert.InRange(Hip(Avatar(engine, 2).Character).z - walked, 2f, 3f);
            }
            Assert.True(Play(() => engine.Ended, 60f));
            // The merged timeline ends where the second climb does: its offset plus its own
            // duration.
            Assert.Equal(offset + data.DurationMs, engine.PlayheadMs, 0);
        }

        [Fact]
        public void ReplayedAvatarHoldsThePickedUpItemUntilTheDrop()
        {
            Start(Duo);
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            RecordEvent pickup = engine.Data.Events.First(e => e.Type == RecordEventType.ItemPickedUp && e.Actor == 1);
            RecordEvent drop = engine.Data.Events.First(e => e.Type == RecordEventType.ItemDropped && e.Actor == 1);
            // Example: a pickup at 1000 ms and a drop at 2000 ms make the test stop at 1500 ms,
            // when the item must still be held.
            Assert.True(Play(() => engine.PlayheadMs >= (pickup.TimeMs + drop.TimeMs) / 2, 10f, Boot.Frame));
            Item held = Avatar(engine, 1).Character.data.currentItem;
            Assert.NotNull(held);
            Assert.Equal(pickup.ItemId, held.itemID);
        }

        [Fact]
        public void NativeReplayRunsInAnOfflineRoomOfTheRecordedPlayers()
        {
            Start(Solo);
            ReplayEngine engine = ReplayFromMenu(Solo.Name);
            Assert.True(PhotonNetwork.OfflineMode);
            Assert.Equal("PeakRecord-Replay", PhotonNetwork.CurrentRoom.Name);
            // The room holds recorded actor 1 and actor 200, and 200 is the local player, so the
            // local player is not one of the recorded actors.
            Assert.Equal(new[] { 1, 200 }, PhotonNetwork.CurrentRoom.Players.Keys.OrderBy(k => k));
            Assert.Equal(200, PhotonNetwork.LocalPlayer.ActorNumber);
            Assert.Contains("角色驱动方式=游戏原生观察流(CharacterSyncer)", _boot.LogText);

            // EventInjected is a running count, so the difference across the replay counts this
            // file's injections. That number must equal every net event not marked Skip.
            int injected = NetReplay.EventInjected;
            Character avatar = Avatar(engine, 1).Character;
            Assert.True(Play(() => engine.Ended, 10f, Boot.Frame));
            // Recorded spawns, RPCs and observation streams went through the game's own handlers.
            Assert.Equal(engine.Data.NetEvents.Count(e => !e.Skip), NetReplay.EventInjected - injected);
            // Photon view 1003 must carry an Item once the replay ends.
            Assert.NotNull(PhotonView.Find(1003).GetComponent<Item>());
            Assert.True(UnityEngine.Object.FindObjectOfType<Campfire>().Lit);
            // The avatar's hip must end within 0.5 on z of the recorded track's last sample.
            Assert.InRange(Hip(avatar).z - engine.Data.Tracks[0].Samples.Last().Position.z, -0.5f, 0.5f);

            // Esc twice leaves the replay: the room is gone and Photon is online-capable again.
            ExitByEscTwice();
            Assert.Equal("Title", SceneManager.GetActiveScene().name);
            Assert.Null(ReplayEngine.Instance);
            Assert.False(PhotonNetwork.OfflineMode);
        }

        [Fact]
        public void ReplayRefusedInAnOnlineRoomLeavesTheNextClimbRecorded()
        {
            Start(Duo);
            // The replay is attempted while in an online room; the log line and the null engine
            // show that it was cancelled.
            PhotonNetwork.ConnectUsingSettings();
            PhotonNetwork.CreateRoom("climb");
            ClickReplay(Duo.Name);
            _boot.Run(1f);
            Assert.Contains("本次回放已取消", _boot.LogText);
            Assert.Null(ReplayEngine.Instance);

            // After leaving the room the next climb spawns the local character and is recorded.
            PhotonNetwork.Disconnect();
            var (me, _) = _boot.EnterLevel();
            Assert.NotNull(me);
            Assert.True(PeakRecorder.Instance.IsRecording);
            RunManager.Instance.EndGame();
            // Expects two files: the copied Duo file and the new climb's export.
            Assert.True(_boot.RunUntil(() => Directory.GetFiles(RecordPack.DefaultExportDirectory(), "*.peakrec").Length == 2, 10f));
        }

        [Fact]
        public void BrokenTimelineIsRepairedWhenTheReplayStarts()
        {
            Start(Solo);
            string path = Path.Combine(RecordPack.DefaultExportDirectory(), Solo.Name);
            RecordData data = RecordPack.LoadAny(path, "", out _);
            // An older recorder stamped every event alike and put the voice far past the end.
            var streams = data.NetEvents.Where(e => e.Code == 206).ToList();
            // Code-206 events are copied in whole passes, so the count can end above 1200 by less
            // than one pass.
            while (data.NetEvents.Count < 1200)
                foreach (NetEventRecord e in streams) data.NetEvents.Add(new NetEventRecord { Code = e.Code, Sender = e.Sender, Content = e.Content });
            // With every time zeroed and the voice at 900000–900300 ms, the replay must rebuild
            // times from 0 to 5000 in sorted order and pull the voice's end into 300–5000.
            foreach (NetEventRecord e in data.NetEvents) e.TimeMs = 0;
            data.Voice.Clear();
            var voice = new VoiceSegment { Actor = 1, StartMs = 900000, EndMs = 900300 };
            voice.Samples.AddRange(new short[4800]);
            data.Voice.Add(voice);
            // Overwrites the exported file, so ReplayFromMenu loads the broken copy.
            RecordPack.Save(path, data, "", PackCompressionAlgorithm.Deflate, PackCompressionMode.Fastest, false);

            ReplayEngine engine = ReplayFromMenu(Solo.Name);
            Assert.Contains("[时间轴修复] 时间轴已重建", _boot.LogText);
            Assert.Contains("[语音体检] 修复后", _boot.LogText);
            var times = engine.Data.NetEvents.Select(e => e.TimeMs).ToList();
            Assert.Equal(0, times[0]);
            Assert.Equal(5000, times.Last());
            Assert.Equal(times.OrderBy(t => t), times);
            Assert.InRange(engine.Data.Voice[0].EndMs, 300, 5000);
            Assert.True(Play(() => engine.Ended, 10f));
        }

        [Fact]
        public void ReplayChangesTheGameWhileItRuns()
        {
            Start(Duo);
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            // After these two keys and a second of play, the test expects actor 2 to be the
            // watched character.
            Key(KeyCode.V);
            Key(KeyCode.RightBracket);
            Play(() => false, 1f);
            Character bob = Avatar(engine, 2).Character;

            // The game's HUD and camera show the watched player; the stamina bar carries his numbers.
            Assert.Same(bob, MainCameraMovement.specCharacter);
            GUIManager gui = GUIManager.instance;
            Assert.True(gui.hudCanvas.enabled);
            Assert.Equal("Bob · 玩家 2", gui.spectatingNameText.text);
            Assert.Equal(bob.GetCameraPos(0f), MainCamera.instance.transform.position);
            StaminaBar bar = UnityEngine.Object.FindObjectOfType<StaminaBar>();
            // The 0.4 stamina set in the fixture appears as the text 40.
            Assert.Equal("40", bar.staminaBar.GetComponentInChildren<TMPro.TMP_Text>().text);

            // No player spawns, no save, no pop-up.
            int characters = UnityEngine.Object.FindObjectsOfType<Character>().Length;
            // The character count taken before must not change, because spawning is blocked while
            // the replay runs.
            GameStandIn.SpawnLocalCharacter(Vector3.zero);
            Assert.Equal(characters, UnityEngine.Object.FindObjectsOfType<Character>().Length);
            Peak.Quicksave.SaveNow();
            // The quicksave must write no file.
            Assert.False(File.Exists(Peak.Quicksave.SavePath));
            int modals = Zorro.UI.Modal.Modal.Open.Count;
            Zorro.UI.Modal.Modal.OpenModal("Disconnected", "offline");
            // The number of open modals must not grow.
            Assert.Equal(modals, Zorro.UI.Modal.Modal.Open.Count);

            // The pause menu's quit leaves the replay for the title screen.
            gui.pauseMenu.GetComponent<PauseMenuMainPage>().Quit();
            StandInLoop.Step(Boot.Frame);
            Assert.Equal("Title", SceneManager.GetActiveScene().name);
            Assert.Null(ReplayEngine.Instance);
            // Quitting must also clear the recorder's replay flag, not just change the scene.
            Assert.False(PeakRecorder.ReplayActive);
        }

        [Fact]
        public void PerformanceReportsComeEveryFifteenSecondsOfReplay()
        {
            // Adds perfSweep inside the settings object, which turns the sweep on.
            Start(Duo, ",\"perfSweep\":true");
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            Assert.Contains("[性能扫描] 已给", _boot.LogText);
            // 15.2 s of frame-sized steps crosses the 15 s status report. The log gives the file
            // as 85 s long, of which the walk alone takes 1600 × 0.05 s = 80 s.
            Play(() => false, 15.2f, Boot.Frame);
            Assert.Contains("[回放状态] 15s/85s", _boot.LogText);
            Assert.DoesNotContain("[帧体检·掉帧]", _boot.LogText);
            // Slow frames get the detailed report, with the sweep's slowest methods.
            Play(() => false, 15.1f, 0.1f);
            Assert.Contains("[帧体检·掉帧] 回放 30", _boot.LogText);
            Assert.Contains("[帧体检·全量扫描] 每帧总耗时前 8", _boot.LogText);
            // The sweep counts only this slow window's 160 frames: a method runs at most once per character.
            string sweep = _boot.LogText.Substring(_boot.LogText.IndexOf("[帧体检·全量扫描]"));
            // Two avatars over 160 frames cap each count at 320. A count of 0, or one above 320,
            // would mean frames outside this window were counted.
            Assert.All(Regex.Matches(sweep, @"调用 (\d+) 次"), m => Assert.InRange(int.Parse(m.Groups[1].Value), 1, 2 * 160));
            ExitByEscTwice();
            Assert.Contains("[性能扫描] 已摘掉", _boot.LogText);
            // Leaving the replay must remove the sweep.
            Assert.False(PerfSweep.Applied);
        }

        [Fact]
        public void MarkerKeyDuringReplayIsKeptBesideTheFile()
        {
            Start(Duo);
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            Play(() => engine.PlayheadMs >= 20000f, 30f);
            // The marker key is pressed just after 20 s, and the marker must be stamped within 300
            // ms of that time.
            Key(KeyCode.I);
            int at = engine.Data.Events.Last(e => e.Type == RecordEventType.Marker).TimeMs;
            Assert.InRange(at, 20000, 20300);
            string sidecar = Path.Combine(RecordPack.DefaultExportDirectory(), Duo.Name) + ".markers.txt";
            // The sidecar holds one line per marker: the time, then a tab. For example, a marker
            // at 20050 gives "20050\t" followed by a newline.
            Assert.Equal(at + "\t", File.ReadAllText(sidecar).TrimEnd('\n'));
            Assert.Contains(engine.GetTimelineMarkers(), m => m.TimeMs == at && !m.IsCampfire);

            // The next replay of the file merges the marker back in.
            ExitByEscTwice();
            // Replaying again reads the sidecar, and the marker must reappear on the timeline.
            engine = ReplayFromMenu(Duo.Name);
            Assert.Contains("[时间轴标记] 已从旁车合并 1 条标记", _boot.LogText);
            Assert.Contains(engine.GetTimelineMarkers(), m => m.TimeMs == at);
        }
    }
}
