/*
 * Owner-draws a TabControl so that disabled tab pages appear greyed and cannot be selected. The
 * Selecting handler cancels any move to a disabled page. DisableSubsequentTabs disables pages from
 * an index onward and repaints. With UserPaint on, OnPaint draws the whole tab strip itself.
 */
using System.Drawing;

using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace ComponentLibrary
{
    public class TabControlEx : TabControl
    {

        public TabControlEx()
        {

            this.DrawMode = TabDrawMode.OwnerDrawFixed;
            this.Selecting += SelectingHandler;
            // UserPaint sends all drawing through OnPaint, so the headers must be painted there.
            this.SetStyle(ControlStyles.UserPaint, true);

        }

        private void SelectingHandler(object sender, TabControlCancelEventArgs e)
        {
            if (!e.TabPage.Enabled)
            {
                e.Cancel = true;
            }
        }

        public void DisableSubsequentTabs(int from)
        {
            // from is the first index disabled. Example: from 2 with five pages disables pages 2,
            // 3 and 4, and a value at or past Count changes nothing.
            for (int i = from; i < this.TabPages.Count; i++)
            {
                this.TabPages[i].Enabled = false;
            }
            // Repaints at once so that the greyed headers appear.
            this.Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (this.SelectedTab == null)
                return;

            Rectangle tabBorder = this.SelectedTab.Bounds;
            StringFormat vertFmt = new StringFormat();

            Color lineColor = this.TabPages[SelectedIndex].BackColor;

            // Fills the strip to the right of the last tab with the parent's colour; the width
            // overshoots the control and is clipped.
            using (SolidBrush sb = new SolidBrush(this.Parent.BackColor))
                e.Graphics.FillRectangle(sb, new Rectangle(this.GetTabRect(this.TabCount - 1).Right + 1, 0, this.Width, this.GetTabRect(this.TabCount - 1).Height));

            vertFmt.Alignment = StringAlignment.Center;
            vertFmt.LineAlignment = StringAlignment.Center;
            // Grows the selected tab's rectangle by 3 pixels on each side before its outset border
            // is drawn.
            tabBorder.Inflate(3, 3);

            ControlPaint.DrawBorder(e.Graphics, tabBorder, lineColor, ButtonBorderStyle.Outset);

            // Overdraws a vertical line at x = 1 beside the first tab with the parent's colour.
            // When the first tab is selected, a short segment under it is also overdrawn.
            using (Pen p = new Pen(this.Parent.BackColor)) e.Graphics.DrawLine(p, 1, 2, 1, this.GetTabRect(0).Height);

            if (this.SelectedIndex == 0)
                using (Pen p = new Pen(this.BackColor))
                {
                    int y = this.GetTabRect(0).Height + 1;
                    e.Graphics.DrawLine(p, 2, y, 3, y);
                }

            for (int i = 0; i <= this.TabCount - 1; i++)
            {
                TabPage tp = this.TabPages[i];
                Rectangle tabRect = this.GetTabRect(i);
                RectangleF tabTextArea = tabRect;

                // Enabled tabs are filled with the parent's colour and disabled ones with their
                // page colour. The selected tab is filled 2 pixels taller, and every fill is inset
                // 2 pixels from the left. The text still centres in the unchanged rectangle.
                using (SolidBrush sbBrush = new SolidBrush(tp.Enabled ? this.Parent.BackColor : tp.BackColor))
                {
                    tabRect.Height = tabRect.Height + (i == this.SelectedIndex ? 2 : 0);
                    tabRect.Width -= 2;
                    tabRect.Location = new Point(tabRect.Left + 2, tabRect.Top);
                    e.Graphics.FillRectangle(sbBrush, tabRect);
                }
                using (SolidBrush sb = new SolidBrush(tp.Enabled ? tp.ForeColor : SystemColors.GrayText))
                    e.Graphics.DrawString(tp.Text, tp.Font, sb, tabTextArea, vertFmt);

            }
            vertFmt.Dispose();

        }

    }
}
