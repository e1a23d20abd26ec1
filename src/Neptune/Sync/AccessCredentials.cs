/*
 * Holds credentials for remote calls; LambdaServerInvoker.Invoke reads only the key id, secret and
 * session token strings.
 */
using System;

namespace quaritor.Neptune.Sync
{
   public class AccessCredentials
   {
      public string IdentityId { get; set; } = string.Empty;
      public object Credentials { get; set; }
      public object TemporaryCredentials { get; set; }

      public string AccessKeyId { get; set; }
      public string SecretAccessKey { get; set; }
      public string SessionToken { get; set; }
      /// <summary>
      /// This is a direct cast, so a stored object of another type throws InvalidCastException.
      /// </summary>
      public T CredentialsAs<T>()
      {
         return (T)Credentials;
      }
      public T TemporaryCredentialsAs<T>()
      {
          return (T)TemporaryCredentials;
      }
   }
}
