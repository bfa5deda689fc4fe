/*
 * Holds the push service application identifier as a compile-time constant.
 */
namespace BrireLor.Services;

public static class PushConfiguration
{
    public const string OneSignalAppId = "YOUR_ONESIGNAL_APP_ID";
}
