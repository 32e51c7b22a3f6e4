// Stand-in for the .NET 5 task dialog (TaskDialog, TaskDialogPage, TaskDialogButton, TaskDialogIcon), which net48 and
// Mono lack: a plain Windows Forms dialog with the page's icon, heading, text and buttons, in that layout.
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms
{
    internal sealed class TaskDialogButton
    {
        public static TaskDialogButton OK { get; } = new TaskDialogButton("OK");

        public TaskDialogButton(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    internal sealed class TaskDialogIcon
    {
        public static TaskDialogIcon Information { get; } = new TaskDialogIcon(SystemIcons.Information);

        public static TaskDialogIcon Warning { get; } = new TaskDialogIcon(SystemIcons.Warning);

        public static TaskDialogIcon Error { get; } = new TaskDialogIcon(SystemIcons.Error);

        private TaskDialogIcon(Icon icon)
        {
            Icon = icon;
        }

        public Icon Icon { get; }
    }

    internal sealed class TaskDialogPage
    {
        public string Caption { get; set; }

        public string Heading { get; set; }

        public string Text { get; set; }

        public TaskDialogIcon Icon { get; set; }

        public List<TaskDialogButton> Buttons { get; } = new List<TaskDialogButton>();

        public TaskDialogButton DefaultButton { get; set; }

        // Esc and the close box dismiss the dialog; the result is then none of the page's buttons (null).
        public bool AllowCancel { get; set; }
    }

    internal static class TaskDialog
    {
        /// <summary>Shows the page modally and returns the button clicked, or null when cancelled.</summary>
        public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page)
        {
            using var form = new Form
            {
                Text = page.Caption ?? "",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = false,
                ControlBox = page.AllowCancel,
                ShowInTaskbar = owner == null,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12),
            };
            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            if (page.Icon != null)
                layout.Controls.Add(new PictureBox { Image = page.Icon.Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(0, 0, 12, 0) }, 0, 0);
            var heading = new Label { Text = page.Heading ?? "", AutoSize = true, MaximumSize = new Size(420, 0), Font = new Font(form.Font.FontFamily, form.Font.Size * 1.25f, FontStyle.Bold) };
            var text = new Label { Text = page.Text ?? "", AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(3, 8, 3, 12) };
            layout.Controls.Add(heading, 1, 0);
            layout.Controls.Add(text, 1, 1);
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            TaskDialogButton result = null;
            for (int i = page.Buttons.Count - 1; i >= 0; i--)
            {
                TaskDialogButton pageButton = page.Buttons[i];
                var button = new Button { Text = pageButton.Text, AutoSize = true, MinimumSize = new Size(80, 0) };
                button.Click += (sender, e) =>
                {
                    result = pageButton;
                    form.DialogResult = DialogResult.OK;
                };
                buttons.Controls.Add(button);
                if (pageButton == page.DefaultButton)
                    form.AcceptButton = button;
            }
            layout.Controls.Add(buttons, 0, 2);
            layout.SetColumnSpan(buttons, 2);
            form.Controls.Add(layout);
            if (page.AllowCancel)
            {
                var cancel = new Button { DialogResult = DialogResult.Cancel, Size = Size.Empty, TabStop = false };
                form.Controls.Add(cancel);
                form.CancelButton = cancel;
            }
            form.Shown += (sender, e) => (form.AcceptButton as Control)?.Focus();
            form.ShowDialog(owner);
            // Cancelling gives null here; the .NET task dialog returns TaskDialogButton.Cancel
            // instead.
            return result;
        }
    }
}
