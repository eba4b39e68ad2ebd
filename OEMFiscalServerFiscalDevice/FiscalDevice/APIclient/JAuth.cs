/*
 * Shape of an auth reply: access and refresh tokens, each with its expiry kept as an unparsed
 * string.
 */
namespace OEMFiscalServer.FiscalDevice.APIclient
{
    public class JAuth
    {
        public JTokens tokens { get; set; }
    }

    public class JTokens
    {
        public JToken access { get; set; }
        public JToken refresh { get; set; }
    }

    /// <summary>
    /// This is not Newtonsoft's JToken; code in this namespace gets this class for the bare name.
    /// </summary>
    public class JToken
    {
        public string token { get; set; }
        public string expires { get; set; }
    }
}
