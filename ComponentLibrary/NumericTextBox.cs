using System.Windows.Forms;

namespace ComponentLibrary
{
    /// <summary>
    /// Designed to accept numerical values only, optionally with a maximum number of digits.
    /// </summary>
    public class NumericTextBox : TextBox
    {
        /// <summary>
        /// Set in OnKeyDown and read by OnKeyPress for the same keystroke.
        /// </summary>
        private bool charValid;

        /// <summary>
        /// Maximum number of digits allowed in the text (null indicates no limit)
        /// </summary>
        public int? MaxDigits { get; set; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            Keys key = e.KeyCode;
            // Ctrl and Alt count as Shift here, so any modified digit key is refused.
            bool shift = (e.Shift || e.Control || e.Alt);
            bool isDigitKey = ((key >= Keys.D0 && key <= Keys.D9 ||
                                key >= Keys.NumPad0 && key <= Keys.NumPad9));
            // The limit compares the whole Text length, so typing over a selection at the limit is
            // refused. Backspace is always allowed.
            charValid = (isDigitKey && !shift &&
                         (!MaxDigits.HasValue || Text.Length < MaxDigits)) ||
                        (key == Keys.Back);
            base.OnKeyDown(e);
        }


        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            e.Handled = !charValid;
            base.OnKeyPress(e);
        }

        /// <summary>
        /// Value in the textbox (returns null if the Text is empty or too large for an int)
        /// </summary>
        public int? Value
        {
            get
            {
                int value;
                if (int.TryParse(Text, out value))
                    return value;
                return null;
            }
            set
            {
                Text = (value == null ? "" : value.ToString());
            }
        }
    }

}
