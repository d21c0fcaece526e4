// Stand-in for BepInEx.Configuration: PeakRecord imports the namespace without using a type from it.
namespace BepInEx.Configuration { internal class __P {} }
