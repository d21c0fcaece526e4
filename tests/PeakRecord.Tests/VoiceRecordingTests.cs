/*
 * Feeds voice into the recorder from both directions and checks the VoiceSegment list per actor.
 * Remote speech is a clip played on a character's voice AudioSource. Local speech is written
 * straight into the buffers the microphone paths read, reached by reflection on private fields of
 * Recorder, its reader and Unity's Microphone. Each test ends the game and checks segment counts,
 * 16 kHz sample counts and millisecond spans, so the silences between steps are what separate the
 * segments.
 */
using System;
using System.Linq;
using System.Reflection;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace PeakRecord.Tests
{
    /// <summary>Voice recording: remote voices through the voice handler, the local microphone hooks.</summary>
    public class VoiceRecordingTests
    {
        internal static float[] Tone(int samples, float amplitude)
        {
            var data = new float[samples];
            // A sine at 0.05 rad per sample scaled by amplitude; 0.2 peaks at about 6550 once
            // converted to 16-bit.
            for (int i = 0; i < samples; i++) data[i] = amplitude * Mathf.Sin(i * 0.05f);
            return data;
        }

        /// <summary>A remote player speaks, then is silent for a second: the clip plays on the character's voice source.</summary>
        internal static void Say(Character c, float seconds)
        {
            // The clip is one second longer than the tone, and that second stays zero. For
            // example, 0.5 s gives 72000 samples, of which the first 24000 sound.
            AudioClip clip = AudioClip.Create("speech", (int)(48000 * (seconds + 1f)), 1, 48000, false);
            clip.SetData(Tone((int)(48000 * seconds), 0.3f), 0);
            AudioSource source = c.refs.voice.GetComponent<AudioSource>();
            source.clip = clip;
            source.Play();
        }

        /// <summary>The clip the one microphone records into, as the local Recorder's reader holds it.</summary>
        static AudioClip MicClip(Character c)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Depends on the private fields input on Recorder and mic on its reader.
            object reader = typeof(Recorder).GetField("input", flags).GetValue(c.GetComponent<Recorder>());
            return (AudioClip)reader.GetType().GetField("mic", flags).GetValue(reader);
        }

        [Fact]
        public void RemoteVoiceAndLocalMicrophoneAreCutIntoSegmentsPerActor()
        {
            using var boot = new Boot();
            var (me, bob) = boot.EnterLevel();
            boot.Run(1f);
            Say(bob, 0.5f);
            AudioClip mic = MicClip(me);
            // Both voices start after the same one-second run, so both segments must begin in
            // 1150–1300 ms.
            mic.SetData(Tone(mic.samples, 0.2f), 0);
            boot.Run(1f);
            mic.SetData(new float[mic.samples], 0);
            boot.Run(1f);
            RunManager.Instance.EndGame();

            RecordData data = PeakRecorder.Instance.Data;
            foreach (int actor in new[] { 1, 2 })
            {
                VoiceSegment segment = data.Voice.Single(v => v.Actor == actor);
                Assert.Equal(16000, segment.SampleRate);
                Assert.InRange(segment.StartMs, 1150, 1300);
                // A peak above 3000 in 16-bit samples shows that the tone was kept, not silence.
                Assert.True(segment.Samples.Max() > 3000);
            }
            VoiceSegment bobs = data.Voice.Single(v => v.Actor == 2), mine = data.Voice.Single(v => v.Actor == 1);
            Assert.InRange(bobs.EndMs - bobs.StartMs, 800, 950);
            // 0.5 s of speech at 16 kHz is 8000 samples; the remaining 5600–6200 are the quiet
            // tail before the segment closes.
            Assert.InRange(bobs.Samples.Count, 8000 + 5600, 8000 + 6200);
            // The microphone tone lasts for the one-second run, and the segment runs 300–450 ms
            // past it.
            Assert.InRange(mine.EndMs - mine.StartMs, 1300, 1450);
        }

        [Fact]
        public void LocalMicrophonePathsFollowPushToTalkAndTheVoiceMode()
        {
            using var boot = new Boot();
            var (me, bob) = boot.EnterLevel();
            Recorder recorder = me.GetComponent<Recorder>();
            AudioClip mic = MicClip(me);
            mic.SetData(Tone(mic.samples, 0.2f), 0);
            boot.Run(0.5f);
            // Turning transmit off after 0.5 s of tone ends the first local segment, which must be
            // 450–560 ms long.
            recorder.TransmitEnabled = false;
            boot.Run(0.5f);

            recorder.TransmitEnabled = true;
            recorder.RecordingEnabled = false;
            // Restarting with UseOnAudioFilterRead moves capture to the MicWrapperPusher source,
            // whose clip is filled next for the second segment.
            recorder.UseOnAudioFilterRead = true;
            recorder.RecordingEnabled = true;
            AudioClip pushed = GameObject.Find("[PhotonVoice] MicWrapperPusher").GetComponent<AudioSource>().clip;
            pushed.SetData(Tone(pushed.samples, 0.2f), 0);
            boot.Run(0.5f);
            pushed.SetData(new float[pushed.samples], 0);
            boot.Run(0.5f);

            recorder.RecordingEnabled = false;
            // Switches to the Photon microphone type. Unity's Microphone clip is then filled with
            // tone at its current position while transmit is toggled around it.
            recorder.MicrophoneType = Recorder.MicType.Photon;
            recorder.RecordingEnabled = true;
            boot.Run(0.1f);
            System.Threading.Thread.Sleep(3100);
            boot.Run(0.1f);
            recorder.TransmitEnabled = false;
            boot.Run(0.1f);
            var fallback = (AudioClip)typeof(Microphone).GetField("s_Clip", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            fallback.SetData(Tone(60000, 0.2f), Microphone.GetPosition(null));
            boot.Run(1f);
            recorder.TransmitEnabled = true;
            boot.Run(1f);
            // The native pusher is read by reflection. 8000 16-bit samples are copied to unmanaged
            // memory and pushed as 16000 bytes, giving the fourth segment of 8000–8300 samples.
            var native = (Photon.Voice.Windows.WindowsAudioInPusher)typeof(Recorder).GetField("input", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(recorder);
            short[] pcm = Tone(8000, 0.2f).Select(f => (short)(f * 32767f)).ToArray();
            IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(pcm.Length * 2);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(pcm, 0, buffer, pcm.Length);
                native.push(buffer, pcm.Length * 2);
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
            boot.Run(0.2f);

            // In SpeechOnly mode an empty push adds no segment, and the remote speech still yields
            // exactly one segment for actor 2.
            RecordSettings.SetVoice(VoiceRecordMode.SpeechOnly);
            boot.Run(0.1f);
            native.push(IntPtr.Zero, 0);
            Say(bob, 0.3f);
            boot.Run(1f);
            RunManager.Instance.EndGame();

            VoiceSegment[] mine = PeakRecorder.Instance.Data.Voice.Where(v => v.Actor == 1).ToArray();
            // Four local segments are expected, one for each capture path: reader, pusher, Photon
            // type and native push.
            Assert.Equal(4, mine.Length);
            Assert.InRange(mine[0].EndMs - mine[0].StartMs, 450, 560);
            Assert.InRange(mine[1].Samples.Count, 8000 + 5000, 8000 + 6500);
            Assert.InRange(mine[2].Samples.Count, 4000 + 5000, 4000 + 6500);
            Assert.InRange(mine[3].Samples.Count, 8000, 8300);
            Assert.Single(PeakRecorder.Instance.Data.Voice, v => v.Actor == 2);
        }
    }
}
