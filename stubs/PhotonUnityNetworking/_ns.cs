namespace Photon.Pun { internal class __P {} }
namespace Photon.Pun.UtilityScripts { internal class __P {} }
namespace Photon.Realtime { internal class __P {} }
namespace ExitGames.Client.Photon { internal class __P {} }
