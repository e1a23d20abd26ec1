/*
 * Declares steps that each take a payload string and return a string, some with an extra value
 * such as a network version or a response type defaulting to 0.
 */
namespace quaritor.Neptune.Sync.Remote
{
    public interface IPayloadInjector
    {
        string InjectAppVersion(string payload);
        string InjectNetVersion(string payload, int netVersion);
        string InjectDeviceId(string payload);
        string InjectOs(string payload);
        string InjectBasics(string payload);
        string InjectResponseType(string payload, int responseType = 0);
    }
}
