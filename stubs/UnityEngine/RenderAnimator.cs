// Stand-in for UnityEngine.Animator: keeps the parameters it is given; nothing animates.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        [NonSerialized] private readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        [NonSerialized] private readonly Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public void SetBool(string name, bool value) => m_Bools[name] = value;
    }
}
