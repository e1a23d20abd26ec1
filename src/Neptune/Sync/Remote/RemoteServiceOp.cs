/*
 * Forwards to the server invoker and payload injector set on NeptuneSync, reading them again on
 * every access.
 */
namespace quaritor.Neptune.Sync.Remote
{
	public class RemoteServiceOp
	{
		public static IServerInvoker ServerInvoker => NeptuneSync.ServerInvoker;
		public static IPayloadInjector PayloadInjector => NeptuneSync.PayloadInjector;
	}
}
