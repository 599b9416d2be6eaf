using System.Reflection;
using Recast.Analytics;

namespace ConsoleMenu.Services;

/// <summary>
/// Wires the analytics client into the app. Call <see cref="Initialize"/> once, during startup,
/// before anything else uses the singleton.
/// </summary>
public static class Analytics
{
    private const string AppId = "YOUR-ANALYTICS-APP-ID";

    public static void Initialize()
    {
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";

        AnalyticsClient.Configure(
            appId: AppId,
            deviceInformation: null,
            version: version,
            proxyServer: "https://analytics.fabrikam.example");
    }

    /// <summary>
    /// Both tracking methods go through AnalyticsClient.Current, so they depend on Initialize
    /// having configured the client first.
    /// </summary>
    public static void TrackEvent(string name, string message, Dictionary<string, string>? properties = null)
    {
        AnalyticsClient.Current.TrackEvent(name, message, properties);
    }

    public static void TrackException(Exception exception, Dictionary<string, string>? properties = null)
    {
        AnalyticsClient.Current.TrackException(exception, properties);
    }
}
