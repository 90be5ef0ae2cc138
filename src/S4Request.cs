using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace S4RestAPI
{
	/// <summary>
	/// The Class <b>S4Request</b> contains all the methods needed to make an API call to the server.
	/// </summary>
	public class S4Request
	{
		/// <summary>
		/// Store the request
		/// </summary>
		private S4DynamicObject Request = new S4DynamicObject();

		/// <summary>
		/// Store the host
		/// </summary>
		private string host;

		/// <summary>
		/// Store the port
		/// </summary>
		private string port;

		/// <summary>
		/// Store the URL path
		/// </summary>
		private string urlPath;

		/// <summary>
		/// Store the mode
		/// </summary>
		private S4Mode? mode = null;

		/// <summary>
		/// Store the method
		/// </summary>
		private S4Method? method = null;

		/// <summary>
		/// Store the headers
		/// </summary>
		private Dictionary<string, string> headers = new Dictionary<string, string>();

		/// <summary>
		/// Store the timeout
		/// </summary>
		private int Timeout = S4Constants.DEFAULT_TIMEOUT;

		/// <summary>
		/// Store the invoice lookup wait time
		/// </summary>
		private int InvoiceLookupWaitTime = S4Constants.DEFAULT_INVOICE_LOOKUP_WAIT_TIME;

		/// <summary>
		/// The global id to use for the logger
		/// </summary>
		private static int globalObjectID = 1;

		/// <summary>
		/// Instances of the logger sdk
		/// </summary>
		private RestApiSdkDotNetLogger logger;

		/// <summary>
		/// store versionLogged status
		/// </summary>
		private static bool versionLogged = false;

		/// <summary>
		/// Initialize the class
		/// </summary>
		public S4Request()
		{
			//create a new intance of the logger and give it an ID based on the S4Requests global ID
			logger = new RestApiSdkDotNetLogger(Interlocked.Increment(ref globalObjectID) - 1);
		}

		/// <summary>
		/// Set give service configuration by name
		/// </summary>
		/// <param name="FieldName">
		/// FieldName can be one of the following:<br/>
		/// 	- Host<br/>
		/// 	- Port<br/>
		/// 	- URLPath<br/>
		/// 	- LogPath<br/>
		/// 	- LogEnabled<br/>
		/// 	- Timeout<br/>
		/// 	- InvoiceLookupWaitTime<br/>
		/// </param>
		/// <param name="FieldValue">value to set field name to</param>
		public void SetConfig(string FieldName, string FieldValue)
		{
			if (string.Equals(FieldName, "Host", StringComparison.OrdinalIgnoreCase))
			{
				host = FieldValue;
			}
			else if (string.Equals(FieldName, "Port", StringComparison.OrdinalIgnoreCase))
			{
				port = FieldValue;
			}
			else if (string.Equals(FieldName, "URLPath", StringComparison.OrdinalIgnoreCase))
			{
				urlPath = FieldValue;
			}
			else if ((string.Equals(FieldName, "LogPath", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrWhiteSpace(FieldValue))
			{
				// set the path for logging
				logger.SetLogPath(FieldValue);
			}
			else if ((string.Equals(FieldName, "LogEnabled", StringComparison.OrdinalIgnoreCase)))
			{
				// Only the first character counts: any value starting with Y, y or 1 enables
				// logging, anything else disables it; an empty string throws.
				bool enabled = FieldValue.First() == 'Y' || FieldValue.First() == 'y' || FieldValue.First() == '1';
				logger.SetLogging(enabled);
			}
			else if ((string.Equals(FieldName, "Timeout", StringComparison.OrdinalIgnoreCase)))
			{
				try
				{
					// Timeout and wait time keep their previous value when the text is not an
					// integer.
					Timeout = int.Parse(FieldValue);
				}
				catch (Exception)
				{
					// use default timeout if not set on config object
				}
			}
			else if ((string.Equals(FieldName, "InvoiceLookupWaitTime", StringComparison.OrdinalIgnoreCase)))
			{
				try
				{
					InvoiceLookupWaitTime = int.Parse(FieldValue);
				}
				catch (Exception)
				{
					// use default invoice lookup wait timeout if not set on config object
				}
			}
			else
			{
				logger.log("S4Request", "SetConfig() - Error: Invalid configuration name", S4LogVerbosity.Warning);
			}
		}

		/// <summary>
		/// Set given service configuration by name
		/// </summary>
		/// <param name="FieldName">Mode</param>
		/// <param name="mode"> mode to set service configuration to</param>
		public void SetConfig(string FieldName, S4Mode mode)
		{
			if (string.Equals(FieldName, "Mode", StringComparison.OrdinalIgnoreCase))
			{
				this.mode = mode;
			}
			else
			{
				logger.log("S4TransactionRequest", "SetConfig() - Error: Invalid configuration name", S4LogVerbosity.Warning);
			}
		}

		/// <summary>
		/// Set given service configuration by name
		/// </summary>
		/// <param name="FieldName">Method</param>
		/// <param name="method">method to set service configuration to</param>
		public void SetConfig(string FieldName, S4Method method)
		{
			if (string.Equals(FieldName, "Method", StringComparison.OrdinalIgnoreCase))
			{
				this.method = method;
			}
			else
			{
				logger.log("S4Request", "SetConfig() - Error: Invalid configuration name", S4LogVerbosity.Warning);
			}
		}

		/// <summary>
		/// Set given service configuration by name
		/// </summary>
		/// <param name="FieldName">LogVerbosity</param>
		/// <param name="verbosity">Logging level to use on logs</param>
		public void SetConfig(string FieldName, S4LogVerbosity verbosity)
		{
			if (string.Equals(FieldName, "LogVerbosity", StringComparison.OrdinalIgnoreCase))
			{
				// set the verbosity
				logger.SetLogVerbosity(verbosity);
			}
			else
			{
				logger.log("S4TransactionRequest", "SetConfig() - Error: Invalid configuration name", S4LogVerbosity.Warning);
			}
		}

		/// <summary>
		/// Add http headers to the http request
		/// </summary>
		/// <param name="FieldName">Http header name</param>
		/// <param name="FieldValue">Http header value</param>
		public void SetHeader(string FieldName, string FieldValue)
		{
			// Dictionary.Add throws when the same header name is set twice on one request.
			headers.Add(FieldName, FieldValue);
		}

		/// <summary>
		/// Set the request body of the http request using an S4DynamicObject
		/// </summary>
		/// <param name="requestObj">An S4DynamicObject that must conform to the Network API JSON schema</param>
		public void SetRequest(dynamic requestObj)
		{
			Request = requestObj;
		}

		/// <summary>
		/// Set the request body of the http request using a raw JSON string
		/// </summary>
		/// <param name="jsonRequest">
		///     The JSON request to send to the Network API
		/// </param>
		public void SetRequest(string jsonRequest)
        {
			this.Request = new S4DynamicObject(jsonRequest);
        }

		/// <summary>
		/// Send out the http message and returns an <see cref="S4Response" /> object containing
		/// a response from the Network API
		/// </summary>
		/// <returns>An <see cref="S4Response" /> object containing
		/// a response from the Network API</returns>
		public S4Response Process()
		{
			// The flag is static and unsynchronised, so the version line is logged once per
			// process, not per request; concurrent first calls may each log it.
			if (!versionLogged)
			{
				versionLogged = true;
				logger.log("S4RestAPI", "Version " + S4Constants.GetVersion(), S4LogVerbosity.Info);
			}

			// Each missing required setting returns an empty response with status 0 instead of
			// throwing; Port is optional.
			if (host == null)
			{
				logger.log("S4Request", "Process() - Error: Missing Host config", S4LogVerbosity.Error);
				return new S4Response();
			}
			if (urlPath == null)
			{
				logger.log("S4Request", "Process() - Error: Missing URLPath config", S4LogVerbosity.Error);
				return new S4Response();
			}
			if (!method.HasValue)
			{
				logger.log("S4Request", "Process() - Error: Missing Method config", S4LogVerbosity.Error);
				return new S4Response();
			}
			if (!mode.HasValue)
			{
				logger.log("S4Request", "Process() - Error: Missing Mode config", S4LogVerbosity.Error);
				return new S4Response();
			}

			// build url for http request
			string url = host;
			if (port != null)
			{
				url += ":" + port;
			}
			// With no port the host string alone must form an absolute URI including its scheme,
			// or the Uri constructor throws.
			var uri = new Uri(url).Append(urlPath);

			// create http client config and send http request
			SimpleHttpClient httpClient = new SimpleHttpClient(logger, mode == S4Mode.COM_ENG);
			httpClient.setUri(uri);
			httpClient.setMethod(method.Value);
			httpClient.setTimeout(Timeout);
			httpClient.addHeader("S4SDK", "S4RestAPI .Net " + S4Constants.GetVersion());
			foreach (KeyValuePair<string, string> pair in headers)
			{
				httpClient.addHeader(pair.Key, pair.Value);
			}
			httpClient.setRequest(Request);

			// send http request and get response
			var response = httpClient.send();

			// Check if request timed out or was a communication error
			if (response.GetIsCommunicationError() && S4Constants.INVOICE_LOOKUP_SUPPORTED.Any(path => uri.AbsolutePath.Contains(path)))
			{
				// wait a few seconds then perform invoice lookup
				Thread.Sleep(InvoiceLookupWaitTime * 1000);
				uri = new Uri(url).Append(S4Constants.INVOICE_LOOKUP_PATH);

				// The same client is reused, so the configured timeout and all headers, including
				// the S4SDK and caller headers, are sent again with the lookup.
				httpClient.setUri(uri);
				httpClient.setMethod(S4Method.GET);

				// remove timed out request and add Invoice id header
				dynamic requestBody = Request;
				// Without an invoice in the body the lookup is still sent, just with no Invoice
				// header.
				if (requestBody?.IsSet("transaction.invoice"))
				{
					httpClient.addHeader("Invoice", requestBody?.transaction?.invoice);
				}
				// The lookup is a GET with no body, so the original request is cleared.
				httpClient.setRequest(null);

				logger.log("S4Request", "Timeout or Communication error performing an invoice lookup for transaction status", S4LogVerbosity.Info);

				// send the invoice lookup
				response = httpClient.send();
				// Audit is flagged only when the lookup itself fails to communicate; a lookup that
				// returns any response is handed back as the transaction status.
				if (response.GetIsCommunicationError())
				{
					response.SetRequiresAudit(true);
					logger.log("S4Request", "Requires Audit", S4LogVerbosity.Error);
					return response;
				}
			}
			return response;
		}
	}
}
