/*
 * Text box that handles message 770, when the clipboard holds text, by inserting that text with
 * all whitespace removed.
 */
namespace App.Widgets;

internal sealed class PasteFilterTextBox : TextBox
{
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 770 && Clipboard.ContainsText())
        {
            SelectedText = new string(Clipboard.GetText().Where(c => !char.IsWhiteSpace(c)).ToArray());
            return;
        }

        base.WndProc(ref m);
    }
}
