/*
 * Adds a PlaceholderText extension property to TextBox. The hint is a gray Label placed inside the
 * box, and the first Label child found is taken as that hint.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DorleLia;

/// <summary>
/// .NET Framework 的 TextBox 没有 PlaceholderText：框内放一个灰色标签，框为空时显示，点它聚焦到框。
/// </summary>
internal static class TextBoxPlaceholder
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            // Gives an empty string until a hint label has been added.
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var hint = box.Controls.OfType<Label>().FirstOrDefault();
                // The label and its two handlers are made only on the first set, so setting the
                // text again adds no further handlers.
                if (hint == null)
                {
                    hint = new Label { AutoSize = true, Location = new Point(1, 1), ForeColor = Color.Gray, BackColor = Color.Transparent, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
                // TextChanged fires only on later edits, so visibility is also set here: a box
                // that already holds text hides a new hint at once.
                hint.Visible = box.TextLength == 0;
            }
        }
    }
}
