// Namespaces of the host's libraries that PeakRecord imports without using a type from them.
namespace UnityEngine.Audio { internal class __P {} }
namespace Unity.Mathematics { internal class __P {} }
namespace Unity.Collections.LowLevel.Unsafe { internal class __P {} }
