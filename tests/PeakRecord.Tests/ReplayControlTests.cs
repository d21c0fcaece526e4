/*
 * Plays a recorded two-player climb (Duo) through the replay menu and checks what each control
 * changes. The controls covered are replay keys, the menu's timeline strip and jump list, HUD
 * panel dragging and the voice mixer. Input goes through StandInLoop; Start, Play and Key come
 * from the base class, and the window helpers are statically imported from RecordUITests. Results
 * are read from ReplayEngine, the static ReplayCameraController state, the settings file and the
 * log. Every press and release is followed by a frame step, so the next frame sees the input.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static PeakRecord.Tests.RecordUITests;

namespace PeakRecord.Tests
{
    /// <summary>Controls during a replay: its keys, the menu's timeline strip, the HUD and the voice mixer.</summary>
    public class ReplayControlTests : ReplayTestBase
    {
        public ReplayControlTests(RecordedClimbs climbs) : base(climbs) { }

        static Transform Camera => MainCamera.instance.transform;

        /// <summary>
        /// Plays frames for the given time with the key down; the condition never ends early. The
        /// final step lets the release register before the next input.
        /// </summary>
        static void Hold(KeyCode key, float seconds)
        {
            StandInLoop.Hold(key);
            Play(() => false, seconds, Boot.Frame);
            StandInLoop.Release(key);
            StandInLoop.Step(Boot.Frame);
        }

        [Fact]
        public void ReplayKeysChangeTheReplay()
        {
            Start(Duo);
            ReplayEngine engine = ReplayFromMenu(Duo.Name);

            Key(KeyCode.P);
            Assert.False(engine.Playing);
            float paused = engine.PlayheadMs;
            Play(() => false, 0.5f, Boot.Frame);
            Assert.Equal(paused, engine.PlayheadMs);
            Key(KeyCode.P);
            Assert.True(engine.Playing);

            // Each Up multiplies speed by 1.5 (1 to 1.5 to 2.25), Down divides once back to 1.5,
            // and Backspace resets it to 1.
            Key(KeyCode.UpArrow);
            Key(KeyCode.UpArrow);
            Assert.Equal(2.25f, engine.Speed, 3);
            Key(KeyCode.DownArrow);
            Assert.Equal(1.5f, engine.Speed, 3);
            Key(KeyCode.Backspace);
            Assert.Equal(1f, engine.Speed);

            TrailRenderer trail = engine.Avatars[0].NativeTrail;
            Key(KeyCode.T);
            Assert.False(trail.emitting);
            Key(KeyCode.T);
            Assert.True(trail.emitting);
            Key(KeyCode.H);
            Assert.False(RecordSettings.HudVisible);
            Key(KeyCode.H);
            Assert.True(RecordSettings.HudVisible);

            // Views: first person on a player, next/previous player, ghost follow, back to free.
            Key(KeyCode.V);
            Assert.Equal(ReplayCameraController.ViewMode.FirstPerson, ReplayCameraController.Mode);
            int first = ReplayCameraController.WatchedActor;
            Key(KeyCode.RightBracket);
            // With actors 1 and 2 only, 3 minus the watched actor is the other player.
            Assert.Equal(3 - first, ReplayCameraController.WatchedActor);
            Key(KeyCode.LeftBracket);
            Assert.Equal(first, ReplayCameraController.WatchedActor);
            Key(KeyCode.V);
            Assert.Equal(ReplayCameraController.ViewMode.Ghost, ReplayCameraController.Mode);
            Assert.NotNull(Object.FindObjectOfType<PlayerGhost>());
            Key(KeyCode.V);
            Assert.Equal(ReplayCameraController.ViewMode.FreeCam, ReplayCameraController.Mode);

            // Free camera: fly keys move it (sprint five times faster), the mouse turns it.
            Key(KeyCode.P);
            Vector3 start = Camera.position;
            Hold(KeyCode.Space, 0.5f);
            // Half a second of Space raises the camera 4 m, 8 m/s; with sprint held, W covers 20 m
            // in the same time, five times that speed.
            Assert.Equal(start.y + 4f, Camera.position.y, 1);
            start = Camera.position;
            StandInLoop.Hold(KeyCode.LeftShift);
            Hold(KeyCode.W, 0.5f);
            StandInLoop.Release(KeyCode.LeftShift);
            Assert.Equal(20f, Vector3.Distance(start, Camera.position), 1);
            float yaw = Camera.eulerAngles.y;
            // One frame of Mouse X at 5 must turn the yaw by more than a degree.
            StandInLoop.SetAxis("Mouse X", 5f);
            StandInLoop.Step(Boot.Frame);
            StandInLoop.SetAxis("Mouse X", 0f);
            StandInLoop.Step(Boot.Frame);
            Assert.True(Mathf.DeltaAngle(yaw, Camera.eulerAngles.y) > 1f);

            // Seek: five seconds either way in the middle of a region; Home goes to the start.
            Key(KeyCode.P);
            // Plays to about 40 s, in the middle of a region, where a 5 s step either way is
            // allowed and lands exactly.
            Assert.True(Play(() => engine.PlayheadMs >= 40000f, 60f));
            Key(KeyCode.P);
            float at = engine.PlayheadMs;
            Key(KeyCode.RightArrow);
            Assert.Equal(at + 5000f, engine.PlayheadMs);
            Key(KeyCode.LeftArrow);
            Assert.Equal(at, engine.PlayheadMs);
            Key(KeyCode.Home);
            Assert.Equal(0f, engine.PlayheadMs);
            // Played again after the rewind, the first event comes back into the event feed.
            RecordEvent ev = engine.Data.Events.First(e => e.TimeMs > 0);
            Key(KeyCode.P);
            Assert.True(Play(() => engine.PlayheadMs > ev.TimeMs, 10f, Boot.Frame));
            Assert.Contains(ReplayCameraController.Feed, line => line.EndsWith(ev.Describe()));
        }

        [Fact]
        public void ForwardKeySeekStaysInsideTheRegionsSafeMiddle()
        {
            Start(Duo);
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            // Before the campfire the target lies in the next region.
            Key(KeyCode.P);
            float at = engine.PlayheadMs;
            // Near the start, 5 s ahead falls in the next region, so the step is refused, the
            // playhead stays and the refusal is logged.
            Key(KeyCode.RightArrow);
            Assert.Equal(at, engine.PlayheadMs);
            Assert.Contains("[快进限制] 拒绝向前跳转", _boot.LogText);
            // Sprint makes the step 30 s, which lands too near the region's end.
            Key(KeyCode.P);
            Assert.True(Play(() => engine.PlayheadMs >= 40000f, 60f));
            Key(KeyCode.P);
            at = engine.PlayheadMs;
            // Shift makes the step 30 s; from about 40 s that lands within 30 s of region 1's end,
            // so it is refused with a feed message.
            StandInLoop.Hold(KeyCode.LeftShift);
            Key(KeyCode.RightArrow);
            StandInLoop.Release(KeyCode.LeftShift);
            Assert.Equal(at, engine.PlayheadMs);
            Assert.Contains("目标距区域 1 终点不足 30s", ReplayCameraController.Feed.Last());
        }

        [Fact]
        public void ReloadKeyRebuildsTheWorldAfterARewindOverIrreversibleEvents()
        {
            // Lowers the mismatch threshold to 10 irreversible events so that rewinding over the
            // whole climb exceeds it.
            Start(Duo, ",\"stateMismatchThreshold\":10");
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            // With nothing to undo, F5 keeps the same engine.
            Key(KeyCode.F5);
            Assert.Same(engine, ReplayEngine.Instance);
            Assert.True(Play(() => engine.Ended, 100f));
            Assert.True(Object.FindObjectOfType<Campfire>().Lit);

            Key(KeyCode.V);
            Key(KeyCode.RightBracket);
            Key(KeyCode.Home);
            Assert.Contains("11 条不可逆事件", engine.StateMismatchHint);
            // After the hint, F5 rebuilds the world: a new engine, paused at 0, with the campfire
            // unlit and the first-person view on actor 2 kept.
            Key(KeyCode.F5);
            engine = Reloaded(engine);
            Assert.Equal(0f, engine.PlayheadMs);
            Assert.False(engine.Playing);
            Assert.False(Object.FindObjectOfType<Campfire>().Lit);
            // The reload keeps the chosen view.
            Assert.Equal((ReplayCameraController.ViewMode.FirstPerson, 2), (ReplayCameraController.Mode, ReplayCameraController.WatchedActor));

            // P at the end replays from the start; its seek completes too.
            Key(KeyCode.P);
            Assert.True(Play(() => engine.Ended, 100f));
            // At the end, P restarts through a reload, and the new engine is already playing.
            Key(KeyCode.P);
            engine = Reloaded(engine);
            Assert.True(engine.Playing);
        }

        /// <summary>The restarted engine, and its seek overlay gone within a few seconds.</summary>
        ReplayEngine Reloaded(ReplayEngine old)
        {
            // Waits up to 10 s for a new, active instance other than old, then up to 3 s for its
            // seek to finish, reporting SeekStatusText on failure.
            Assert.True(_boot.RunUntil(() => ReplayEngine.Instance != null && ReplayEngine.Instance != old && ReplayEngine.Instance.Active, 10f));
            Assert.True(_boot.RunUntil(() => !ReplayEngine.Instance.SeekInProgress, 3f), ReplayEngine.Instance.SeekStatusText);
            return ReplayEngine.Instance;
        }

        /// <summary>
        /// Searches inactive children too, by exact name; First throws if the row does not exist.
        /// </summary>
        static Transform Strip(string row) => Window.GetComponentsInChildren<Transform>(true).First(t => t.name == row);

        /// <summary>Drags the timeline handle to a fraction of the replay, holding the mouse button.</summary>
        static void Drag(float fraction)
        {
            // The mouse button is held while the value changes, so the move counts as a drag, and
            // released one frame later.
            StandInLoop.HoldMouse(0);
            StandInLoop.Step(Boot.Frame);
            Strip("TimelineSlider").GetComponent<Slider>().value = fraction;
            StandInLoop.ReleaseMouse(0);
            StandInLoop.Step(Boot.Frame);
        }

        /// <summary>
        /// Button 0 confirms a dragged seek and button 1 cancels it, leaving the playhead near the
        /// start.
        /// </summary>
        static Button[] SeekButtons => Strip("TimelineSeek").GetComponentsInChildren<Button>(true);

        [Fact]
        public void TimelineStripJumpsOnConfirmOrFromItsJumpList()
        {
            Start(Duo);
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            OpenMenu(_boot);
            var markers = engine.GetTimelineMarkers();
            // The strip draws one mark per timeline marker.
            Assert.Equal(markers.Count, Strip("Marks").childCount);
            Assert.Contains(markers, m => m.IsCampfire);

            Drag(0.5f);
            Assert.True(SeekButtons[0].gameObject.activeSelf);
            SeekButtons[1].onClick.Invoke();
            Assert.False(SeekButtons[0].gameObject.activeSelf);
            Assert.InRange(engine.PlayheadMs, 0f, 2000f);

            Drag(0.5f);
            SeekButtons[0].onClick.Invoke();
            Assert.True(Play(() => !engine.SeekInProgress, 10f, Boot.Frame));
            // Confirming seeks to exactly half the duration, leaves playback paused and logs a
            // forward jump.
            Assert.Equal(engine.DurationMs * 0.5f, engine.PlayheadMs, 0);
            Assert.False(engine.Playing);
            Assert.Contains("[大跳转] 向前跳转", _boot.LogText);

            // A jump-list button takes two clicks: the first only selects.
            Button campfire() => Strip("TimelineJump").GetComponentsInChildren<Button>(true)
                .First(b => b.GetComponentInChildren<TMPro.TMP_Text>(true).text.Contains("篝火点燃"));
            float fire = markers.First(m => m.IsCampfire).TimeMs;
            string label = campfire().GetComponentInChildren<TMPro.TMP_Text>(true).text;
            // The first click on the campfire entry only selects it; the second jumps to its time
            // and shows the entry's label in the status line.
            campfire().onClick.Invoke();
            Assert.Equal(engine.DurationMs * 0.5f, engine.PlayheadMs, 0);
            campfire().onClick.Invoke();
            Assert.Equal(fire, engine.PlayheadMs);
            Assert.Equal("已跳转到 " + label + "。", Status);
        }

        [Fact]
        public void TimelineJumpAcrossACampfireReloadsTheLevelAndCatchesUp()
        {
            // ignoreBeachCampfire set to false makes the early campfire count, so it is lit by 10
            // s.
            Start(Duo, ",\"ignoreBeachCampfire\":false");
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            Assert.True(Play(() => engine.PlayheadMs >= 10000f, 20f));
            Assert.True(Object.FindObjectOfType<Campfire>().Lit);
            OpenMenu(_boot);
            // The slider fraction 1000 / DurationMs targets 1000 ms, back across the lit campfire.
            Drag(1000f / engine.DurationMs);
            SeekButtons[0].onClick.Invoke();
            // A jump back across a campfire replaces the engine; the new one must be active and
            // done seeking within 20 s, or the log is shown.
            Assert.True(_boot.RunUntil(() => ReplayEngine.Instance != engine && ReplayEngine.Instance != null && ReplayEngine.Instance.Active
                && !ReplayEngine.Instance.SeekInProgress, 20f), _boot.LogText);
            engine = ReplayEngine.Instance;
            Assert.Contains("跨越篝火(", _boot.LogText);
            Assert.Contains("回放静默快进完成", _boot.LogText);
            // The new engine lands exactly on 1000 ms, paused, with the campfire unlit again and
            // the view with ID 1005 present after the reload.
            Assert.Equal(1000f, engine.PlayheadMs);
            Assert.False(engine.Playing);
            Assert.False(Object.FindObjectOfType<Campfire>().Lit);
            Assert.NotNull(PhotonView.Find(1005));
        }

        /// <summary>Adjust mode: right button held, left button drags from a point (GUI coordinates, y down).</summary>
        static void DragHud(Vector2 from, Vector2 by)
        {
            // Holding the right button enters adjust mode. The y coordinate is flipped because the
            // arguments are GUI coordinates, with y pointing down. The left button is then
            // pressed, moved by the given amount and released, with a frame after each step.
            StandInLoop.HoldMouse(1);
            StandInLoop.MousePosition = new Vector3(from.x, Screen.height - from.y, 0f);
            StandInLoop.Step(Boot.Frame);
            StandInLoop.HoldMouse(0);
            StandInLoop.Step(Boot.Frame);
            StandInLoop.MousePosition += new Vector3(by.x, -by.y, 0f);
            StandInLoop.Step(Boot.Frame);
            StandInLoop.ReleaseMouse(0);
            StandInLoop.Step(Boot.Frame);
            StandInLoop.ReleaseMouse(1);
            StandInLoop.Step(Boot.Frame);
        }

        [Fact]
        public void HudPanelsAreDraggedInAdjustModeAndKeepTheirPlace()
        {
            Start(Duo);
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            Play(() => false, 1f, Boot.Frame);
            // The first three drags grab the info, timeline and feed panels. The players panel is
            // grabbed only after V changes the view.
            DragHud(new Vector2(Screen.width - 200, 50), new Vector2(-100, 40));
            DragHud(new Vector2(Screen.width / 2, 40), new Vector2(0, 200));
            DragHud(new Vector2(100, Screen.height - 100), new Vector2(50, -60));
            Key(KeyCode.V);
            DragHud(new Vector2(100, 30), new Vector2(300, 300));
            JObject saved = JObject.Parse(File.ReadAllText(RecordSettings.SettingsPath));
            // Each saved offset equals its drag amount in GUI coordinates, for example (-100, 40)
            // for the info panel.
            Assert.Equal(new[] { -100f, 40f, 0f, 200f, 50f, -60f, 300f, 300f },
                new[] { "hudInfoX", "hudInfoY", "hudTimelineX", "hudTimelineY", "hudFeedX", "hudFeedY", "hudPlayersX", "hudPlayersY" }
                    .Select(k => (float)saved[k]));

            // Hidden, the HUD has no panels to grab.
            Key(KeyCode.H);
            // While hidden, this drag over the info panel moves nothing, so its offset stays
            // (-100, 40).
            DragHud(new Vector2(Screen.width - 300, 90), new Vector2(-50, 0));
            Assert.Equal(new Vector2(-100, 40), RecordSettings.GetHudPanelOffset(HudPanel.Info));
            Key(KeyCode.H);

            // Toasts, the seek overlay and the end panel draw with the rest.
            Key(KeyCode.Backspace);
            Assert.Equal(1, ReplayCameraController.ToastCount);
            Key(KeyCode.LeftArrow);
            Assert.True(engine.SeekInProgress);
            Assert.True(Play(() => engine.Ended, 100f));
            Play(() => false, 0.5f, Boot.Frame);
            Assert.DoesNotContain("[HUD]", _boot.LogText.Replace("[HUD] 已保存", ""));
        }

        [Fact]
        public void VoiceTabMixesTheReplaysSources()
        {
            Start(Duo);
            // Replay sets the game's SFX volume to 1 and restores the earlier value when left by
            // pressing Esc twice.
            var sfx = GameHandler.Instance.SettingsHandler.GetSetting<SFXVolumeSetting>();
            float before = sfx.Value;
            ReplayEngine engine = ReplayFromMenu(Duo.Name);
            Assert.Equal(1f, sfx.Value);
            OpenMenu(_boot);
            Click("语音");
            AudioSource mine = Avatar(engine, 1).VoiceSource, bob = Avatar(engine, 2).VoiceSource;
            float game = mine.volume;

            Button(Row("Bob · 玩家 2"), "-").onClick.Invoke();
            // One minus step makes the player's volume 0.9 times the game volume. Mute sets it to
            // 0, and unmute brings back 0.9 times.
            Assert.Equal(0.9f * game, bob.volume, 3);
            Button(Row("Bob · 静音"), "Off").onClick.Invoke();
            Assert.True(engine.IsVoiceMuted(2));
            Assert.Equal(0f, bob.volume);
            Button(Row("Bob · 静音"), "On").onClick.Invoke();
            Assert.Equal(0.9f * game, bob.volume, 3);
            Button(Row("Bob · 玩家 2"), "+").onClick.Invoke();

            // After the player's step is undone, one Voice Gain step makes every voice 1.1 times
            // the game volume.
            Button(Row("Voice Gain (max 3x)"), "+").onClick.Invoke();
            Assert.Equal(1.1f * game, mine.volume, 3);

            // One SFX minus step lowers the game setting from 1 to 0.95.
            Button(Row("Replay SFX Volume (game)"), "-").onClick.Invoke();
            Assert.Equal(0.95f, sfx.Value, 3);
            Click("Close");
            ExitByEscTwice();
            Assert.Equal(before, sfx.Value);
        }
    }
}
