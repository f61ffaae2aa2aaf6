/*
 * Shows standard message boxes with text and caption passed through Localizer.TranslateText. Every
 * overload funnels into the owner/text/caption version, which adds right-to-left reading and right
 * alignment for right-to-left languages.
 */
using System.Windows.Forms;

namespace TalneNex.App;

// Message boxes translated on the fly from the source Spanish text.
// Arabic/Urdu use right-to-left reading with right alignment.
internal static class LocalizedMessageBox
{
    internal static DialogResult Show(string text) =>
        Show(null, text, "TalneNex");

    internal static DialogResult Show(string text, string caption) =>
        Show(null, text, caption);

    internal static DialogResult Show(IWin32Window? owner, string text) =>
        Show(owner, text, "TalneNex");

    /// <summary>
    /// Translation happens on each call, so a language picked through Localizer.Select applies to
    /// the next box shown. Options of 0 add no flags.
    /// </summary>
    internal static DialogResult Show(IWin32Window? owner, string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) =>
        MessageBox.Show(owner, Localizer.TranslateText(text), Localizer.TranslateText(caption), buttons, icon, defaultButton,
            Localizer.IsRtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);

    /// <summary>
    /// With no owner given, the box has no parent window.
    /// </summary>
    internal static DialogResult Show(string text, string caption,
        MessageBoxButtons buttons, MessageBoxIcon icon = MessageBoxIcon.None) =>
        Show(null, text, caption, buttons, icon);
}
