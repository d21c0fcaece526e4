// Stand-in for UnityEngine.EventSystems (UIBehaviour, EventSystem, StandaloneInputModule). No
// pointer events are raised here: nothing is hit-tested.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
    }

    public class StandaloneInputModule : UIBehaviour
    {
    }
}
