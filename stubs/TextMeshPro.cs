// Stand-in for TextMeshPro: text components that only hold their text.
namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.Component
    {
        public string text = "";
    }
}
