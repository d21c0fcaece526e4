// Namespaces of the host's libraries that PeakRecord imports without using a type from them.
namespace Photon.Voice.PUN { internal class __P {} }
