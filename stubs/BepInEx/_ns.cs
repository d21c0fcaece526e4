namespace BepInEx { internal class __P {} }
namespace BepInEx.Configuration { internal class __P {} }
namespace BepInEx.Logging { internal class __P {} }
namespace BepInEx.Bootstrap { internal class __P {} }
