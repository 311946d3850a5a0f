// Stands in for TextMeshPro's input field, the terminal's screen.
namespace TMPro;

public class TMP_InputField
{
    public string text = "";
}
