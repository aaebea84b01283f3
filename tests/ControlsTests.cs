/*
 * Drives NumericTextBox, TabControlEx and the project file dialogs without a user, reaching
 * protected key and paint handlers by reflection. The Type helper replays a keystroke so that a
 * key counts as typed only when the control leaves its KeyPress unhandled.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ComponentLibrary;
using Xunit;

namespace ScrumTools.Tests
{
    /// <summary>The WinForms controls and file dialogs of the library, under Xvfb.</summary>
    public class ControlsTests
    {
        /// <summary>
        /// Calls OnKeyDown and then TextBox's OnKeyPress, so the box's own key handling runs. An
        /// unhandled key other than backspace is then appended to Text by the helper itself, and
        /// backspace deletes nothing. The result is true when the key was accepted.
        /// </summary>
        private static bool Type(NumericTextBox box, Keys key, char c)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(key) });
            KeyPressEventArgs press = new KeyPressEventArgs(c);
            typeof(TextBox).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { press });
            if (!press.Handled && c != '\b')
            {
                box.Text += c;
            }
            return !press.Handled;
        }

        [Fact]
        public void NumericTextBoxTakesDigitsUpToMaxDigits()
        {
            // With MaxDigits 2, '4' and the keypad '2' are taken, while 'a' and a third digit '7'
            // are refused. Backspace is accepted but removes nothing here, so the text stays "42".
            NumericTextBox box = new NumericTextBox { MaxDigits = 2 };
            int presses = 0;
            box.KeyPress += (sender, e) => presses++;
            Assert.Null(box.Value);
            Assert.True(Type(box, Keys.D4, '4'));
            Assert.False(Type(box, Keys.A, 'a'));
            Assert.True(Type(box, Keys.NumPad2, '2'));
            Assert.False(Type(box, Keys.D7, '7'));
            Assert.True(Type(box, Keys.Back, '\b'));
            Assert.Equal(42, box.Value);
            // The subscriber counts every key passed to OnKeyPress, refused ones included, which
            // makes five.
            Assert.Equal(5, presses);
            box.Value = null;
            Assert.Equal("", box.Text);

            // without a limit more digits can be typed than an int holds
            box.MaxDigits = null;
            // Eleven digits, 12345678901, exceed int's largest value of 2147483647, so Value reads
            // null instead of a number.
            box.Text = "1234567890";
            Assert.True(Type(box, Keys.D1, '1'));
            Assert.Null(box.Value);
        }

        [Fact]
        public void TabControlExRefusesDisabledTabsAndPaints()
        {
            Form form = new Form();
            TabControlEx tabs = new TabControlEx { Dock = DockStyle.Fill };
            tabs.TabPages.Add("One");
            tabs.TabPages.Add("Two");
            tabs.TabPages.Add("Three");
            form.Controls.Add(tabs);
            form.Show();

            // After tabs from index 1 on are disabled, selecting tab 2 must leave the selection on
            // tab 0.
            tabs.DisableSubsequentTabs(1);
            tabs.SelectedIndex = 2;
            Assert.Equal(0, tabs.SelectedIndex);

            using (Bitmap bitmap = new Bitmap(tabs.Width, tabs.Height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                MethodInfo paint = typeof(TabControlEx).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance);
                paint.Invoke(tabs, new object[] { new PaintEventArgs(graphics, tabs.ClientRectangle) });
                // Painting a second time with no pages checks that OnPaint copes with an empty tab
                // list.
                tabs.TabPages.Clear();
                paint.Invoke(tabs, new object[] { new PaintEventArgs(graphics, tabs.ClientRectangle) });
            }
            form.Close();
        }

        [Fact]
        public void FileDialogsAskForXmlFiles()
        {
            // The import dialog insists on an existing file. The export dialog may name a new file
            // and starts with the given name plus .xml.
            OpenFileDialog import = TeamProjectEx.GetOpenFileDialogForImport();
            OpenFileDialog export = TeamProjectEx.GetOpenFileDialogForExport("backlog");
            Assert.Equal("xml files (*.xml)|*.xml", import.Filter);
            Assert.True(import.CheckFileExists);
            Assert.False(export.CheckFileExists);
            Assert.Equal("backlog.xml", export.FileName);
        }
    }
}
