// Stand-in for the legacy UnityEngine.UI.InputField (the game only looks it up): a Selectable holding its text.
namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
    }
}
