// Namespaces of the game's libraries that PeakRecord imports without using a type from them.
namespace Zorro.Core.CLI { internal class __P {} }
namespace Zorro.Core.Serizalization { internal class __P {} }
namespace Zorro.Settings.UI { internal class __P {} }
