/*
 * Builds the customer-identification dialog in code and handles its accept button. The
 * document-type list is filled once, in the constructor, from FiscalStorageService.GetDctoTypes.
 * The accept handler checks the typed number and runs the API client's findCustomer to completion
 * on a pool thread while the dialog waits. On a hit it writes the result to static fields of
 * FiscalDevice and to the JCustomer passed in, then closes with OK. Cancel closes through its
 * DialogResult without touching any of that state.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OEMFiscalServer.FiscalDevice.APIclient;
using OEMFiscalServer.FiscalDevice.Data;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using OEMFiscalServer.JsonClasess;

namespace OEMFiscalServer
{
    /// <summary>
    /// Asks the document type (from the stored document types) and number of the customer and
    /// looks them up in the API. A customer found sets FiscalDevice.nroDcto and cliName, and the
    /// sale customer's externalId when the sale has one; then the dialog closes with OK.
    /// </summary>
    public class IdentificationForm : Form
    {
        /// <summary>
        /// The sale's customer, or null. Only its externalId is written, and only after a
        /// successful lookup.
        /// </summary>
        private readonly JCustomer customer;
        private readonly ComboBox cmbTipoDcto;
        private readonly TextBox txtNroDcto;
        private readonly Label lblMensaje;
        private readonly PictureBox picProgress;

        public IdentificationForm(JCustomer customer)
        {
            this.customer = customer;
            Text = "Identificación del cliente";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 210);

            cmbTipoDcto = new ComboBox { Name = "cmbTipoDcto", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "name", Bounds = new Rectangle(150, 15, 195, 24) };
            // The list holds the stored JTipoDcto objects themselves, shown through their name
            // property. SelectedItem therefore later returns the whole object with its code.
            cmbTipoDcto.Items.AddRange(new FiscalStorageService().GetDctoTypes().ToArray());
            // With no stored types nothing is selected, SelectedItem stays null, and the lookup is
            // sent with a null type code.
            if (cmbTipoDcto.Items.Count > 0)
                cmbTipoDcto.SelectedIndex = 0;
            txtNroDcto = new TextBox { Name = "txtNroDcto", Bounds = new Rectangle(150, 50, 195, 24) };
            lblMensaje = new Label { Name = "lblMensaje", ForeColor = Color.Red, Bounds = new Rectangle(15, 85, 300, 40) };
            picProgress = new PictureBox { Image = Properties.Resources.progress, Visible = false, Bounds = new Rectangle(321, 90, 24, 24) };
            // This button has no DialogResult, so a click does not close the dialog. Only the
            // handler closes it, on success.
            Button btnAceptar = new Button { Name = "btnAceptar", Text = "Aceptar", Image = Properties.Resources.arrow, TextImageRelation = TextImageRelation.TextBeforeImage, Bounds = new Rectangle(60, 145, 110, 40) };
            btnAceptar.Click += BtnAceptar_Click;

            Controls.Add(new Label { Text = "Tipo de documento", Bounds = new Rectangle(15, 18, 130, 24) });
            Controls.Add(cmbTipoDcto);
            Controls.Add(new Label { Text = "Número", Bounds = new Rectangle(15, 53, 130, 24) });
            Controls.Add(txtNroDcto);
            Controls.Add(lblMensaje);
            Controls.Add(picProgress);
            Controls.Add(btnAceptar);
            Controls.Add(new Button { Name = "btnCancelar", Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(190, 145, 110, 40) });
        }

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // Surrounding spaces are dropped, so " 123 " is searched as "123", and a number of
            // only spaces counts as empty.
            string number = txtNroDcto.Text.Trim();
            if (number.Length == 0)
            {
                lblMensaje.Text = "Ingrese el número de documento.";
                return;
            }

            JTipoDcto tipoDcto = (JTipoDcto)cmbTipoDcto.SelectedItem;
            picProgress.Visible = true;
            // Refresh paints the picture now, because the UI thread blocks on the lookup next and
            // would not repaint before the answer arrives.
            picProgress.Refresh();
            // Task.Run moves the async call onto a pool thread, so its continuations do not need
            // the blocked UI thread. Waiting on the call directly from the UI thread would
            // deadlock. An exception from findCustomer surfaces here wrapped in an
            // AggregateException.
            JCustomerData data = Task.Run(async () => await FiscalDevice.FiscalDevice.userClient.findCustomer(tipoDcto?.code, number)).Result;
            picProgress.Visible = false;
            // A null answer counts as not found. The dialog stays open for another try.
            if (data == null)
            {
                lblMensaje.Text = "No se encontró el cliente.";
                return;
            }

            // These statics outlive the dialog and keep this customer until something overwrites
            // them. The stored number is the trimmed text.
            FiscalDevice.FiscalDevice.nroDcto = number;
            FiscalDevice.FiscalDevice.cliName = data.nombre;
            if (customer != null)
                customer.externalId = data.id.ToString();
            // Setting DialogResult on a modal form closes it, and ShowDialog returns OK.
            DialogResult = DialogResult.OK;
        }
    }
}
