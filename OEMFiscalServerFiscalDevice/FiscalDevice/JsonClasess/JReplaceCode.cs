/*
 * Maps a code to its replacement. ReplaceCodes keeps code unique.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JReplaceCode
    {
        public string code { get; set; }
        public string replace { get; set; }
    }
}
