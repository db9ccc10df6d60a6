// Stand-in for UnityEngine.UI.Image: a HUD picture that is shown while enabled.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
    }
}
