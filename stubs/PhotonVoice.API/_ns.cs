namespace Photon.Voice.PUN { internal class __P {} }
