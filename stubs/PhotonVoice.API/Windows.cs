// Stand-in for Photon Voice's native Windows capture (Photon.Voice.Windows): the capture
// callback hands 16-bit PCM to push.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Photon.Voice.Windows
{
    public class WindowsAudioInPusher : IAudioPusher<short>
    {
        private Action<short[]> pushCallback;

        public WindowsAudioInPusher(int deviceID)
        {
            DeviceID = deviceID;
        }

        public int DeviceID { get; }

        public string Error => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void push(IntPtr buf, int lenBytes)
        {
            // Nothing sets pushCallback in this stub, so push always returns here, unlike Photon
            // Voice's pusher.
            if (pushCallback == null)
            {
                return;
            }
            var samples = new short[lenBytes / sizeof(short)];
            Marshal.Copy(buf, samples, 0, samples.Length);
            pushCallback(samples);
        }

        public void Dispose()
        {
            pushCallback = null;
        }
    }
}
