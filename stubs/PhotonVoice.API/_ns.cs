namespace Photon.Voice { internal class __P {} }
namespace Photon.Voice.Unity { internal class __P {} }
namespace Photon.Voice.PUN { internal class __P {} }
namespace Photon.Voice.Windows { internal class __P {} }
