// Stand-in for Photon Voice's audio input interfaces (Photon.Voice).
using System;

namespace Photon.Voice
{
    public interface IAudioDesc : IDisposable
    {
        int SamplingRate { get; }

        int Channels { get; }

        string Error { get; }
    }

    public interface IAudioReader<T> : IAudioDesc
    {
        bool Read(T[] buffer);
    }

    public interface IAudioPusher<T> : IAudioDesc
    {
        void SetCallback(Action<T[]> callback);
    }
}
