// Stand-in for Unity's UnityEngine.EventSystems (only the UI behaviour base that the UI stand-ins share).
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}
