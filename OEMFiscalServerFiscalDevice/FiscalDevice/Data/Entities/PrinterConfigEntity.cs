/*
 * Flat record of printer settings: paper size, font limits and padding for layout, flags that
 * decide when a ticket prints, and an external process with its argument string.
 */
namespace OEMFiscalServer.FiscalDevice.Data.Entities {
    public class PrinterConfigEntity {

        public int Id { get; set; }
        public string PrinterName { get; set; }
        /// <summary>
        /// Paper dimensions are float, while font sizes and padding are whole numbers.
        /// </summary>
        public float PapperWidth { get; set; }
        public float PapperHeight { get; set; }
        public int FontSize { get; set; }
        public int FontMinSize { get; set; }
        public int Padding { get; set; }
        public bool AskToPrint { get; set; }
        public bool PrintEnd { get; set; }
        public bool PrintRem { get; set; }
        public bool NeverPrint { get; set; }
        public bool PrintCreditEntry { get; set; }
        public bool TouchEnable { get; set; }
        public bool DirectTransmittion { get; set; }
        public string ExterProc { get; set; }
        public string ExterProcArg { get; set; }
    }
}
