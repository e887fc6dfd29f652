/*
 * Serves one gateway over a local HttpListener for manual or automated testing. A single loop
 * takes requests one at a time on the calling thread. The callback path goes to the gateway's
 * HandleCallback, and any other path goes to StartPayment, which builds a StartPaymentRequest from
 * the query and redirects when the gateway delegates. Transactions the gateway reports are written
 * to Trace.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;

using ACL.Net;
using ACL.Sys;

namespace GarreMex.Payment;

public static class PaymentEngine
{
    public static void TestListen(string listen, IGateway gateway)
    {
        if (!gateway.Active)
        {
            Trace.WriteLine($"{gateway.Name}: the gateway is not active");
            return;
        }

        gateway.OnTransaction = info => Trace.WriteLine(
            $"transaction ID={info.ID} TransactionID={info.TransactionID} ProviderCode={info.ProviderCode} State={info.State} Amount={info.Amount} Timestamp={info.Timestamp}");

        listen ??= "http://localhost:8080/";
        var callback = listen + "callback";
        var callbackPath = new Uri(callback).AbsolutePath;

        using var listener = new HttpListener();
        listener.Prefixes.Add(listen);
        listener.Start();
        Trace.WriteLine($"{gateway.Name} listens on {listen}");

        while (true)
        {
            var context = listener.GetContext();
            var response = context.Response;

            try
            {
                var request = new HttpRequest(context.Request.HttpMethod, context.Request.RawUrl);

                // Only the path is compared, so the callback's query string plays no part in
                // routing.
                if (context.Request.Url.AbsolutePath == callbackPath)
                    Write(response, gateway.HandleCallback(request).Text);
                else
                    StartPayment(gateway, request.HeaderAction, callback, response);
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
                // Any failure, from a gateway refusal to a bad amount or language, becomes a 500
                // carrying the message, and the loop goes on to the next request.
                response.StatusCode = 500;
                Write(response, exception.Message);
            }

            response.Close();
        }
    }

    private static void StartPayment(IGateway gateway, HttpAction query, string returnUrl, HttpListenerResponse response)
    {
        // A missing language gives default(Languages), which is de_DE. A name that is not a member
        // makes Enum.Parse throw, which ends as a 500.
        var language = query["language"];

        var request = new StartPaymentRequest
        {
            IdPayment = query["id"],
            ReturnUrl = returnUrl,
            Info = new PaymentInfo
            {
                Amount = Tools.GetAmountFromString(query["amount"]),
                Currency = query["currency"],
                Language = language == null ? default : Enum.Parse<Languages>(language),
            },
        };

        // Any other result leaves an empty 200 response. The gateway supplies ForwardUrl through
        // request.Forward.
        if (gateway.StartPayment(request) is TransactionDelegated)
            response.Redirect(request.ForwardUrl);
    }

    private static void Write(HttpListenerResponse response, string text)
    {
        response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
    }
}
