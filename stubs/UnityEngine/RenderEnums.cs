// Stand-in for UnityEngine.Rendering's enums used by renderers.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}
