/*
 * Shared settings for the REST client: the assembly's version text, default timing values, and the
 * invoice lookup path with the transaction paths it accepts.
 */
using System.Reflection;

namespace S4RestAPI;

internal static class S4Constants
{
    internal static string GetVersion()
    {
        // Returns an empty string, not null, when the assembly has no version.
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
    }

    internal static int DEFAULT_TIMEOUT = 65;
    internal static int DEFAULT_INVOICE_LOOKUP_WAIT_TIME = 3;
    internal static string INVOICE_LOOKUP_PATH = "api/rest/v1/transactions/invoice";

    internal static string[] INVOICE_LOOKUP_SUPPORTED =
    {
        "transactions/authorization",
        "transactions/sale",
        "transactions/refund"
    };
}
