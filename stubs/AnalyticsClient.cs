// Stand-in for the maker's analytics client, which no registry serves. It keeps its settings and
// sends nothing: the tracking calls do no work.
namespace Recast.Analytics;

/// <summary>
/// Stand-in analytics client: <see cref="Configure"/> keeps the settings and creates
/// <see cref="Current"/>; tracked events and exceptions are not sent anywhere.
/// </summary>
public sealed class AnalyticsClient
{
    private AnalyticsClient(string appId, string? deviceInformation, string version, string proxyServer)
    {
        AppId = appId;
        DeviceInformation = deviceInformation;
        Version = version;
        ProxyServer = proxyServer;
    }

    /// <summary>The client made by the last <see cref="Configure"/> call.</summary>
    public static AnalyticsClient Current { get; private set; } = null!;

    public string AppId { get; }

    public string? DeviceInformation { get; }

    public string Version { get; }

    public string ProxyServer { get; }

    /// <summary>Keeps the settings in a new <see cref="Current"/> client.</summary>
    public static void Configure(string appId, string? deviceInformation, string version, string proxyServer)
    {
        Current = new AnalyticsClient(appId, deviceInformation, version, proxyServer);
    }

    /// <summary>Sends nothing: this stand-in has no analytics service behind it.</summary>
    public void TrackEvent(string name, string message, Dictionary<string, string>? properties)
    {
    }

    /// <summary>Sends nothing: this stand-in has no analytics service behind it.</summary>
    public void TrackException(Exception exception, Dictionary<string, string>? properties)
    {
    }
}
