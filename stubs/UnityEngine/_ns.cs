namespace UnityEngine.Audio { internal class __P {} }
namespace Unity.Mathematics { internal class __P {} }
namespace Unity.Collections.LowLevel.Unsafe { internal class __P {} }
