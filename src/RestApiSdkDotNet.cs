using System.Net.Http;
using Newtonsoft.Json;

namespace S4RestAPI
{
    /// <summary>
    /// Connection mode.
    /// </summary>
    public enum S4Mode
    {
        COM_ENG,
        COM_ENG_CLOUD,
        HOST_DIRECT
    }

    /// <summary>
    /// HTTP method which will be used to perform the HTTP call
    /// </summary>
    public enum S4Method
    {
        /// <summary>
        /// SimpleHttpClient.send dispatches only these three values; any other value gets an empty
        /// response.
        /// </summary>
        DELETE,
        POST,
        GET
    }
}
