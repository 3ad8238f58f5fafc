/*
 * Flat button with a fixed gold fill and border, dark text, bold Segoe UI 10pt and a hand cursor,
 * all set in the constructor.
 */
using System.Drawing;
using System.Windows.Forms;

public class GoldButton : Button
{
    public GoldButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Color.FromArgb(185, 143, 77);
        BackColor = Color.FromArgb(208, 172, 111);
        ForeColor = Color.FromArgb(26, 22, 18);
        Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }
}
