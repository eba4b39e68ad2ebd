// STAND-IN: a small working replacement of the invoicing REST API, which can't be had here. It
// serves on port 9090 the five routes that APIclient/ApiClient.cs calls, with the status codes and
// bodies ApiClient reads. Document types, taxes, the receipt url and the customers come from a JSON
// data file (api-data.json beside it, or the file named as the first argument); sessions and
// transactions are kept in memory. Each request is printed with its body on one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

internal static class Program
{
    private static void Main(string[] args)
    {
        string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "api-data.json");
        JObject data = JObject.Parse(File.ReadAllText(dataFile));
        var sessions = new List<JObject>();
        var transactions = new List<JObject>();

        var listener = new HttpListener();
        listener.Prefixes.Add("http://+:9090/");
        listener.Start();
        Console.WriteLine("API de facturacion (stand-in) escuchando en el puerto 9090 con " + dataFile);

        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " " + body);

            int status = 404;
            JObject answer = new JObject { ["message"] = "No encontrado" };
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            if (route == "GET /parameters")
            {
                status = 200;
                answer = new JObject();
                foreach (string key in new[] { "tiposDcto", "taxes", "url" })
                    if (data[key] != null) answer[key] = data[key];
            }
            else if (route == "GET /client/find" || route == "GET /client/ticket")
            {
                string ticket = request.QueryString["ticket"];
                JToken customer = (data["customers"] ?? new JArray()).FirstOrDefault(item => ticket != null
                    ? item["tickets"].Values<string>().Contains(ticket)
                    : (string)item["tipoDcto"] == request.QueryString["tipoDcto"] && (string)item["nroDcto"] == request.QueryString["nroDcto"]);
                if (customer != null)
                {
                    status = 200;
                    answer = new JObject { ["id"] = customer["id"], ["nombre"] = customer["nombre"], ["email"] = customer["email"], ["toShow"] = customer["toShow"] };
                }
            }
            else if (route == "POST /transaction/session/save")
            {
                sessions.Add(JObject.Parse(body));
                status = 201;
                answer = new JObject { ["id"] = 0 };
            }
            else if (route == "POST /transaction/save")
            {
                transactions.Add(JObject.Parse(body));
                status = 201;
                answer = new JObject { ["code"] = 0, ["message"] = "Transaccion " + transactions.Count + " registrada" };
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
