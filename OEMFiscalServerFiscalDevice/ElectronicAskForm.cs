/*
 * Builds a fixed-size question dialog entirely in code, with no event handlers: the answer comes
 * only from the two buttons' DialogResult values, which end a ShowDialog call with Yes or No.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OEMFiscalServer
{
    /// <summary>
    /// Asks the cashier whether the customer wants an electronic document: Yes or No.
    /// </summary>
    public class ElectronicAskForm : Form
    {
        public ElectronicAskForm()
        {
            Text = "Documento electrónico";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 150);
            Controls.Add(new PictureBox { Image = Properties.Resources.advertencia, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(15, 20, 48, 48) });
            Controls.Add(new Label { Text = "¿El cliente desea un documento electrónico?", TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(75, 20, 270, 48) });
            // Setting Button.DialogResult makes a click set the form's DialogResult and close a
            // modal form. Closing the window with its close box instead gives Cancel, which is
            // neither answer.
            Controls.Add(new Button { Name = "btnSi", Text = "Sí", DialogResult = DialogResult.Yes, Bounds = new Rectangle(60, 90, 110, 40) });
            Controls.Add(new Button { Name = "btnNo", Text = "No", DialogResult = DialogResult.No, Bounds = new Rectangle(190, 90, 110, 40) });
        }
    }
}
