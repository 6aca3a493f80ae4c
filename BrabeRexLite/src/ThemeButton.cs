using System.Windows.Forms;
namespace BrabeRex.Lite {
    /// <summary>
    /// The launcher's button; LauncherForm.Style gives it the flat dark and gold look.
    /// </summary>
    internal sealed class ThemeButton : Button { }
}
