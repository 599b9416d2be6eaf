/*
 * Holds a fixed catalog of ##SUB:...## tokens for right-click tool command lines, built once when
 * the class is first used. Build turns inline tuples of panel name, summary and bare token names
 * into SubstitutionGroup records, wrapping each name as ##SUB:name## and pairing it with text from
 * the Descriptions dictionary. Prefixes is a separate hand-written list that explains the NV, NVD,
 * USR and underscore forms in general terms. Static initializers run in textual order, and Build
 * reads Descriptions, so the Descriptions field has to stay above the Groups property.
 */
namespace ConsoleMenu.Models;

/// <summary>
/// The command tokens Configuration Manager triggers inside a right-click tool command line, from a
/// published reference.
///
/// Each group lists the names that appear between the ## markers, for example Name from ##SUB:Name##.
/// </summary>
public static class SubstitutionCommandCatalog
{
    public const string SourceUrl = "https://hints.example/2013/06/console-extension-commands.html";

    /// <summary>
    /// Projects the tuple table into records without sorting the groups themselves, so panels
    /// appear in the order they are written below. A token listed under several panels, such as
    /// Name, becomes a separate SubstitutionCommand in each group, because deduplication and
    /// sorting happen per group only. The method is private and is called in this class only from
    /// the Groups initializer, so it runs once per type initialization and every caller sees the
    /// same lists.
    /// </summary>
    private static IReadOnlyList<SubstitutionGroup> Build()
    {
        // Tokens are stored bare, without the ##SUB: wrapper, but keep any prefix and default as
        // written, for example NVD:ShowSearchTab/False. That full string is also the lookup key
        // into Descriptions, which uses the default case-sensitive comparer, so a token and its
        // key must match character for character. For that reason PackageID in the
        // connected-console list and PackageId in the software library list are separate entries
        // with separate descriptions. A name added here with no matching key still appears, with
        // the generic fallback text.
        var groups = new[]
        {
            (
                Panel: "Assets and Compliance",
                Summary: "Actions on devices, users, collections and compliance settings. These are the tokens most custom right-click tools use.",
                Tokens: new[]
                {
                    "Name", "ResourceType", "ResourceID", "ThreatName", "IsBuiltIn", "CollectionID", "FeatureType",
                    "CategoryName", "Description", "CommonName", "Product", "ProductName", "LocalizedDescription",
                    "IsBroken", "IsEnabled", "SoftwareName", "CollectionName", "CI_ID", "SettingsID",
                    "LocalizedDisplayName",
                }
            ),
            (
                Panel: "Connected Console (all panels)",
                Summary: "The full set available when the console is connected to a site. Tokens from the other panels generally work here too.",
                Tokens: new[]
                {
                    "ADSiteName", "ForestID", "ADSubnetName", "CategoryName", "Description", "CommonName", "Name",
                    "PackageID", "NALType", "NALPath", "NVD:ConnectedSiteCode", "RoleName", "FeatureType",
                    "AssignmentID", "PolicyModelID", "StatusType", "DTCI", "EnforcementState", "AppStatusType",
                    "ErrorCode", "DTResultID", "RuleID", "RequirementName", "CollectionID", "Category", "Value",
                    "GroupID", "BoundaryID", "USR:ChClientsCondition", "ResourceType", "ResourceID", "DeploymentID",
                    "MessageID", "IsBuiltIn", "SoftwareName", "MessageCategory", "SummaryType", "AssetID",
                    "AssetType", "ObjectID", "ObjectType", "CI_ID", "ErrorType", "Rule_ID", "RuleSubState",
                    "SiteCode", "Type", "ComponentName", "LocalizedDisplayName", "LocalizedDescription",
                    "HasContent", "IsExpired", "ModelName", "Technology", "CollectionName", "ProgramName",
                    "ServerName", "Drive", "Bucket", "USR:ClassNameVar", "USR:CollectionIDVar", "USR:ConditionVar",
                    "ThreatName", "ID", "TypeInstanceID", "MemberClassName", "IsDirect", "CI_UniqueID", "IsBroken",
                    "IsEnabled", "EulaExists", "AssignmentName", "AssignmentDescription", "NV:MonitoringCollectionName",
                    "USR:MonitoringStickyQuery", "NV:ConnectedSiteCode", "USR:NodeName", "USR:NodeDesc", "NV:AlertSeverityName",
                    "USR:Severity", "SMSID", "Expression", "__CLASS", "_RoleDescription", "USR:SiteCodesCondition",
                    "StatusEnforcementState", "StatusErrorCode", "DeviceID", "ThreatID", "NVD:ShowSearchTab/False",
                }
            ),
            (
                Panel: "Management Class Descriptions",
                Summary: "Minimal set exposed when acting on management class definitions.",
                Tokens: new[]
                {
                    "SiteCode", "SiteName",
                }
            ),
            (
                Panel: "Monitoring",
                Summary: "Actions on alerts, status messages, component status and deployment monitoring.",
                Tokens: new[]
                {
                    "Name", "ID", "Comments", "Description", "Role", "NV:ConnectedSiteCode", "ComponentName",
                    "NVD:ComponentStatusTallyInterval/0001128000100008", "SoftwareName", "CollectionName",
                    "FeatureType", "PrimaryActionType", "State", "SiteType1", "SiteType2", "site1", "site2",
                    "NALPath", "WSUSServerName", "ThreatName", "CollectionID", "ThreatID",
                }
            ),
            (
                Panel: "Site Configuration (Administration)",
                Summary: "Actions on sites, site systems, boundaries, accounts and Active Directory forests.",
                Tokens: new[]
                {
                    "Name", "Description", "NVD:ConnectedSiteCode", "ComponentName", "Value", "SiteType1", "SiteType2",
                    "SiteName", "NV:ConnectedSiteCode", "AddressType", "ForestFQDN", "ForestID", "ServiceCName", "Type",
                    "NALType", "RoleName", "_RoleDescription", "NALPath", "SettingsID", "LogonName", "IsCovered",
                    "IsBuiltIn", "CategoryName", "UserName", "_ItemDescription", "IssuedTo", "Drive", "SourceSiteFQDN",
                    "SourceSiteCode", "JobName", "JobID",
                }
            ),
            (
                Panel: "Software Library",
                Summary: "Actions on applications, packages, deployment types, software updates and task sequences.",
                Tokens: new[]
                {
                    "LocalizedDisplayName", "LocalizedDescription", "HasContent", "IsExpired", "CI_UniqueID",
                    "Technology", "ModelName", "Name", "Description", "ProgramName", "PackageId", "FeatureType",
                    "Application", "Comments", "IsReadOnly", "InUse", "EulaExists", "AssignmentName",
                    "AssignmentDescription", "CI_ID", "Version",
                }
            ),
        };

        // Within each group, Distinct uses case-sensitive string equality, so a repeated name
        // collapses to one entry but names differing only in case would both survive. Sorting is
        // on the full wrapped token with OrdinalIgnoreCase, which compares upper-cased character
        // codes, so digits, the colon and the closing # sort before letters and underscore sorts
        // after Z. In Monitoring this gives site1, site2, SiteType1, SiteType2, SoftwareName,
        // State, and in Connected Console it gives RuleID, RuleSubState, then Rule_ID. OrderBy is
        // stable, so tokens that compare equal keep their written order.
        return groups
            .Select(g => new SubstitutionGroup(
                g.Panel,
                g.Summary,
                g.Tokens
                    .Distinct()
                    .Select(t => new SubstitutionCommand($"##SUB:{t}##", Descriptions.TryGetValue(t, out var d) ? d : "Property of the selected object."))
                    .OrderBy(c => c.Token, StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .ToList();
    }

    /// <summary>
    /// The tokens as they appear in the reference, including forms that carry a prefix or a default.
    /// </summary>
    public static IReadOnlyList<SubstitutionCommand> Prefixes { get; } = new List<SubstitutionCommand>
    {
        new("##SUB:Property##", "The standard form. Replaced with the named property of the object selected in the console, read from its WMI class."),
        new("##SUB:NV:Property##", "Node Value. Read from the console node's own context rather than the selected row - for example the site code the console is connected to."),
        new("##SUB:NVD:Property/Default##", "Node Value with Default. As NV, but the text after the forward slash is used when the node supplies no value."),
        new("##SUB:USR:Property##", "User/query scoped value. Supplied by the node's query or search criteria, typically used for filtering rather than identifying a single object."),
        new("##SUB:_Property##", "A leading underscore marks an internal or derived value calculated by the console rather than a raw WMI property."),
    };

    /// <summary>
    /// What the console substitutes each token with. Tokens without an entry are listed with a generic
    /// description.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new()
    {
        ["Name"] = "Name of the selected object, such as the device, collection or package name.",
        ["CommonName"] = "The object's common name, typically the certificate or object subject name.",
        ["Description"] = "Free-text description recorded against the selected object.",
        ["Comments"] = "Comments field of the selected object.",
        ["LocalizedDisplayName"] = "Display name in the console's current language.",
        ["LocalizedDescription"] = "Description in the console's current language.",
        ["SoftwareName"] = "Name of the associated software product.",
        ["ProductName"] = "Product name recorded for the selected item.",
        ["Product"] = "Product identifier of the selected item.",
        ["Version"] = "Version of the selected object.",
        ["Value"] = "Raw value of the selected item, used by settings and property rows.",
        ["Type"] = "Type identifier of the selected object.",
        ["__CLASS"] = "WMI class name of the selected object, useful when one action serves several object types.",
        ["Expression"] = "The query expression behind the selected object.",

        ["ResourceID"] = "Unique Configuration Manager resource ID of the selected device or user. The most common way to identify a machine.",
        ["ResourceType"] = "Numeric resource type of the selection, for example 4 for a user and 5 for a device.",
        ["SMSID"] = "The client's unique SMS GUID.",
        ["DeviceID"] = "Identifier of the selected mobile or managed device.",

        ["AssetID"] = "Identifier of the selected asset.",
        ["AssetType"] = "Type of the selected asset.",
        ["ObjectID"] = "Generic identifier of the selected object.",
        ["ObjectType"] = "Generic type of the selected object.",
        ["ID"] = "Identifier of the selected item.",

        ["CollectionID"] = "ID of the selected collection, for example SMS00001. Use when acting on a whole collection.",
        ["CollectionName"] = "Display name of the selected collection.",
        ["MemberClassName"] = "WMI class exposing the members of the selected collection.",
        ["IsDirect"] = "True when the collection membership rule is a direct rule rather than a query.",

        ["IsBuiltIn"] = "True when the object ships with Configuration Manager and cannot be deleted.",
        ["IsEnabled"] = "True when the selected object is enabled.",
        ["IsBroken"] = "True when the object is in a broken or invalid state.",
        ["IsReadOnly"] = "True when the object cannot be modified.",
        ["IsCovered"] = "True when the boundary is covered by a boundary group.",
        ["InUse"] = "True when the object is referenced by something else.",

        ["PackageID"] = "ID of the selected package.",
        ["PackageId"] = "ID of the selected package (alternate casing used by some nodes).",
        ["ProgramName"] = "Name of the program within the selected package.",
        ["Application"] = "The selected application.",
        ["CI_ID"] = "Configuration item ID of the selected application, baseline or update.",
        ["CI_UniqueID"] = "Globally unique configuration item identifier, stable across sites.",
        ["ModelName"] = "Model name of the configuration item.",
        ["Technology"] = "Deployment technology of the selected deployment type, such as MSI or Script.",
        ["DTCI"] = "Configuration item ID of the selected deployment type.",
        ["DTResultID"] = "Result identifier for a deployment type evaluation.",
        ["HasContent"] = "True when the object has associated content.",
        ["IsExpired"] = "True when the selected update or object has expired.",
        ["EulaExists"] = "True when a licence agreement must be accepted.",
        ["RequirementName"] = "Name of the requirement rule on a deployment type.",

        ["AssignmentID"] = "ID of the deployment assignment.",
        ["AssignmentName"] = "Name of the deployment assignment.",
        ["AssignmentDescription"] = "Description of the deployment assignment.",
        ["DeploymentID"] = "ID of the selected deployment.",
        ["EnforcementState"] = "Current enforcement state of the deployment.",
        ["StatusEnforcementState"] = "Enforcement state shown on the status row.",
        ["AppStatusType"] = "Application deployment status category.",
        ["StatusType"] = "Status category of the selected row.",
        ["SummaryType"] = "Type of the summarised status row.",
        ["PolicyModelID"] = "Policy model identifier behind the deployment.",
        ["PrimaryActionType"] = "Primary action associated with the selected item.",

        ["RuleID"] = "Identifier of the selected rule.",
        ["Rule_ID"] = "Identifier of the selected rule (alternate form).",
        ["RuleSubState"] = "Sub-state of the selected rule.",
        ["ErrorCode"] = "Error code reported against the selected item.",
        ["StatusErrorCode"] = "Error code shown on the status row.",
        ["ErrorType"] = "Category of the reported error.",
        ["MessageID"] = "Status message ID.",
        ["MessageCategory"] = "Category of the status message.",
        ["State"] = "Current state of the selected object.",
        ["Bucket"] = "Status roll-up bucket the item falls into.",

        ["Category"] = "Category of the selected item.",
        ["CategoryName"] = "Name of the category the item belongs to.",
        ["FeatureType"] = "Feature type of the object, distinguishing applications, packages, updates and so on.",
        ["SettingsID"] = "Identifier of the selected settings object.",
        ["GroupID"] = "Identifier of the containing group.",
        ["TypeInstanceID"] = "Instance identifier for the object type.",

        ["SiteCode"] = "Three-character site code of the selected site.",
        ["SiteName"] = "Friendly name of the selected site.",
        ["SiteType1"] = "Site type of the first site in the relationship.",
        ["SiteType2"] = "Site type of the second site in the relationship.",
        ["site1"] = "First site in the selected site relationship.",
        ["site2"] = "Second site in the selected site relationship.",
        ["SourceSiteCode"] = "Site code of the source site.",
        ["SourceSiteFQDN"] = "Fully qualified domain name of the source site server.",

        ["ServerName"] = "Name of the selected server.",
        ["ServiceCName"] = "Service common name of the selected role.",
        ["RoleName"] = "Name of the selected site system role.",
        ["_RoleDescription"] = "Description of the site system role (internal value).",
        ["_ItemDescription"] = "Description of the selected item (internal value).",
        ["ComponentName"] = "Name of the Configuration Manager component.",
        ["NALPath"] = "Network Abstraction Layer path identifying the server or share.",
        ["NALType"] = "Network Abstraction Layer type for the path.",

        ["AddressType"] = "Type of the selected sender address.",
        ["BoundaryID"] = "Identifier of the selected boundary.",
        ["ADSiteName"] = "Active Directory site name.",
        ["ADSubnetName"] = "Active Directory subnet name.",
        ["ForestID"] = "Identifier of the Active Directory forest.",
        ["ForestFQDN"] = "Fully qualified domain name of the Active Directory forest.",
        ["Drive"] = "Drive letter associated with the selected item.",
        ["WSUSServerName"] = "Name of the WSUS server used by the software update point.",

        ["LogonName"] = "Logon account name for the selected item.",
        ["UserName"] = "User name associated with the selected item.",
        ["IssuedTo"] = "Subject the selected certificate was issued to.",

        ["JobName"] = "Name of the selected job.",
        ["JobID"] = "Identifier of the selected job.",

        ["Role"] = "Role of the selected object.",
        ["ThreatName"] = "Name of the malware threat detected.",
        ["ThreatID"] = "Identifier of the malware threat detected.",

        ["NV:ConnectedSiteCode"] = "Site code the console is currently connected to, read from the node context.",
        ["NVD:ConnectedSiteCode"] = "Site code the console is connected to, with a default when unavailable.",
        ["NV:MonitoringCollectionName"] = "Collection name in scope for the monitoring node.",
        ["NV:AlertSeverityName"] = "Severity name of the selected alert.",
        ["NVD:ComponentStatusTallyInterval/0001128000100008"] = "Tally interval used by component status views; the value after the slash is the default interval.",
        ["NVD:ShowSearchTab/False"] = "Controls whether the search tab is shown; the value after the slash is the default.",
        ["USR:ChClientsCondition"] = "Query condition limiting results to specific clients.",
        ["USR:ClassNameVar"] = "Class name supplied by the node's query.",
        ["USR:CollectionIDVar"] = "Collection ID supplied by the node's query.",
        ["USR:ConditionVar"] = "Generic query condition supplied by the node.",
        ["USR:MonitoringStickyQuery"] = "Persisted query used by the monitoring node.",
        ["USR:NodeName"] = "Name of the current console node.",
        ["USR:NodeDesc"] = "Description of the current console node.",
        ["USR:Severity"] = "Severity filter supplied by the node.",
        ["USR:SiteCodesCondition"] = "Query condition limiting results to specific site codes.",
    };

    /// <summary>
    /// If this property were moved above Descriptions, Build would read a null dictionary during
    /// static initialization. The class would then fail with a TypeInitializationException, and
    /// every later use of any of its static members would throw as well. The lists are typed as
    /// IReadOnlyList but are List instances, and all callers share them.
    /// </summary>
    public static IReadOnlyList<SubstitutionGroup> Groups { get; } = Build();
}
