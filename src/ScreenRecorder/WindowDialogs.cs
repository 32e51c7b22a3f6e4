namespace ScreenRecorder;

/// <summary>Message boxes and task dialogs owned by the main window while it is open.</summary>
internal static class WindowDialogs
{
    public static Form MainForm { get; set; }

    public static DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
    {
        return MessageBox.Show(MainForm, text, caption, buttons, icon, defaultButton);
    }

    public static TaskDialogButton ShowTaskDialog(TaskDialogPage page)
    {
        return TaskDialog.ShowDialog(MainForm, page);
    }
}
