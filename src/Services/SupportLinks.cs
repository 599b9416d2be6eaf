namespace ConsoleMenu.Services;

/// <summary>
/// Where support is raised and ideas are suggested, from within the tool.
/// </summary>
public static class SupportLinks
{
    /// <summary>
    /// Opened from within the tool to raise a support request.
    /// </summary>
    public const string SupportTicketForm = "https://www.vendor.example/support-ticket-form/";
    /// <summary>
    /// Opened from within the tool to suggest ideas.
    /// </summary>
    public const string IdeasPortal = "https://ideas.vendor.example/";
}
