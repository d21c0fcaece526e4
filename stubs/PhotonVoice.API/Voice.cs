// Stand-in for Photon Voice's audio input interfaces (Photon.Voice).
using System;

namespace Photon.Voice
{
    public interface IAudioDesc : IDisposable
    {
        string Error { get; }
    }

    public interface IAudioReader<T> : IAudioDesc
    {
    }

    public interface IAudioPusher<T> : IAudioDesc
    {
    }
}
