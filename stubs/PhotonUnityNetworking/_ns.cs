namespace Photon.Pun.UtilityScripts { internal class __P {} }
