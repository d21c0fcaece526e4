// Stand-in for Photon Voice's Unity side (Photon.Voice.Unity): the microphone readers and the
// Recorder that drives them (it starts on its own for the local player's view, reads the
// microphone every frame; nothing is transmitted).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class MicWrapper : IAudioReader<float>
    {
        private readonly string device;
        private readonly AudioClip mic;
        private int micPrevPos;

        public MicWrapper(string device, int suggestedFrequency)
        {
            this.device = device;
            mic = StartMic(device, suggestedFrequency, out string error);
            Error = error;
        }

        // Both readers record the device into a looping one-second clip.
        internal static AudioClip StartMic(string device, int frequency, out string error)
        {
            error = null;
            if (Microphone.devices.Length == 0)
            {
                error = "No microphones found (Microphone.devices is empty)";
                return null;
            }
            AudioClip clip = Microphone.Start(device, true, 1, frequency);
            if (clip == null)
            {
                error = "Microphone.Start failed for device '" + device + "'";
            }
            return clip;
        }

        public int SamplingRate => Error == null ? mic.frequency : 0;

        public int Channels => Error == null ? mic.channels : 0;

        public string Error { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Read(float[] buffer)
        {
            if (Error != null)
            {
                return false;
            }
            int micPos = Microphone.GetPosition(device);
            int available = micPos >= micPrevPos ? micPos - micPrevPos : micPos + mic.samples - micPrevPos;
            int frames = buffer.Length / mic.channels;
            if (available < frames)
            {
                return false;
            }
            mic.GetData(buffer, micPrevPos);
            micPrevPos = (micPrevPos + frames) % mic.samples;
            return true;
        }

        public void Dispose()
        {
            Microphone.End(device);
        }
    }

    public class MicWrapperPusher : IAudioPusher<float>
    {
        private readonly string device;
        private readonly GameObject gameObject;
        private readonly AudioClip mic;

        public MicWrapperPusher(string device, int suggestedFrequency)
        {
            this.device = device;
            mic = MicWrapper.StartMic(device, suggestedFrequency, out string error);
            Error = error;
            if (mic == null)
            {
                return;
            }
            gameObject = new GameObject("[PhotonVoice] MicWrapperPusher");
            // Nothing in this stub assigns Callback on this reader, so captured frames are only
            // cleared, while Photon Voice connects the pusher to its voice through SetCallback.
            Reader = gameObject.AddComponent<MicWrapperPusherOnAudioFilterRead>();
            var source = gameObject.AddComponent<AudioSource>();
            source.clip = mic;
            source.loop = true;
            source.Play();
        }

        public MicWrapperPusherOnAudioFilterRead Reader { get; }

        public string Error { get; private set; }

        public void Dispose()
        {
            Microphone.End(device);
            if (gameObject != null)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }

    public class MicWrapperPusherOnAudioFilterRead : MonoBehaviour
    {
        public Action<float[]> Callback;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAudioFilterRead(float[] frame, int channels)
        {
            Callback?.Invoke(frame);
            Array.Clear(frame, 0, frame.Length);
        }
    }

    public class Recorder : MonoBehaviour
    {
        public enum InputSourceType
        {
            Microphone,
            AudioClip,
            Factory
        }

        public enum MicType
        {
            Unity,
            Photon
        }

        private IAudioDesc input;
        private float[] frame;
        private bool recordingEnabled;

        public InputSourceType SourceType = InputSourceType.Microphone;

        public MicType MicrophoneType = MicType.Unity;

        public bool UseOnAudioFilterRead;

        public int SamplingRate = 48000;

        public int FrameDurationMs = 20;

        public string MicrophoneDevice;

        public bool TransmitEnabled = true;

        public bool AutoStart = true;

        public bool RecordingEnabled
        {
            get => recordingEnabled;
            set
            {
                if (value == recordingEnabled)
                {
                    return;
                }
                recordingEnabled = value;
                if (value)
                {
                    StartRecording();
                }
                else
                {
                    StopRecording();
                }
            }
        }

        public bool IsCurrentlyTransmitting => recordingEnabled && TransmitEnabled && input != null && input.Error == null;

        private void StartRecording()
        {
            // Only the microphone source opens an input in this stub; with AudioClip or Factory
            // the input stays null and nothing records, while Photon Voice's Recorder records from
            // those sources as well.
            if (SourceType != InputSourceType.Microphone)
            {
                return;
            }
            if (MicrophoneType == MicType.Photon)
            {
                // The Photon microphone type always yields the Windows pusher here, whatever the
                // platform, where Photon Voice picks a native capture class for the running
                // platform.
                input = new Photon.Voice.Windows.WindowsAudioInPusher(-1);
            }
            else if (UseOnAudioFilterRead)
            {
                input = new MicWrapperPusher(MicrophoneDevice, SamplingRate);
            }
            else
            {
                input = new MicWrapper(MicrophoneDevice, SamplingRate);
            }
        }

        private void StopRecording()
        {
            input?.Dispose();
            input = null;
        }

        private void Start()
        {
            var view = GetComponentInParent<Photon.Pun.PhotonView>();
            if (AutoStart && (view == null || view.IsMine))
            {
                RecordingEnabled = true;
            }
        }

        private void Update()
        {
            if (input is MicWrapper reader && reader.Error == null)
            {
                int size = reader.SamplingRate * reader.Channels * FrameDurationMs / 1000;
                if (frame == null || frame.Length != size)
                {
                    frame = new float[size];
                }
                while (reader.Read(frame))
                {
                }
            }
        }

        private void OnDestroy()
        {
            StopRecording();
        }
    }
}
