/*
 * Calls a REST server for customer and ticket lookups, parameters, session saves and transaction
 * saves. Every call builds a new RestClient and request with a 3000 ms timeout, so calls share no
 * connection state; the class holds only the base URL and resource paths. A GET result is
 * deserialized only on HTTP 200 and is null otherwise. A POST counts as success only on 201 with a
 * non-blank body whose status field is the JSON integer 0.
 */
using RestSharp;
using Newtonsoft.Json;
using System.Threading.Tasks;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using RestSharp.Serialization.Json;
using OEMFiscalServer.JsonClasess;
using System;
using Newtonsoft.Json.Linq;

namespace OEMFiscalServer.FiscalDevice.APIclient
{
    public class ApiClient
    {
        private string baseurl;
        private string findCustomerMethod;
        private string ticketMethod;
        private string sendSessionMethod;
        private string sendTransactionMethod;
        private string getParametersMethod;

        /// <summary>
        /// The resource paths are fixed here and RestSharp appends them to baseurl, so baseurl is
        /// the only value the caller supplies.
        /// </summary>
        public ApiClient(string baseurl)
        {
            this.baseurl = baseurl;
            this.findCustomerMethod = "/client/find";
            this.ticketMethod = "/client/ticket";
            this.sendSessionMethod = "/transaction/session/save";
            this.sendTransactionMethod = "/transaction/save";
            this.getParametersMethod = "/parameters";
        }

        public async Task<JCustomerData> findCustomer(string tipoDcto, string nroDcto)
        {
            RestClient client = new RestClient(baseurl);
            client.Timeout = 3000;
            var request = new RestRequest(Method.GET) { Timeout = 3000 };
            request.Resource = this.findCustomerMethod + "?tipoDcto=" + tipoDcto + "&nroDcto="+ nroDcto;
            var response = await client.ExecuteAsync(request);

            // Any status other than 200 gives null, including a failed or timed-out call, which
            // RestSharp reports in the response by default instead of throwing.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<JCustomerData>(response.Content);
            }

            return null;
        }

        /// <summary>
        /// Same request shape and null-on-non-200 rule as findCustomer, and it returns the same
        /// customer type.
        /// </summary>
        public async Task<JCustomerData> findTicket(string ticket)
        {
            RestClient client = new RestClient(baseurl);
            client.Timeout = 3000;
            var request = new RestRequest(Method.GET) { Timeout = 3000 };
            request.Resource = this.ticketMethod + "?ticket=" + ticket;
            var response = await client.ExecuteAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<JCustomerData>(response.Content);
            }

            return null;
        }

        /// <summary>
        /// Blocks the caller for up to the timeout. Returns true only for a completed 201 reply
        /// whose top-level id is the integer 0: {"id":0} gives true, while {"id":7} or {"id":"0"}
        /// gives false.
        /// </summary>
        public bool sendSession(JSession jSession)
        {
            var client = new RestClient(this.baseurl);
            client.Timeout = 3000;
            var request = new RestRequest(sendSessionMethod, Method.POST) { Timeout = 3000 };
            request.RequestFormat = DataFormat.Json;
            request.AddJsonBody(jSession);
            IRestResponse response = client.Execute(request);

            if (response.ResponseStatus != ResponseStatus.Completed ||
                response.StatusCode != System.Net.HttpStatusCode.Created ||
                string.IsNullOrWhiteSpace(response.Content))
            {
                return false;
            }

            // Fully qualified because this namespace declares its own JToken class, which would
            // otherwise win name lookup. A body that is not a JSON object makes JObject.Parse
            // throw to the caller.
            Newtonsoft.Json.Linq.JToken returnCode = JObject.Parse(response.Content)["id"];
            return returnCode != null && returnCode.Type == JTokenType.Integer && returnCode.Value<int>() == 0;
        }

        public JParameter findParameters()
        {
            var client = new RestClient(this.baseurl);
            client.Timeout = 3000;
            var request = new RestRequest(getParametersMethod, Method.GET) { Timeout = 3000 };
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<JParameter>(response.Content);
            else
                return null;
        }

        /// <summary>
        /// The async and synchronous variants send the same request and use the same reply reader,
        /// so the same reply gives both the same result.
        /// </summary>
        public async Task<TransactionResponseDao> sendTransaction(JTransactionData jTransactionData)
        {
            var client = new RestClient(this.baseurl);
            client.Timeout = 3000;
            var request = new RestRequest(sendTransactionMethod, Method.POST) { Timeout = 3000 };
            request.RequestFormat = DataFormat.Json;
            request.AddJsonBody(jTransactionData);
            IRestResponse response = await client.ExecuteAsync(request);

            return ReadTransactionResponse(response);
        }

        public TransactionResponseDao sendTransactionSynchronously(JTransactionData transaction)
        {
            var client = new RestClient(this.baseurl);
            client.Timeout = 3000;
            var request = new RestRequest(sendTransactionMethod, Method.POST) { Timeout = 3000 };
            request.RequestFormat = DataFormat.Json;
            request.AddJsonBody(transaction);
            IRestResponse response = client.Execute(request);

            return ReadTransactionResponse(response);
        }

        /// <summary>
        /// Null stands for every failure: an incomplete call, a status other than 201, a blank
        /// body, or a code that is missing, non-integer or non-zero. For example
        /// {"code":0,"message":"ok"} maps to a DAO, and {"code":4} gives null.
        /// </summary>
        private static TransactionResponseDao ReadTransactionResponse(IRestResponse response)
        {
            if (response.ResponseStatus != ResponseStatus.Completed ||
                response.StatusCode != System.Net.HttpStatusCode.Created ||
                string.IsNullOrWhiteSpace(response.Content))
            {
                return null;
            }

            JObject responseObject = JObject.Parse(response.Content);
            Newtonsoft.Json.Linq.JToken returnCode = responseObject["code"];
            if (returnCode == null || returnCode.Type != JTokenType.Integer || returnCode.Value<int>() != 0)
            {
                return null;
            }

            // Mapping the whole object carries message and invoiceDao along with code.
            return responseObject.ToObject<TransactionResponseDao>();
        }

    }
}
