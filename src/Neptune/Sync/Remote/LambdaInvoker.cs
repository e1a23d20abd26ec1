/*
 * Calls an AWS Lambda function over HTTPS by hand and signs each POST with AWS Signature Version
 * 4. Both public methods build the same canonical request, string to sign and Authorization header
 * from the caller's keys, optional session token and region, then send the JSON payload. The
 * private helpers supply SHA-256 hashing, HMAC-SHA256, the date-region-service key chain and
 * lowercase hex. The synchronous method only logs the outcome, while the async one returns the
 * response body or the error body.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace quaritor.Neptune.Sync.Remote
{
	public class LambdaInvoker
	{
		public static void InvokeLambdaFunction(string accessKeyId, string secretAccessKey, string sessionToken, string region, string functionName, string payload)
		{
			var service = "lambda";
			var host = $"lambda.{region}.amazonaws.com";
			var endpoint = $"https://{host}/2015-03-31/functions/{functionName}/invocations";

			var request = (HttpWebRequest)WebRequest.Create(endpoint);
			request.Method = "POST";
			request.ContentType = "application/json";
			var utcNow = DateTime.UtcNow;
			// Both stamps come from one utcNow, so the X-Amz-Date header and the credential
			// scope's date agree even across midnight. amzDate is the compact UTC form (date, T,
			// time, Z), and dateStamp is its first eight characters.
			var amzDate = utcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
			var dateStamp = utcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

			request.Headers["X-Amz-Date"] = amzDate;
			// When a session token is given, it must appear in three places, each built under this
			// same test: as a header, in the canonical headers and in the signed header list.
			// Otherwise the signature will not match.
			if (!string.IsNullOrEmpty(sessionToken))
			{
				request.Headers["X-Amz-Security-Token"] = sessionToken;
			}

			var canonicalUri = $"/2015-03-31/functions/{functionName}/invocations";
			var canonicalQueryString = "";
			// Canonical headers are lowercase, sorted by name, and each ends with a newline;
			// x-amz-security-token sorts after x-amz-date, so appending it keeps the order.
			var canonicalHeaders = $"content-type:{request.ContentType}\nhost:{host}\nx-amz-date:{amzDate}\n";
			if (!string.IsNullOrEmpty(sessionToken))
			{
				canonicalHeaders += $"x-amz-security-token:{sessionToken}\n";
			}

			var signedHeaders = "content-type;host;x-amz-date";
			if (!string.IsNullOrEmpty(sessionToken))
			{
				signedHeaders += ";x-amz-security-token";
			}

			// The signed body hash must match the bytes sent. An empty payload hashes the empty
			// body and sends none, while a null payload throws inside Encoding.UTF8.GetBytes.
			var payloadHash = Hash(payload);
			// canonicalHeaders already ends in a newline, so the extra separator leaves the blank
			// line that the format expects before the signed header list.
			var canonicalRequest = $"{request.Method}\n{canonicalUri}\n{canonicalQueryString}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";

			var algorithm = "AWS4-HMAC-SHA256";
			var credentialScope = $"{dateStamp}/{region}/{service}/aws4_request";
			var stringToSign = $"{algorithm}\n{amzDate}\n{credentialScope}\n{Hash(canonicalRequest)}";
			
			// The secret never signs directly; GetSignatureKey derives a key scoped to this date,
			// this region and the lambda service.
			var signingKey = GetSignatureKey(secretAccessKey, dateStamp, region, service);
			var signatureBytes = HmacSHA256(stringToSign, signingKey);
			var signature = ToHexString(signatureBytes);

			var authorizationHeader = $"{algorithm} Credential={accessKeyId}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}";
			request.Headers["Authorization"] = authorizationHeader;

			// Authorization and every other header are set before the request stream opens,
			// because HttpWebRequest rejects header changes once writing starts.
			if (!string.IsNullOrEmpty(payload))
			{
				using (var streamWriter = new StreamWriter(request.GetRequestStream()))
				{
					streamWriter.Write(payload);
				}
			}

			// A WebException covers non-success status codes as well as network failures, and its
			// body is logged when the server answered. Other exception types propagate. After a
			// logged failure the method returns normally, so callers cannot tell success from
			// error.
			try
			{
				using (var response = (HttpWebResponse)request.GetResponse())
				{
					Logger.Debug($"Status Code: {response.StatusCode}");
					using (var reader = new StreamReader(response.GetResponseStream()))
					{
						var responseBody = reader.ReadToEnd();
						Logger.Debug("Response Body:");
						Logger.Debug(responseBody);
					}
				}
			}
			catch (WebException ex)
			{
				Logger.Error("Error: " + ex.Message);
				if (ex.Response != null)
				{
					using (var reader = new StreamReader(ex.Response.GetResponseStream()))
					{
						var errorResponse = reader.ReadToEnd();
						Logger.Debug("Error Response:");
						Logger.Debug(errorResponse);
					}
				}
			}
		}
    
        /// <summary>
        /// Uses the same signing steps as InvokeLambdaFunction. The result is the response body on
        /// success, the error body when a WebException carries a response, or an empty string when
        /// it carries none.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> InvokeLambdaFunctionAsync(string accessKeyId, string secretAccessKey, string sessionToken, string region, string functionName, string payload)
        {
            var service = "lambda";
            var host = $"lambda.{region}.amazonaws.com";
            var endpoint = $"https://{host}/2015-03-31/functions/{functionName}/invocations";
            var rString = "";

            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            var utcNow = DateTime.UtcNow;
            var amzDate = utcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            var dateStamp = utcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            request.Headers["X-Amz-Date"] = amzDate;
            if (!string.IsNullOrEmpty(sessionToken))
            {
                request.Headers["X-Amz-Security-Token"] = sessionToken;
            }

            var canonicalUri = $"/2015-03-31/functions/{functionName}/invocations";
            var canonicalQueryString = "";
            var canonicalHeaders = $"content-type:{request.ContentType}\nhost:{host}\nx-amz-date:{amzDate}\n";
            if (!string.IsNullOrEmpty(sessionToken))
            {
                canonicalHeaders += $"x-amz-security-token:{sessionToken}\n";
            }

            var signedHeaders = "content-type;host;x-amz-date";
            if (!string.IsNullOrEmpty(sessionToken))
            {
                signedHeaders += ";x-amz-security-token";
            }

            var payloadHash = Hash(payload);
            var canonicalRequest = $"{request.Method}\n{canonicalUri}\n{canonicalQueryString}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";

            var algorithm = "AWS4-HMAC-SHA256";
            var credentialScope = $"{dateStamp}/{region}/{service}/aws4_request";
            var stringToSign = $"{algorithm}\n{amzDate}\n{credentialScope}\n{Hash(canonicalRequest)}";

            var signingKey = GetSignatureKey(secretAccessKey, dateStamp, region, service);
            var signatureBytes = HmacSHA256(stringToSign, signingKey);
            var signature = ToHexString(signatureBytes);

            var authorizationHeader = $"{algorithm} Credential={accessKeyId}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}";
            request.Headers["Authorization"] = authorizationHeader;

            if (!string.IsNullOrEmpty(payload))
            {
                using (var requestStream = await request.GetRequestStreamAsync())
                using (var streamWriter = new StreamWriter(requestStream))
                {
                    await streamWriter.WriteAsync(payload);
                }
            }

            try
            {
                var webResponse = await request.GetResponseAsync();
                using (var response = (HttpWebResponse)webResponse)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var responseBody = await reader.ReadToEndAsync();
                    Logger.Debug("Response Body: " + responseBody);
                    rString = responseBody;
                }
            }
            catch (WebException ex)
            {
                Logger.Error("Error: " + ex.Message);
                if (ex.Response != null)
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        var errorResponse = await reader.ReadToEndAsync();
                        Logger.Debug("Error Response:");
                        Logger.Debug(errorResponse);
                        rString = errorResponse;
                    }
                }
            }

            return rString;
        }

        private static string Hash(string data)
		{
			using (var sha256 = SHA256.Create())
			{
				var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
				return ToHexString(bytes);
			}
		}

		private static byte[] HmacSHA256(string data, byte[] key)
		{
			using (var hmac = new HMACSHA256(key))
			{
				return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
			}
		}

		private static byte[] GetSignatureKey(string secretKey, string dateStamp, string regionName, string serviceName)
		{
			// Each HMAC step keys the next: the "AWS4"-prefixed secret signs the date, that result
			// signs the region, then the service, then the fixed "aws4_request" terminator.
			var kDate = HmacSHA256(dateStamp, Encoding.UTF8.GetBytes("AWS4" + secretKey));
			var kRegion = HmacSHA256(regionName, kDate);
			var kService = HmacSHA256(serviceName, kRegion);
			return HmacSHA256("aws4_request", kService);
		}

		/// <summary>
		/// Writes two lowercase hex digits per byte, so a 32-byte SHA-256 digest becomes 64
		/// characters.
		/// </summary>
		private static string ToHexString(byte[] bytes)
		{
			var sb = new StringBuilder();
			foreach (var b in bytes)
				sb.Append(b.ToString("x2"));
			return sb.ToString();
		}
	}
}
