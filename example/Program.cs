// The library's short example: a sale, its invoice lookup and its void, as a caller writes them.
// Arguments: host (default http://127.0.0.1) and port (default 8500).
using System;
using S4RestAPI;

var host = args.Length > 0 ? args[0] : "http://127.0.0.1";
var port = args.Length > 1 ? args[1] : "8500";
// The invoice comes from the clock: run at 14:03:27 it is INV140327, so each run in a new second
// posts a fresh invoice.
var invoice = "INV" + DateTime.Now.ToString("HHmmss");

dynamic sale = new S4DynamicObject();
sale.transaction = new S4DynamicObject();
sale.transaction.invoice = invoice;
sale.amount = new S4DynamicObject();
sale.amount.total = "10.00";
sale.card = new S4DynamicObject();
sale.card.number = "4111111111111111";
sale.card.expirationDate = "1228";

var response = Send(S4Method.POST, "api/rest/v1/transactions/sale", sale);
// The null-conditional steps print an empty invoice instead of throwing when an error answer has
// no result or transaction.
Console.WriteLine("Sale kept under invoice: " + response.GetResponse().result?[0]?.transaction?.invoice);
Send(S4Method.GET, "api/rest/v1/transactions/invoice", null);
// The void comes after the lookup so that the lookup still finds the invoice kept by the sale.
Send(S4Method.DELETE, "api/rest/v1/transactions/invoice", null);

// Each call builds a new request from the shared host, port and invoice.
S4Response Send(S4Method method, string path, S4DynamicObject body)
{
    var request = new S4Request();
    request.SetConfig("Host", host);
    request.SetConfig("Port", port);
    request.SetConfig("URLPath", path);
    request.SetConfig("Mode", S4Mode.COM_ENG);
    request.SetConfig("Method", method);
    request.SetConfig("Timeout", "5");
    request.SetConfig("InvoiceLookupWaitTime", "1");
    request.SetConfig("LogPath", "example.log");
    request.SetConfig("LogVerbosity", S4LogVerbosity.Info);
    request.SetHeader("AccessToken", "0123456789abcdef0123456789abcdef");
    // With no body, as for the GET and DELETE calls, the invoice travels in the Invoice header.
    if (body != null)
    {
        request.SetRequest(body);
    }
    else
    {
        request.SetHeader("Invoice", invoice);
    }

    // An unreachable server or a missing setting gives status 0 here.
    var response = request.Process();
    Console.WriteLine(method + " " + path + ": status " + response.GetHttpStatusCode() + " " + response.GetHttpError());
    Console.WriteLine(response.GetResponse().ToString());
    return response;
}
