// Namespaces of the host's libraries that PeakRecord imports without using a type from them.
namespace Photon.Pun.UtilityScripts { internal class __P {} }
