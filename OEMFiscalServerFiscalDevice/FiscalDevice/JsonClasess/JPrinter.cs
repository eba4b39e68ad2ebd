/*
 * Printer settings: a name, paper size as floats, font sizes and padding as ints, then boolean
 * printing switches, then directTransmittion with the exterProc and exterProcArg strings.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JPrinter
    {
        public string printerName { get; set; }
        public float papperWidth { get; set; }
        public float papperHeight { get; set; }
        public int fontSize { get; set; }
        public int fontMinSize { get; set; }
        public int padding { get; set; }

        public bool askToPrint { get; set; }
        public bool printEnd { get; set; }
        public bool printRem { get; set; }
        public bool neverPrint { get; set; }
        public bool printCreditEntry { get; set; }
        public bool touchEnable { get; set; }

        public bool directTransmittion { get; set; }
        public string exterProc { get; set; }
        public string exterProcArg { get; set; }
    }
}
