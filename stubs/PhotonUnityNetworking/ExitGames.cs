// Stand-in for the Photon client library's basic types (ExitGames.Client.Photon): Hashtable,
// EventData, SendOptions.
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable()
        {
        }

        public Hashtable(int x)
            : base(x)
        {
        }

        public new object this[object key]
        {
            get
            {
                TryGetValue(key, out var value);
                return value;
            }
            set => base[key] = value;
        }

        public new DictionaryEntryEnumerator GetEnumerator()
        {
            return new DictionaryEntryEnumerator(((IDictionary)this).GetEnumerator());
        }

        public override string ToString()
        {
            var sb = new StringBuilder("{");
            foreach (var pair in (Dictionary<object, object>)this)
            {
                if (sb.Length > 1)
                {
                    sb.Append(", ");
                }
                sb.Append('(').Append(pair.Key?.GetType().Name).Append(')').Append(pair.Key).Append('=')
                    .Append('(').Append(pair.Value?.GetType().Name ?? "null").Append(')').Append(pair.Value);
            }
            return sb.Append('}').ToString();
        }
    }

    public class DictionaryEntryEnumerator : IEnumerator<DictionaryEntry>
    {
        private readonly IDictionaryEnumerator _enumerator;

        public DictionaryEntryEnumerator(IDictionaryEnumerator original)
        {
            _enumerator = original;
        }

        public DictionaryEntry Current => (DictionaryEntry)_enumerator.Current;

        object IEnumerator.Current => _enumerator.Current;

        public bool MoveNext()
        {
            return _enumerator.MoveNext();
        }

        public void Reset()
        {
            _enumerator.Reset();
        }

        public void Dispose()
        {
        }
    }

    public class EventData
    {
        public byte Code;

        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();

        public byte SenderKey = 254;

        public byte CustomDataKey = 245;

        public object this[byte key]
        {
            get
            {
                Parameters.TryGetValue(key, out var value);
                return value;
            }
            set => Parameters[key] = value;
        }

        public int Sender => this[SenderKey] is int actor ? actor : -1;

        public object CustomData => this[CustomDataKey];

        public override string ToString()
        {
            return "Event " + Code + ".";
        }
    }

    public enum DeliveryMode
    {
        Unreliable,
        Reliable,
        UnreliableUnsequenced,
        ReliableUnsequenced
    }

    /// <summary>
    /// This stub's SendOptions carries only DeliveryMode; Photon's also has the Encrypt and Channel
    /// fields.
    /// </summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public DeliveryMode DeliveryMode;

        public bool Reliability
        {
            get => DeliveryMode == DeliveryMode.Reliable;
            set => DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable;
        }
    }
}
