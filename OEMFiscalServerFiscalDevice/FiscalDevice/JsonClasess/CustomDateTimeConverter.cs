/*
 * ISO date converter that reads and writes dates in a format passed to its constructor, replacing
 * the ISO default.
 */
using Newtonsoft.Json.Converters;

namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    class CustomDateTimeConverter : IsoDateTimeConverter
    {
        public CustomDateTimeConverter(string format)
        {
            DateTimeFormat = format;
        }
    }
}
