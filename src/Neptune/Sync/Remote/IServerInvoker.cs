/*
 * Calls a named server API function with credentials and a payload, returning an invoke response
 * asynchronously.
 */
using System.Threading.Tasks;

namespace quaritor.Neptune.Sync.Remote
{
    public interface IServerInvoker
    {
        Task<InvokeResponse> Invoke(string apiFunction, AccessCredentials credentials, string payload);
    }
}
