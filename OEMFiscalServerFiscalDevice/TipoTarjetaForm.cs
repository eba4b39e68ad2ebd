/*
 * Lays out a fixed card-type dialog in code, with no event handlers. The answer comes only from
 * the buttons' DialogResult values, which end ShowDialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OEMFiscalServer
{
    /// <summary>
    /// Asks the cashier the card type of a manual payment. Debit closes the dialog with Yes,
    /// credit with No.
    /// </summary>
    public class TipoTarjetaForm : Form
    {
        public TipoTarjetaForm()
        {
            Text = "Tipo de tarjeta";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 190);
            Controls.Add(new PictureBox { Image = Properties.Resources.tarjetas, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(120, 10, 80, 80) });
            Controls.Add(new Label { Text = "Seleccione el tipo de tarjeta", TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(10, 100, 300, 24) });
            // Yes and No stand for debit and credit here, not for agreement. Closing the window
            // with its close box gives Cancel, which is neither card type.
            Controls.Add(new Button { Name = "btnDebito", Text = "Débito", DialogResult = DialogResult.Yes, Bounds = new Rectangle(30, 135, 120, 40) });
            Controls.Add(new Button { Name = "btnCredito", Text = "Crédito", DialogResult = DialogResult.No, Bounds = new Rectangle(170, 135, 120, 40) });
        }
    }
}
