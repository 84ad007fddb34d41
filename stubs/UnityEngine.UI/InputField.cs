// Stand-in for the legacy UnityEngine.UI.InputField (the game only looks it up): a Selectable holding its text.
namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        [SerializeField] protected string m_Text = string.Empty;

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }
    }
}
