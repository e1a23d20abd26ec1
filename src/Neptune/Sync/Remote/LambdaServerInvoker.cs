/*
 * Invokes a named remote function with the caller's key, secret and session token strings, and
 * wraps the response body in an InvokeResponse. Any exception from LambdaInvoker propagates
 * unchanged, because Code and Message are set only on the success path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Remote
{
   public class InvokeResponse
   {
      public int Code { set; get; }
      public string Message { set; get; }

      /// <summary>
      /// Starts as an empty list rather than null.
      /// </summary>
      public List<string> Messages { set; get; } = new List<string>();
      public string JsonPayload { set; get; }
   }

   public class LambdaServerInvoker : IServerInvoker
   {
      /// <summary>
      /// Fixed region used for every invocation.
      /// </summary>
      private const string REGION = "us-east-1";

      /// <summary>
      /// The response reports code 0 and carries the function's response body as its payload.
      /// </summary>
      public async Task<InvokeResponse> Invoke(string apiFunction, AccessCredentials credentials, string payload)
      {
          var body = await LambdaInvoker.InvokeLambdaFunctionAsync(credentials.AccessKeyId, credentials.SecretAccessKey, credentials.SessionToken, REGION, apiFunction, payload);
          return new InvokeResponse { Code = 0, Message = "Success", JsonPayload = body};
      }
   }
}
