/*
 * Makes one REST call at a time through a single HttpClient. The caller sets headers, timeout,
 * URI, method and optional body through the setters, then calls send. send logs the request and
 * dispatches on the method to a private request method that blocks on the async call. That method
 * wraps the outcome in an S4Response, flags communication errors and logs the response. Headers go
 * onto DefaultRequestHeaders and into headerLogStr and are never cleared, so they carry over to
 * every later send on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace S4RestAPI
{
    /// <summary>
    /// Class for making http calls to the REST API
    /// </summary>
    class SimpleHttpClient
    {
        /// <summary>
        /// Default client, replaced in the constructor when certificate validation is skipped, so
        /// headers and timeout set afterwards land on whichever client is kept.
        /// </summary>
        private HttpClient httpClient = new HttpClient();
        private RestApiSdkDotNetLogger logger;
        private Uri uri;
        private S4Method method;
        /// <summary>
        /// May stay null: POST then sends an empty body and the request log adds nothing for it.
        /// </summary>
        private S4DynamicObject request;
        /// <summary>
        /// Grows by one line per added header, holding the masked value, and is prepended to every
        /// request log.
        /// </summary>
        private string headerLogStr = "";

        /// <summary>
        /// Creates and object of type SimpleHttpClient.
        /// Constructor may also set the parameter to ignore SSL certificate validation.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="skipCertificateValidation"></param>
        public SimpleHttpClient(RestApiSdkDotNetLogger logger, bool skipCertificateValidation)
        {
            this.logger = logger;
            if (skipCertificateValidation)
            {
                // The handler's callback accepts any server certificate, so TLS connections
                // succeed whatever certificate the server presents.
                var handler = new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback =
                       HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                };
                this.httpClient = new HttpClient(handler);
            }
        }

        /// <summary>
        /// Adding header to httpClient and also storing in a local string for logging
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void addHeader(string name, string value)
        {
            // Null values are dropped before Add, so such a header is neither sent nor logged.
            if (value == null)
            {
                return;
            }

            // Add checks the name and value against header rules and throws if they don't fit,
            // before anything reaches the log string.
            httpClient.DefaultRequestHeaders.Add(name, value);
            headerLogStr += "\n" + name + ": " + LogFieldMasking.MaskHeader(name, value);
        }

        /// <summary>
        /// Setting the Timeout for the httpClient used.
        /// </summary>
        /// <param name="timeout"></param>
        public void setTimeout(int timeout)
        {
            // The value is in seconds, e.g. 30 becomes 00:00:30. HttpClient throws for zero or
            // negative spans, and also if the timeout is changed after the client has started a
            // request.
            httpClient.Timeout = TimeSpan.FromSeconds(timeout);
        }

        /// <summary>
        /// Setting the URI to be used for the httpClient.
        /// </summary>
        /// <param name="uri"></param>
        public void setUri(Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>
        /// Setting the HTTP method to be used for the httpClient.
        /// </summary>
        /// <param name="method"></param>
        public void setMethod(S4Method method)
        {
            this.method = method;
        }

        /// <summary>
        /// Setting the request body to be used for the httpClient.
        /// </summary>
        /// <param name="request"></param>
        public void setRequest(S4DynamicObject request)
        {
            this.request = request;
        }

        /// <summary>
        /// Performs the HTTP call based on the method or failure if method is not set.
        /// </summary>
        /// <returns>Returns the response object for the http call</returns>
        public S4Response send()
        {
            S4Response response;

            // Without a URI no HTTP call is made and an empty S4Response comes back.
            if (this.uri == null)
            {
                logger.log(nameof(SimpleHttpClient), "URI is not set", S4LogVerbosity.Error);
                response = new S4Response();
                return response;
            }

            logger.log(nameof(SimpleHttpClient), "Request:\n" + method.ToString() + " " + this.uri.ToString() + "\n" + headerLogStr + "\n" + request?.ToLog(), S4LogVerbosity.Info);

            // An unset method keeps the enum's default value, which is DELETE. The default branch
            // is reached only by a cast integer outside the enum.
            switch (this.method)
            {
                case S4Method.DELETE:
                    response = this.DeleteRequest();
                    break;
                case S4Method.GET:
                    response = this.GetRequest();
                    break;
                case S4Method.POST:
                    response = this.PostRequest();
                    break;

                default:
                    logger.log(nameof(SimpleHttpClient), "HTTP request method not set", S4LogVerbosity.Error);
                    response = new S4Response();
                    break;
            }

            return response;
        }

        /// <summary>
        /// Logging the details of the response.
        /// Used for all the different methods.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="httpResponse"></param>
        private void LogResponse(S4Response response, HttpResponseMessage httpResponse)
        {
            string headerLogResponse = "";
            // Only the message headers are walked; content headers such as Content-Type sit on
            // httpResponse.Content and are not logged. Only the first value of each header is
            // masked and logged.
            foreach(KeyValuePair<string, IEnumerable<string>> kvp in httpResponse.Headers)
            {
                headerLogResponse += "\n" + kvp.Key + ": " + LogFieldMasking.MaskHeader(kvp.Key, kvp.Value.First());
            }
            // A null log form of the body is replaced by an empty string, so the format call still
            // gets a value.
            logger.log(nameof(SimpleHttpClient), string.Format("Response:\n{0}\n{1}", headerLogResponse, response.GetResponse().ToLog() ?? ""), S4LogVerbosity.Info);
        }

        /// <summary>
        /// Performing POST
        /// </summary>
        /// <returns></returns>
        private S4Response PostRequest()
        {
            S4Response response;

            try
            {
                // The body is serialized to JSON and sent as UTF-8 with content type
                // application/json; a null request yields an empty body.
                var data = new StringContent(this.request?.ToJson() ?? "", Encoding.UTF8, "application/json");

                var postTask = httpClient.PostAsync(uri.AbsoluteUri, data);
                // Blocks the calling thread. GetAwaiter().GetResult() rethrows the original
                // exception rather than an AggregateException, so the catch clauses below match it
                // directly.
                HttpResponseMessage httpResponse = postTask.GetAwaiter().GetResult();

                response = new S4Response(httpResponse);
                // Marks a communication error when S4Response reports a communication error code
                // or the status is 504 Gateway Timeout.
                response.SetIsCommunicationError(response.IsCommunicationErrorCode() || response.GetHttpStatusCode() == (int)HttpStatusCode.GatewayTimeout);

                this.LogResponse(response, httpResponse);

                return response;
            }
            catch (HttpRequestException e)
            {
                logger.log(nameof(SimpleHttpClient), "POST - HttpRequestException: " + e.Message, S4LogVerbosity.Error);
                // The response is built from the exception and no response headers are logged on
                // this path.
                response = new S4Response(e);
                response.SetIsCommunicationError(response.IsCommunicationErrorCode() || response.GetHttpStatusCode() == (int)HttpStatusCode.GatewayTimeout);
                return response;
            }
            catch (TaskCanceledException e)
            {
                logger.log(nameof(SimpleHttpClient), "POST - TaskCanceledException: " + e.Message, S4LogVerbosity.Error);
                // A cancellation has no HTTP response, so an empty S4Response is returned.
                response = new S4Response();
                // HttpClient reports its own timeout as a TaskCanceledException wrapping a
                // TimeoutException; only that case is flagged as a communication error.
                if(e?.InnerException?.GetType() == typeof(TimeoutException)){
                    response.SetIsCommunicationError(true);
                }
                return response;
            }
        }

        /// <summary>
        /// Performing GET
        /// </summary>
        /// <returns></returns>
        private S4Response GetRequest()
        {
            S4Response response;

            try
            {
                // GET sends no body even when a request object is set.
                var getTask = httpClient.GetAsync(uri.AbsoluteUri);
                HttpResponseMessage httpResponse = getTask.GetAwaiter().GetResult();

                response = new S4Response(httpResponse);
                // Same communication error rule as POST: error code or 504.
                response.SetIsCommunicationError(response.IsCommunicationErrorCode() || response.GetHttpStatusCode() == (int)HttpStatusCode.GatewayTimeout);

                this.LogResponse(response, httpResponse);

                return response;
            }
            catch (HttpRequestException e)
            {
                logger.log(nameof(SimpleHttpClient), "GET - HttpRequestException: " + e.Message, S4LogVerbosity.Error);
                response = new S4Response(e);
                response.SetIsCommunicationError(response.IsCommunicationErrorCode() || response.GetHttpStatusCode() == (int)HttpStatusCode.GatewayTimeout);
                return response;
            }
            catch (TaskCanceledException e)
            {
                logger.log(nameof(SimpleHttpClient), "GET - TaskCanceledException: " + e.Message, S4LogVerbosity.Error);
                response = new S4Response();
                // As in POST, only a timeout-caused cancellation sets the communication error
                // flag.
                if (e?.InnerException?.GetType() == typeof(TimeoutException))
                {
                    response.SetIsCommunicationError(true);
                }
                return response;
            }
        }

        /// <summary>
        /// Performing DELETE
        /// </summary>
        /// <returns></returns>
        private S4Response DeleteRequest()
        {
            S4Response response;

            try
            {
                // DELETE goes out without a body; any request object is only logged.
                var deleteTask = httpClient.DeleteAsync(uri.AbsoluteUri);
                HttpResponseMessage httpResponse = deleteTask.GetAwaiter().GetResult();

                response = new S4Response(httpResponse);
                // Same communication error rule as the other methods.
                response.SetIsCommunicationError(response.IsCommunicationErrorCode() || response.GetHttpStatusCode() == (int)HttpStatusCode.GatewayTimeout);

                this.LogResponse(response, httpResponse);

                return response;
            }
            catch (HttpRequestException e)
            {
                logger.log(nameof(SimpleHttpClient), "DELETE - HttpRequestException: " + e.Message, S4LogVerbosity.Error);
                response = new S4Response(e);
                response.SetIsCommunicationError(response.IsCommunicationErrorCode() || response.GetHttpStatusCode() == (int)HttpStatusCode.GatewayTimeout);
                return response;
            }
            catch (TaskCanceledException e)
            {
                logger.log(nameof(SimpleHttpClient), "DELETE - TaskCanceledException: " + e.Message, S4LogVerbosity.Error);
                response = new S4Response();
                // Other cancellations return the empty response without the communication error
                // flag.
                if (e?.InnerException?.GetType() == typeof(TimeoutException))
                {
                    response.SetIsCommunicationError(true);
                }
                return response;
            }
        }
    }
}
