// A stand-in for Unity's UI API, written from the plugin's calls.
namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture { get; set; }

        public Material material { get; set; }
    }
}
