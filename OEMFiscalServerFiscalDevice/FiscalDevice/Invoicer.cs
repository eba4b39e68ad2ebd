/*
 * Builds PDF receipts sized to a printer's paper: one method writes a shift-close summary and
 * another writes a sale invoice. Both size the page from the JPrinter centimetre settings and nest
 * label/value PdfPTables inside a one-column outer table at 90% width, which is added to the
 * document once just before closing. One PdfPCell object is changed and re-added for every row, so
 * padding, colspan and alignment set for one row carry into later rows until reset. createInvoice
 * also totals item values and taxes as it writes rows, and when a technical key is set it hashes
 * those totals with SHA-384 into a CUFE string and QR code. getResolutionText supplies the
 * resolution wording to both.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.qrcode;
using OEMFiscalServer.FiscalDevice.APIclient;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OEMFiscalServer.FiscalDevice
{
    /// <summary>
    /// Has only static members and keeps no state between calls; each call gets the output path and
    /// all data as arguments.
    /// </summary>
    public class Invoicer
    {
        /// <summary>
        /// One centimetre is 72/2.54 points, so an 8 cm width gives about 226.8 points.
        /// </summary>
        private static float getConvertCmsToPoints(float cm) => cm * 28.346457f;

        /// <summary>
        /// Writes the shift-close report to fileName: optional logo, a label/value header, a
        /// payments table, a tariffs table and a signature line. data.dateFrom and data.dateUntil
        /// must match "yyyy-MM-dd HH:mm:ss.fff" or ParseExact throws, and by then the file has
        /// already been created and the document opened.
        /// </summary>
        public static void createCloseShift(string fileName, JSession data, JPrinter printer)
        {
            int padding = printer.padding;
            Document document = new Document(new Rectangle(getConvertCmsToPoints(printer.papperWidth), getConvertCmsToPoints(printer.papperHeight)));
            // Only the top margin gets padding; the side spacing comes from the outer table's 90%
            // width instead.
            document.SetMargins(0, 0, padding, 0);
            // FileMode.Create replaces any existing file at fileName. The writer is bound to the
            // document before Open so that content added later goes to this stream.
            PdfWriter writer = PdfWriter.GetInstance(document, new FileStream(fileName, FileMode.Create));
            document.Open();

            // Both fonts are bold Helvetica: fontNormal is for the header and totals, fontMin for
            // the detail tables.
            Font fontNormal = new Font(Font.FontFamily.HELVETICA, printer.fontSize, Font.BOLD, BaseColor.BLACK);
            Font fontMin = new Font(Font.FontFamily.HELVETICA, printer.fontMinSize, Font.BOLD, BaseColor.BLACK);

            PdfPTable tableData = new PdfPTable(1);
            tableData.DefaultCell.Border = 0;
            tableData.DefaultCell.Padding = 0;
            // At 90% the content is centred, leaving about 5% of the paper width on each side.
            tableData.WidthPercentage = 90;

            // The logo is optional; when logo.jpg is absent from the fiscal path no image row is
            // added and no error is raised.
            string imagePath = Path.Combine(FiscalDevice.getFiscalPath(), "logo.jpg");
            if (File.Exists(imagePath))
            {
                Image image = Image.GetInstance(imagePath);
                image.Alignment = Image.ALIGN_CENTER;
                // Sets the image width to 60% of the paper width; for 8 cm paper that is 226.8 ×
                // 0.6 ≈ 136.1 points.
                image.ScaleAbsoluteWidth(getConvertCmsToPoints(printer.papperWidth) * 0.6f);
                PdfPCell cellImage = new PdfPCell();
                cellImage.Padding = 0;
                cellImage.Border = 0;
                // In iText, alignment 1 centres and 0 aligns left.
                cellImage.HorizontalAlignment = 1;
                cellImage.AddElement(image);
                cellImage.PaddingBottom = 5;
                tableData.AddCell(cellImage);
            }

            PdfPCell cell = new PdfPCell();
            cell.Padding = 0;
            cell.Border = 0;
            // Relative widths 6:10 give the label column 37.5% and the value column 62.5% of the
            // header table.
            PdfPTable tableHeader = new PdfPTable(new float[] { 6, 10 });
            tableHeader.DefaultCell.Border = 0;
            tableHeader.WidthPercentage = 100;
            tableHeader.DefaultCell.Padding = 0;
            cell.Phrase = new Paragraph("Razón Social", fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph(data.invoiceConfig.fiscalName, fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph("NIT", fontNormal);
            tableHeader.AddCell(cell);
            string nit = data.invoiceConfig.nit;
            // The check digit is appended with a hyphen only when dv is non-null; nit "123" with
            // dv "4" prints "123-4".
            if (data.invoiceConfig.dv != null)
            {
                nit += "-" + data.invoiceConfig.dv;
            }
            cell.Phrase = new Paragraph(nit, fontNormal);
            tableHeader.AddCell(cell);
            // Non-electronic configurations get the resolution text as one centred, padded row
            // that spans both columns.
            if (!data.invoiceConfig.electronic)
            {
                cell.Colspan = 2;
                cell.Padding = padding;
                cell.HorizontalAlignment = 1;
                cell.Phrase = new Paragraph(getResolutionText(data.invoiceConfig), fontNormal);
                tableHeader.AddCell(cell);
            }
            // Restores the defaults changed for the resolution row so that the rows after it go
            // back to separate label and value cells.
            cell.Padding = 0;
            cell.Colspan = 0;
            cell.HorizontalAlignment = 0;
            cell.Phrase = new Paragraph("Estación", fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph(data.invoiceConfig.posName, fontNormal);
            tableHeader.AddCell(cell);

            // Telephone and address rows are skipped only when the value is null; an empty string
            // still prints a label with a blank value.
            if (data.invoiceConfig.telephone != null)
            {
                cell.Phrase = new Paragraph("Teléfono", fontNormal);
                tableHeader.AddCell(cell);
                cell.Phrase = new Paragraph(data.invoiceConfig.telephone, fontNormal);
                tableHeader.AddCell(cell);
            }
            if (data.invoiceConfig.address != null)
            {
                cell.Phrase = new Paragraph("Dirección", fontNormal);
                tableHeader.AddCell(cell);
                cell.Phrase = new Paragraph(data.invoiceConfig.address, fontNormal);
                tableHeader.AddCell(cell);
            }

            // Both bounds must include milliseconds to parse; they print as dd/MM/yy with seconds,
            // so milliseconds and the century are dropped.
            DateTime dateFrom = DateTime.ParseExact(data.dateFrom, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            DateTime dateUntil = DateTime.ParseExact(data.dateUntil, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            cell.Phrase = new Paragraph("Fecha Inicio", fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph(dateFrom.ToString("dd/MM/yy HH:mm:ss"), fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph("Fecha Cierre", fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph(dateUntil.ToString("dd/MM/yy HH:mm:ss"), fontNormal);
            tableHeader.AddCell(cell);

            // The first and last invoice numbers of the shift are shown only for non-electronic
            // configurations.
            if (!data.invoiceConfig.electronic)
            {
                cell.Phrase = new Paragraph("Fact. Inicial", fontNormal);
                tableHeader.AddCell(cell);
                cell.Phrase = new Paragraph(data.invoiceFrom.ToString(), fontNormal);
                tableHeader.AddCell(cell);
                cell.Phrase = new Paragraph("Fact. Final", fontNormal);
                tableHeader.AddCell(cell);
                cell.Phrase = new Paragraph(data.invoiceUntil.ToString(), fontNormal);
                tableHeader.AddCell(cell);
            }
            cell.Phrase = new Paragraph("Cajero", fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph(data.cashierName, fontNormal);
            tableHeader.AddCell(cell);
            tableData.AddCell(tableHeader);

            // Widths 10:6:2 give name, total and count about 56%, 33% and 11% of the row.
            PdfPTable tablePayment = new PdfPTable(new float[] { 10, 6, 2 });
            tablePayment.DefaultCell.Padding = 0;
            tablePayment.DefaultCell.Border = 0;
            tablePayment.WidthPercentage = 100;
            // Only the column-title row gets top padding; it is set back to zero before the data
            // rows.
            cell.PaddingTop = padding;
            cell.Phrase = new Paragraph("Medio", fontMin);
            tablePayment.AddCell(cell);
            cell.Phrase = new Paragraph("Total", fontMin);
            tablePayment.AddCell(cell);
            cell.Phrase = new Paragraph("Cant", fontMin);
            tablePayment.AddCell(cell);
            cell.PaddingTop = 0;
            foreach (JSessionPayment payment in data.payments)
            {
                cell.Phrase = new Paragraph(payment.name, fontMin);
                tablePayment.AddCell(cell);
                // Format "C" uses the current thread culture's currency symbol and separators, so
                // the output depends on the machine's culture.
                cell.Phrase = new Paragraph(payment.amount.ToString("C"), fontMin);
                tablePayment.AddCell(cell);
                cell.Phrase = new Paragraph(payment.quantity.ToString(), fontMin);
                tablePayment.AddCell(cell);
            }
            tableData.AddCell(tablePayment);

            PdfPTable tablePrice = new PdfPTable(new float[] { 10, 6, 2 });
            tablePrice.DefaultCell.Padding = 0;
            tablePrice.DefaultCell.Border = 0;
            tablePrice.WidthPercentage = 100;
            cell.PaddingTop = padding;
            cell.Phrase = new Paragraph("Tarifa", fontMin);
            tablePrice.AddCell(cell);
            cell.Phrase = new Paragraph("Total", fontMin);
            tablePrice.AddCell(cell);
            cell.Phrase = new Paragraph("Cant", fontMin);
            tablePrice.AddCell(cell);
            cell.PaddingTop = 0;
            foreach (JSessionTariff tariff in data.tariffs)
            {
                cell.Phrase = new Paragraph(tariff.name, fontMin);
                tablePrice.AddCell(cell);
                cell.Phrase = new Paragraph(tariff.amount.ToString("C"), fontMin);
                tablePrice.AddCell(cell);
                cell.Phrase = new Paragraph(tariff.quantity.ToString(), fontMin);
                tablePrice.AddCell(cell);
            }
            tableData.AddCell(tablePrice);
            // The signature line gets top padding to separate it from the tariff table; PaddingTop
            // is left at that value.
            cell.PaddingTop = padding;
            cell.Phrase = new Paragraph("Firma Cajero _______________________________", fontMin);
            tableData.AddCell(cell);

            // Nothing reaches the page until the outer table is added here; the document is closed
            // before the writer.
            document.Add(tableData);
            document.Close();
            writer.Close();
        }

        /// <summary>
        /// Writes a sale invoice to fileName. nroDcto and name identify the customer, invoiceDao
        /// may carry an already issued number and CUFE, printType chooses whether an unnumbered
        /// sale gets a title row, and codes maps item ids to printed codes. codes must be non-null
        /// because ContainsKey is called on it for every item; data.items, data.discounts and
        /// data.payments are all enumerated.
        /// </summary>
        public static void createInvoice(string fileName, JTransactionData data, JPrinter printer, string nroDcto, string name, InvoiceDao invoiceDao, bool printType, Dictionary<string, string> codes)
        {
            int padding = printer.padding;
            Document document = new Document(new Rectangle(getConvertCmsToPoints(printer.papperWidth), getConvertCmsToPoints(printer.papperHeight)));
            document.SetMargins(0, 0, padding, 0);
            PdfWriter writer = PdfWriter.GetInstance(document, new FileStream(fileName, FileMode.Create));
            document.Open();

            Font fontNormal = new Font(Font.FontFamily.HELVETICA, printer.fontSize, Font.BOLD, BaseColor.BLACK);
            Font fontMin = new Font(Font.FontFamily.HELVETICA, printer.fontMinSize, Font.BOLD, BaseColor.BLACK);

            PdfPTable tableData = new PdfPTable(1);
            tableData.DefaultCell.Border = 0;
            tableData.DefaultCell.Padding = 0;
            tableData.WidthPercentage = 90;

            JInvoiceConfig config = data.invoiceConfig;
            PdfPCell cell = new PdfPCell();
            cell.Padding = 0;
            cell.Border = 0;

            string imagePath = Path.Combine(FiscalDevice.getFiscalPath(), "logo.jpg");
            if (File.Exists(imagePath))
            {
                Image image = Image.GetInstance(imagePath);
                image.Alignment = Image.ALIGN_CENTER;
                image.ScaleAbsoluteWidth(getConvertCmsToPoints(printer.papperWidth) * 0.6f);
                PdfPCell cellImage = new PdfPCell();
                cellImage.Padding = 0;
                cellImage.Border = 0;
                cellImage.HorizontalAlignment = 1;
                cellImage.AddElement(image);
                cellImage.PaddingBottom = 5;
                tableData.AddCell(cellImage);
            }

            // The optional header text is centred with bottom padding; the next two lines undo
            // both settings for the rows after it.
            if (config.header != null)
            {
                cell.Phrase = new Paragraph(config.header, fontNormal);
                cell.HorizontalAlignment = 1;
                cell.PaddingBottom = padding;
                tableData.AddCell(cell);
            }
            cell.PaddingBottom = 0;
            cell.HorizontalAlignment = 0;

            PdfPTable tableHeader = new PdfPTable(new float[] { 5, 10 });
            tableHeader.DefaultCell.Border = 0;
            tableHeader.WidthPercentage = 100;
            tableHeader.DefaultCell.Padding = 0;

            // The fiscal name spans both header columns; Colspan goes back to 1 right after.
            cell.Colspan = 2;
            cell.Phrase = new Paragraph(config.fiscalName, fontNormal);
            tableHeader.AddCell(cell);
            cell.Colspan = 1;

            // nit holds the number without the check digit and is later part of the CUFE input,
            // while nitDV is only printed. When config.nit is null the NIT row is omitted and nit
            // stays empty.
            string nit = "";
            if (config.nit != null)
            {
                nit = config.nit;
                string nitDV = config.nit;
                if (config.dv != null)
                {
                    nitDV += "-" + config.dv;
                }
                cell.Phrase = new Paragraph("NIT", fontNormal);
                tableHeader.AddCell(cell);
                cell.Phrase = new Paragraph(nitDV, fontNormal);
                tableHeader.AddCell(cell);
            }
            if (config.telephone != null)
            {
                cell.Phrase = new Paragraph("Teléfono", fontNormal);
                tableHeader.AddCell(cell);
                cell.Phrase = new Paragraph(config.telephone, fontNormal);
                tableHeader.AddCell(cell);
            }
            if (config.address != null)
            {
                cell.Phrase = new Paragraph("Dirección", fontNormal);
                tableHeader.AddCell(cell);
                cell.Phrase = new Paragraph(config.address, fontNormal);
                tableHeader.AddCell(cell);
            }
            cell.Phrase = new Paragraph("Estación", fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph(config.posName, fontNormal);
            tableHeader.AddCell(cell);

            string nroFactura = "";
            // The title comes from the first source that applies: a non-empty number in
            // invoiceDao, then a non-zero config.pos.currentInvoice with its prefix, then a plain
            // label when printType is true. If none applies there is no title row and nroFactura
            // stays empty.
            if (invoiceDao != null && invoiceDao.nroInvoice != null && invoiceDao.nroInvoice != "")
            {
                nroFactura = invoiceDao.nroInvoice;
                cell.Colspan = 2;
                cell.Phrase = new Paragraph("Factura electrónica de venta Nro " + invoiceDao.nroInvoice, fontNormal);
                tableHeader.AddCell(cell);
                cell.Colspan = 1;
            }
            else if (config.pos.currentInvoice != 0)
            {
                // nroFactura is the printed number, and is later part of the CUFE input.
                nroFactura = config.pos.resolutionPre + config.pos.currentInvoice.ToString();
                cell.Colspan = 2;
                // The wording depends on config.electronic, but the number is the prefix joined
                // directly to currentInvoice with no separator.
                cell.Phrase = new Paragraph((config.electronic == false ? "Fact POS Nro " : "Factura electrónica de venta Nro ") + config.pos.resolutionPre + config.pos.currentInvoice.ToString(), fontNormal);
                tableHeader.AddCell(cell);
                cell.Colspan = 1;
            }
            else if(printType)
            {
                cell.Colspan = 2;
                cell.Phrase = new Paragraph(config.electronic ? "Comprobante de pago" : "Remisión", fontNormal);
                tableHeader.AddCell(cell);
                cell.Colspan = 1;
            }

            // The transaction timestamp is printed without milliseconds. It is also the exit time
            // for parking items and the source of the CUFE date and time.
            DateTime dateTime = DateTime.ParseExact(data.timestamp, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            cell.Colspan = 2;
            cell.Phrase = new Paragraph("Fecha y Hora expedición " + dateTime.ToString("yyyy-MM-dd HH:mm:ss"), fontNormal);
            tableHeader.AddCell(cell);
            cell.Colspan = 1;

            // A null customer name or document number is replaced by a fixed default, and the
            // default document number also goes into the CUFE input.
            if (name == null) name = "Consumidor Final";
            cell.Phrase = new Paragraph("Cliente", fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph(name, fontNormal);
            tableHeader.AddCell(cell);

            string nrocc = "222222222222";
            if (nroDcto != null) nrocc = nroDcto;
            cell.Phrase = new Paragraph("NIT/CC", fontNormal);
            tableHeader.AddCell(cell);
            cell.Phrase = new Paragraph(nrocc, fontNormal);
            // The last header row gets bottom padding to separate it from the items, then the
            // padding is reset.
            cell.PaddingBottom = padding;
            tableHeader.AddCell(cell);
            cell.PaddingBottom = 0;

            tableData.AddCell(tableHeader);

            // Item columns are code and name, unit base, tax, and quantity, in widths 7:6:6:3.
            PdfPTable tableItems = new PdfPTable(new float[] { 7, 6, 6, 3 });
            tableItems.DefaultCell.Border = 0;
            tableItems.WidthPercentage = 100;
            tableItems.DefaultCell.Padding = 0;

            cell.Phrase = new Paragraph("Cod.\nÍtem", fontMin);
            tableItems.AddCell(cell);
            cell.Phrase = new Paragraph("Valor", fontMin);
            tableItems.AddCell(cell);
            cell.Phrase = new Paragraph("Imp", fontMin);
            tableItems.AddCell(cell);
            cell.Phrase = new Paragraph("Can\nUnid", fontMin);
            tableItems.AddCell(cell);

            // The loop fills these: subtotal sums taxBase × quantity, taxes sums the per-unit tax
            // times quantity for each tax name, totalIVA sums only tax named exactly "IVA", and
            // totalValor sums discounted unit price × quantity.
            decimal totalIVA = 0;
            decimal totalValor = 0;
            decimal subtotal = 0;
            Dictionary<string, decimal> taxes = new Dictionary<string, decimal>();

            foreach (JItem item in data.items)
            {
                // Without a parking item the entry area is "0", and that value is what gets
                // matched against the area keys in a code list.
                string entryArea = "0";
                if (item.parkingItem != null)
                {
                    // Parking rows go into the outer table during the loop, while tableItems is
                    // added only after the loop ends, so all parking rows print above the whole
                    // item table and not beside their item.
                    JParkingItem parking = item.parkingItem;
                    entryArea = parking.entryAreaId;
                    cell.Phrase = new Paragraph("Ticket " + parking.ticketId, fontMin);
                    tableData.AddCell(cell);
                    // The entry time is printed as the raw string, while the exit time is the
                    // transaction timestamp reformatted.
                    cell.Phrase = new Paragraph("Ingreso " + parking.entryTime + "\nSalida " + dateTime.ToString("dd/MM/yy HH:mm:ss"), fontMin);
                    tableData.AddCell(cell);
                    DateTime parkingEntryTime = DateTime.ParseExact(parking.entryTime, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    // Elapsed time is split from total seconds into hours, minutes and seconds by
                    // truncation, taking whole hours and minutes off the seconds; 9000.7 s gives
                    // 02:30:00. Hours are not capped at 24, so a stay of 30 h prints 30:00:00, and
                    // PadLeft only pads, never trims.
                    double total = (dateTime - parkingEntryTime).TotalSeconds;
                    var hours = (int)(total / 3600.0);
                    total -= hours * 3600.0;
                    var minutes = (int)(total / 60.0);
                    total -= minutes * 60.0;
                    var seconds = (int)total;
                    cell.Phrase = new Paragraph("Tiempo Total " + hours.ToString().PadLeft(2, '0') + ":" + minutes.ToString().PadLeft(2, '0') + ":" + seconds.ToString().PadLeft(2, '0'), fontMin);
                    cell.PaddingBottom = padding;
                    tableData.AddCell(cell);
                    cell.PaddingBottom = 0;
                }

                // A mapped code containing "{" is read as comma-separated "area":"code" pairs with
                // braces and quotes removed. For {"1":"A10","2":"A20"} and entryArea "2", the item
                // prints A20. If no area matches, itemId stays the whole brace-stripped string,
                // and a pair without ':' throws IndexOutOfRangeException.
                string itemId = item.id;
                if (codes.ContainsKey(itemId))
                {
                    itemId = codes[itemId];
                    if (itemId.Contains("{"))
                    {
                        itemId = itemId.Replace("{", "").Replace("}", "");
                        string[] codesEntry = itemId.Split(',');
                        foreach (string element in codesEntry)
                        {
                            string[] codesItem = element.Split(':');
                            string codEntry = codesItem[0].Replace("\"", "").Trim();
                            string codItem = codesItem[1].Replace("\"", "").Trim();
                            if (codEntry == entryArea)
                            {
                                itemId = codItem;
                                break;
                            }
                        }
                    }
                }
                cell.Phrase = new Paragraph(itemId + ".\n" + item.name, fontMin);
                tableItems.AddCell(cell);

                // An item discount is a per-unit amount; price stays 0 when there is none.
                JDiscount discount = null;
                decimal price = 0;
                if (item.discount != null)
                {
                    discount = item.discount;
                    price = discount.amount;
                }

                decimal value = item.unitPrice;

                // The tax label is the tax name cut to five characters plus the rate, so
                // "IMPOCONSUMO" at 8 prints "IMPOC 8%"; a null taxName throws on Length.
                string taxValue = item.taxName;
                if (taxValue.Length > 5) taxValue = taxValue.Substring(0, 5);
                taxValue += " " + item.taxValue.ToString() + "%";
                // The Valor column shows the unit tax base, not the unit price.
                cell.Phrase = new Paragraph(item.taxBase.ToString("C2"), fontMin);
                tableItems.AddCell(cell);

                // The subtotal uses the undiscounted tax base, so item discounts do not lower it.
                subtotal += item.taxBase * item.quantity;
                // The per-unit tax is derived as price minus discount minus base: 11900 − 0 −
                // 10000 = 1900, or with a 1190 discount 11900 − 1190 − 10000 = 710.
                decimal valor = item.unitPrice - price - item.taxBase;

                // Both branches add to totalIVA in the same way; the first occurrence of a tax
                // name creates its entry and later items add to it. The name test is an exact,
                // case-sensitive match.
                if (taxes.ContainsKey(item.taxName))
                {
                    decimal actValue = taxes[item.taxName];
                    actValue += valor * item.quantity;
                    taxes[item.taxName] = actValue;

                    if (item.taxName == "IVA")
                    {
                        totalIVA += valor * item.quantity;
                    }
                }
                else
                {
                    taxes.Add(item.taxName, valor * item.quantity);
                    if (item.taxName == "IVA")
                    {
                        totalIVA += valor * item.quantity;
                    }
                }

                cell.Phrase = new Paragraph(valor.ToString("C2") + "\n" + taxValue, fontMin);
                tableItems.AddCell(cell);
                // The quantity is followed by a fixed unit suffix on every item.
                cell.Phrase = new Paragraph(item.quantity.ToString() + "\nUnid 94", fontMin);
                tableItems.AddCell(cell);

                // A discounted item gets an extra row with the description in the first column and
                // the negative amount spanning the other three.
                if (discount != null)
                {
                    value -= discount.amount;
                    cell.Phrase = new Paragraph(discount.description, fontMin);
                    tableItems.AddCell(cell);
                    cell.Colspan = 3;
                    cell.Phrase = new Paragraph("-" + discount.amount.ToString("C2"), fontMin);
                    tableItems.AddCell(cell);
                    cell.Colspan = 1;
                }

                // The line value is the discounted unit price times quantity: (11900 − 1190) × 2 =
                // 21420 is added to totalValor.
                value = value * item.quantity;
                totalValor += value;
            }
            tableData.AddCell(tableItems);

            // Transaction-level discounts lower totalValor. Their table is added only when there
            // is at least one discount, but the list is always enumerated, so it must not be null.
            PdfPTable tableDiscounts = new PdfPTable(new float[] { 12, 6 });
            tableDiscounts.DefaultCell.Border = 0;
            tableDiscounts.WidthPercentage = 100;
            tableDiscounts.DefaultCell.Padding = 0;
            cell.Phrase = new Paragraph("Descuento", fontMin);
            // PaddingTop is not reset inside the loop, so the title row and every discount row get
            // top padding.
            cell.PaddingTop = padding;
            tableDiscounts.AddCell(cell);
            cell.Phrase = new Paragraph("Valor", fontMin);
            tableDiscounts.AddCell(cell);
            foreach (JDiscount discount in data.discounts)
            {
                cell.Phrase = new Paragraph(discount.description, fontMin);
                tableDiscounts.AddCell(cell);
                cell.Phrase = new Paragraph("-" + discount.amount.ToString("C2"), fontMin);
                tableDiscounts.AddCell(cell);
                totalValor -= discount.amount;
            }
            if (data.discounts.Count > 0) tableData.AddCell(tableDiscounts);

            PdfPTable tablePayment = new PdfPTable(2);
            tablePayment.WidthPercentage = 100;
            tablePayment.DefaultCell.Border = 0;
            tablePayment.DefaultCell.Padding = 0;

            // The Subtotal row starts the totals with top padding, and the tax rows after it have
            // none.
            cell.PaddingTop = padding;
            cell.Phrase = new Paragraph("Subtotal", fontNormal);
            tablePayment.AddCell(cell);
            cell.Phrase = new Paragraph(subtotal.ToString("C2"), fontNormal);
            tablePayment.AddCell(cell);

            cell.PaddingTop = 0;
            foreach (KeyValuePair<string, decimal> item in taxes)
            {
                cell.Phrase = new Paragraph(item.Key, fontNormal);
                tablePayment.AddCell(cell);
                cell.Phrase = new Paragraph(item.Value.ToString("C2"), fontNormal);
                tablePayment.AddCell(cell);
            }

            cell.Phrase = new Paragraph("Total", fontNormal);
            tablePayment.AddCell(cell);
            if (config.pos.currentInvoice == 0) cell.PaddingTop = 0;
            cell.Phrase = new Paragraph(totalValor.ToString("C2"), fontNormal);
            tablePayment.AddCell(cell);

            cell.Phrase = new Paragraph("Forma de pago: Contado", fontNormal);
            cell.Colspan = 2;
            tablePayment.AddCell(cell);
            cell.Phrase = new Paragraph("Medios de pago:", fontNormal);
            cell.Colspan = 2;
            tablePayment.AddCell(cell);
            cell.Colspan = 1;
            // Each payment prints the amount tendered as amount plus change, then the change:
            // amount 20000 with change 5000 prints 25000 and then 5000. "Contado" in a payment
            // name prints as "Efectivo".
            foreach (JPayment payment in data.payments)
            {
                cell.Phrase = new Paragraph(payment.name.Replace("Contado", "Efectivo"), fontNormal);
                tablePayment.AddCell(cell);
                cell.Phrase = new Paragraph((payment.amount + payment.change).ToString("C2"), fontNormal);
                tablePayment.AddCell(cell);

                cell.Phrase = new Paragraph("Cambio", fontNormal);
                tablePayment.AddCell(cell);
                cell.Phrase = new Paragraph(payment.change.ToString("C2"), fontNormal);
                tablePayment.AddCell(cell);
            }

            tableData.AddCell(tablePayment);
            cell.PaddingTop = padding;
            cell.HorizontalAlignment = 1;

            // The resolution text is shown only when the number came from
            // config.pos.currentInvoice being non-zero.
            if (config.pos.currentInvoice != 0)
            {
                string text = getResolutionText(config);
                cell.Phrase = new Paragraph(text, fontMin);
                tableData.AddCell(cell);
            }

            // With a technical key the CUFE is computed here; otherwise a stored non-empty CUFE
            // from invoiceDao is printed; otherwise no CUFE or QR code appears.
            if (config.pos.techKey != null)
            {
                string date = dateTime.ToString("yyyy-MM-dd");
                // A fixed UTC offset is appended to the local time text; the time itself is not
                // converted.
                string time = dateTime.ToString("HH:mm:ss") + "-05:00";
                // "0.00" has no thousands separator and uses the culture's decimal mark, so the
                // comma replacement gives a point under cultures that use a comma: 1234.5 becomes
                // "1234.50".
                string valorBruto = subtotal.ToString("0.00").Replace(",", ".");
                string codImp1 = "01"; //IVA
                string codImp2 = totalIVA.ToString("0.00").Replace(",", ".");
                string codImp3 = "04"; //INC
                string valorINC = "0.00";
                string codImp4 = "03"; //ICA
                string valorICA = "0.00";
                string valorTotal = totalValor.ToString("0.00").Replace(",", ".");
                // The technical key is what fills the provider position in the hash input.
                string nitProveedor = data.invoiceConfig.pos.techKey;
                string numAdq = "1";
                // The concatenation order is the hash input; reordering, adding separators or
                // changing any field's format yields a different CUFE for the same sale.
                // nroFactura stays empty when no number is printed, and nit stays empty when
                // config.nit is null.
                string concatCUFE = nroFactura + date + time + valorBruto + codImp1 + codImp2 + codImp3 + valorINC + codImp4 + valorICA + valorTotal + nit + nrocc + nitProveedor + numAdq;
                using (SHA384 sha384Hash = SHA384.Create())
                {
                    byte[] sourceBytes = System.Text.Encoding.UTF8.GetBytes(concatCUFE);
                    byte[] hashBytes = sha384Hash.ComputeHash(sourceBytes);
                    // The 48-byte SHA-384 digest becomes 96 uppercase hex characters once
                    // BitConverter's hyphens are removed.
                    string hash = BitConverter.ToString(hashBytes).Replace("-", String.Empty);
                    cell.Phrase = new Paragraph("CUFE " + hash, fontMin);
                    tableData.AddCell(cell);

                    PdfPCell imageCell = new PdfPCell();
                    imageCell.Padding = 0;
                    imageCell.Border = 0;
                    // The QR code encodes a fixed lookup address followed by the hash; the printed
                    // CUFE and the QR code always carry the same value.
                    BarcodeQRCode barcode = new BarcodeQRCode("https://catalogo-vpfe.dian.gov.co/document/searchqr?documentkey=" + hash, 18, 18, null);
                    Image barcodeImage = barcode.GetImage();
                    barcodeImage.Alignment = 0;
                    imageCell.AddElement(barcodeImage);
                    imageCell.PaddingTop = 2;
                    imageCell.PaddingBottom = 2;
                    tableData.AddCell(imageCell);
                }
            }
            else if(invoiceDao != null && invoiceDao.cufe != null && invoiceDao.cufe != "")
            {
                cell.Phrase = new Paragraph("CUFE " + invoiceDao.cufe, fontMin);
                tableData.AddCell(cell);

                PdfPCell imageCell = new PdfPCell();
                imageCell.Padding = 0;
                imageCell.Border = 0;
                BarcodeQRCode barcode = new BarcodeQRCode("https://catalogo-vpfe.dian.gov.co/document/searchqr?documentkey=" + invoiceDao.cufe, 18, 18, null);
                Image barcodeImage = barcode.GetImage();
                barcodeImage.Alignment = 0;
                imageCell.AddElement(barcodeImage);
                imageCell.PaddingTop = 2;
                imageCell.PaddingBottom = 2;
                tableData.AddCell(imageCell);
            }

            // The optional POS text is still centred. Alignment is set back to left afterwards, so
            // the operator line prints left-aligned.
            if (config.infoPos != null)
            {
                cell.Phrase = new Paragraph(config.infoPos, fontMin);
                tableData.AddCell(cell);
            }

            cell.HorizontalAlignment = 0;
            if (config.operat != null)
            {
                cell.Phrase = new Paragraph("Operado por " + config.operat, fontMin);
                tableData.AddCell(cell);
                cell.PaddingTop = 0;
            }
            // The outer table, including any parking, CUFE and QR rows, is written only here
            // before the document and writer are closed.
            document.Add(tableData);
            document.Close();
            writer.Close();
        }

        /// <summary>
        /// Joins the resolution fields into one line, putting a hyphen between the prefix and each
        /// bound: prefix "FE", range 1 to 1000 gives "FE-1 a la FE-1000". Null fields become empty
        /// text in the concatenation.
        /// </summary>
        public static string getResolutionText(JInvoiceConfig config)
        {
            return "Resolución de facturación Número " + config.pos.resolutionNumber + " de la factura " + config.pos.resolutionPre + "-" + config.pos.invoiceFrom + " a la " + config.pos.resolutionPre + "-" + config.pos.invoiceUntil + " vigente desde " + config.pos.dateFrom + " hasta " + config.pos.dateUntil;
        }
    }
}
