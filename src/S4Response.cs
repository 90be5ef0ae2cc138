using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;

namespace S4RestAPI
{
	/// <summary>
	/// Contain the response of the http post
	/// </summary>
	public class S4Response
    {
		/// <summary>
		/// Contains the response body of the http post
		/// </summary>
		private S4DynamicObject Response;

		/// <summary>
		/// Contains the header of the http post
		/// </summary>
		private S4DynamicObject Headers;

		/// <summary>
		/// Store the http status code
		/// </summary>
		private int httpStatusCode;

		/// <summary>
		/// Store http error message string
		/// </summary>
		private string httpErrorStr = "";

		/// <summary>
		/// Indicates whether it was a timeout or communication error
		/// </summary>
		private bool isCommunicationError = false;

		/// <summary>
		/// Indicates whether the transaction requires transition tracker audit
		/// </summary>
		private bool requiresAudit = false;

		/// <summary>
		/// Create the S4Response using this constructor if the API call from S4RestAPI was successful.
		/// </summary>
		/// <param name="response">The API response message that was returned from the S4RestAPI</param>
		public S4Response(HttpResponseMessage response)
		{
			// A null message yields empty body and headers with status 0 and no error text, the
			// same shape as the parameterless constructor.
			if (response != null)
			{
				if (!response.IsSuccessStatusCode)
				{
					httpErrorStr = response.ReasonPhrase ?? "";
				}
				// Blocks on the async read; the body is read for failed statuses too, so error
				// details from the API stay available through GetResponse().
				string bodyString = response.Content.ReadAsStringAsync().Result;
				httpStatusCode = (int) response.StatusCode;
				// An empty body, or one that is not JSON such as a gateway's error page, gives an
				// empty object instead of passing it to the JSON-parsing constructor.
				try
				{
					Response = bodyString.Length > 0 ? new S4DynamicObject(bodyString) : new S4DynamicObject();
				}
				catch (JsonReaderException)
				{
					Response = new S4DynamicObject();
				}

				Headers = new S4DynamicObject();
				foreach (KeyValuePair<string, IEnumerable<string>> pair in response.Headers)
				{
					// Only the first value of a repeated header is kept; later values for the same
					// name are dropped.
					Headers[pair.Key] = pair.Value.First();
				}
			}
			else
			{
				Response = new S4DynamicObject();
				Headers = new S4DynamicObject();
			}
		}

		/// <summary>
		/// Create the S4Response using this constructor if the API call from S4RestAPI returned an error.
		/// </summary>
		/// <param name="ex">The HttpRequestException that was returned from S4RestAPI</param>
		public S4Response(HttpRequestException ex)
		{
			this.httpErrorStr = ex.Message;
			// StatusCode is absent when no response was received, so httpStatusCode stays 0 for
			// pure network failures.
			if (ex.StatusCode.HasValue)
			{
				this.httpStatusCode = (int)ex.StatusCode.Value;
			}
			this.Response = new S4DynamicObject();
			this.Headers = new S4DynamicObject();
		}

		/// <summary>
		/// Create an empty S4Response.
		/// </summary>
		public S4Response()
		{
			Response = new S4DynamicObject();
			Headers = new S4DynamicObject();
		}

		/// <summary>
		/// Return an S4DynamicObject that represents the body of the Http response
		/// </summary>
		/// <returns>An S4DynamicObject that represents the body of the Http response</returns>
		public dynamic GetResponse()
		{
			return Response;
		}

		/// <summary>
		/// Return an S4DynamicObject representing the headers of the Http response
		/// </summary>
		/// <returns>An S4DynamicObject representing the headers of the Http response</returns>
		public dynamic GetHeaders()
		{
			return Headers;
		}

		/// <summary>
		/// Return the http status code
		/// </summary>
		/// <returns>Http status code integer</returns>
		public int GetHttpStatusCode()
		{
			return httpStatusCode;
		}

		/// <summary>
		/// Check if the response body contains a transaction status error code that should have invoice lookup performed
		/// </summary>
		/// <returns><see langword="true"/> if transaction status error code requires invoice lookup, otherwise <see langword="false"/> if error code does not exist, cannot be parsed
		/// or does not require invoice lookup</returns>
		internal bool IsCommunicationErrorCode()
		{
			dynamic responseBody = GetResponse();
			// A body without result[0].error.primaryCode, including an empty one, is never treated
			// as a communication error.
			if (!responseBody.IsSet("result[0].error.primaryCode"))
			{
				return false;
			}
			// index 0 to simplify parsing the transaction status error code
			var errorCode = (int)responseBody.result[0].error.primaryCode;
			// Only these primary codes mean the transaction outcome is unknown and should trigger
			// an invoice lookup; any other code, success or failure, is taken as final.
			switch (errorCode)
			{
				case 1001:
				case 2011:
				case 4003:
				case 9012:
				case 9018:
				case 9020:
				case 9023:
				case 9033:
				case 9489:
				case 9901:
				case 9902:
				case 9951:
				case 9957:
				case 9960:
				case 9961:
				case 9962:
				case 9964:
				case 9978:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Return http error message string.
		/// </summary>
		/// <returns>Http error message string</returns>
		public string GetHttpError()
		{
			return httpErrorStr;
		}

		/// <summary>
		/// Sets the isCommunicationError flag
		/// </summary>
		/// <param name="isCommunicationError"><see langword="true"/> if a communication error or timeout occurred processing the transaction, otherwise <see langword="false"/></param>
		internal void SetIsCommunicationError(bool isCommunicationError)
		{
			this.isCommunicationError = isCommunicationError;
		}

		/// <summary>
		/// Get the value of the isCommunicationError flag
		/// </summary>
		/// <returns><see langword="true"/> if the isCommunicationError flag is set, otherwise <see langword="false"/></returns>
		internal bool GetIsCommunicationError()
		{
			return isCommunicationError;
		}

		/// <summary>
		/// Sets the requiresAudit flag
		/// </summary>
		/// <param name="requiresAudit"><see langword="true"/> if the transaction requires a transition tracker outcome audit, otherwise <see langword="false"/></param>
		internal void SetRequiresAudit(bool requiresAudit)
		{
			this.requiresAudit = requiresAudit;
		}

		/// <summary>
		/// Gets the value of the requiresAudit flag
		/// </summary>
		/// <returns><see langword="true"/> if the requiresAudit flag is set, otherwise <see langword="false"/></returns>
		public bool GetRequiresAudit()
		{
			return requiresAudit;
		}
	}
}
