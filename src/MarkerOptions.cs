/*
 * Lists the keys that can be chosen for the menu and the one-key marker, each including None.
 */
namespace PeakRecord
{
    public enum MenuKeyOption
    {
        L = 0, K, J, M, F8, F9, F10, None
    }

    /// <summary>一键标记键盘选项</summary>
    public enum MarkerKeyOption
    {
        I = 0, G, B, N, F7, None
    }
}
