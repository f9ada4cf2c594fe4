// Thay cho TextBox.PlaceholderText của WinForms .NET Core 3+: net48 không có, Mono không có cue banner.
// Một Label xám phủ lên ô, hiện khi ô trống và không có focus; bấm vào thì focus ô.
internal static class TextBoxPlaceholder
{
    extension(TextBox t)
    {
        public string PlaceholderText
        {
            set
            {
                var l = new Label { Text = value, Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam, UseMnemonic = false };
                l.Click += (_, _) => t.Focus();
                void sync(object? s, EventArgs e) => l.Visible = t.TextLength == 0 && !t.Focused;
                t.TextChanged += sync; t.GotFocus += sync; t.LostFocus += sync;
                t.Controls.Add(l);
                sync(null, EventArgs.Empty);
            }
        }
    }
}
