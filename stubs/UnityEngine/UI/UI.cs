// Stand-in for the Unity engine's UI module (UnityEngine.UI), not Unity's code: plain holders of what
// the scripts in src/ write to an image and a text.
namespace UnityEngine.UI
{
	public class Image : MonoBehaviour
	{
		public float fillAmount = 1f;
		public Color color;
	}

	public class Text : MonoBehaviour
	{
		public string text = "";
	}
}
