using System.Xml.Linq;
using ConsoleMenu.Models;

namespace ConsoleMenu.Services;

/// <summary>
/// Loads and saves ActionDescription XML files.
///
/// <c>&lt;ActionDescription&gt;</c> is both the group and the action element. A group holds its
/// children in an <c>&lt;ActionGroups&gt;</c> container (empty for an empty group); a non-group
/// action carries <c>&lt;ShowOn&gt;</c>, icon and executable details instead.
/// </summary>
public sealed class ActionXmlService
{
    private readonly LoggingService _log;
    private readonly BackupService _backup;
    private readonly IconService _icons;

    public ActionXmlService(LoggingService log, BackupService backup, IconService icons)
    {
        _log = log;
        _backup = backup;
        _icons = icons;
    }

    /// <summary>
    /// Reads only top-level *.xml files, in case-insensitive ordinal name order, which is the
    /// tie-breaker for files without a stored order. A missing folder gives an empty list. A file
    /// that fails to parse or has no root is logged and skipped, never thrown.
    /// </summary>
    public List<ActionNode> LoadFolder(string folderPath)
    {
        var result = new List<ActionNode>();
        if (!Directory.Exists(folderPath))
        {
            _log.Warning($"Folder does not exist: {folderPath}");
            return result;
        }

        var files = Directory.GetFiles(folderPath, "*.xml", SearchOption.TopDirectoryOnly)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        _log.Info($"Found {files.Count} XML file(s) in '{folderPath}'.");

        foreach (var file in files)
        {
            try
            {
                // PreserveWhitespace keeps the existing indentation text nodes, which
                // AddChildFormatted extends when children are added.
                var doc = XDocument.Load(file, LoadOptions.PreserveWhitespace);
                if (doc.Root is null) { _log.Warning($"File '{file}' has no root element; skipped."); continue; }
                var node = new ActionNode(doc.Root, parent: null, _icons) { FilePath = file };
                result.Add(node);
                _log.Info($"Loaded '{Path.GetFileName(file)}'.");
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to parse '{file}'", ex);
            }
        }
        // The order of the root files is stored on each root action as a ConsoleMenuOrder attribute;
        // files without it sort after ordered ones, keeping alphabetical order.
        var sorted = result
            .Select((n, idx) => new { n, idx })
            .OrderBy(t => t.n.Element.Attribute(ActionNode.OrderAttributeName) is null ? int.MaxValue : t.n.SortOrder)
            .ThenBy(t => t.idx)
            .Select(t => t.n)
            .ToList();

        // Renumber 0..n so files that never had the attribute get a deterministic starting order
        // (reordering one of them then can't tie with the others).
        for (int i = 0; i < sorted.Count; i++)
            sorted[i].Element.SetAttributeValue(ActionNode.OrderAttributeName, i);

        foreach (var n in sorted) n.ClearDirty(); // initial normalization isn't an edit
        return sorted;
    }

    /// <summary>Saves a root-level action file. Backs it up first.</summary>
    public void Save(ActionNode root)
    {
        if (!root.IsRoot || root.FilePath is null)
            throw new InvalidOperationException("Only root (file-level) nodes can be saved.");
        try
        {
            // A failed backup throws before anything is written, so the file on disk is never
            // replaced without a backup of it.
            if (File.Exists(root.FilePath))
                _backup.Backup(root.FilePath);

            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                root.Element);
            // The dirty flag is cleared only after the write succeeds. On any failure, including a
            // failed backup, it stays set and the exception is rethrown.
            doc.Save(root.FilePath);
            root.ClearDirty();
            _log.Info($"Saved '{root.FilePath}'.");
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to save '{root.FilePath}'", ex);
            throw;
        }
    }

    /// <summary>
    /// Creates an ActionDescription for a NEW action. Every class except Separator gets the
    /// ContextMenu ShowOn wrapper; an icon and an executable are added when given.
    /// </summary>
    public XElement CreateActionElement(
        string actionClass, string displayName, string? description,
        string executable, string parameters, string iconFilePath)
    {
        var element = new XElement("ActionDescription");
        element.SetAttributeValue("Class", actionClass);
        // An empty or whitespace display name leaves out both DisplayName and MnemonicDisplayName;
        // otherwise both get the same text.
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            element.SetAttributeValue("DisplayName", displayName);
            element.SetAttributeValue("MnemonicDisplayName", displayName);
        }
        if (!string.IsNullOrWhiteSpace(description))
            element.SetAttributeValue("Description", description);

        // Separator rows are not ContextMenu-limited, so no ShowOn there.
        if (!string.Equals(actionClass, "Separator", StringComparison.OrdinalIgnoreCase))
        {
            element.Add(new XElement("ShowOn", new XElement("string", "ContextMenu")));
        }
        if (!string.IsNullOrWhiteSpace(iconFilePath))
            element.Add(new XElement("ImagesDescription", new XElement("ImageFilePath", iconFilePath)));
        // Parameters are written only inside an Executable, so they are dropped when no executable
        // is given.
        if (!string.IsNullOrWhiteSpace(executable))
        {
            var exec = new XElement("Executable", new XElement("FilePath", executable));
            if (!string.IsNullOrWhiteSpace(parameters))
                exec.Add(new XElement("Parameters", parameters));
            element.Add(exec);
        }
        return element;
    }

    /// <summary>
    /// Creates a brand-new root-level action file in <paramref name="folderPath"/>. The file name
    /// is derived from the action's display name (falling back to "New Action") and de-duplicated
    /// with a numeric suffix if a file with that name already exists. Returns the created path.
    /// </summary>
    public string CreateRootFile(string folderPath, XElement element, string displayName)
    {
        // A display name of "Tools" gives Tools.xml, then Tools_1.xml, Tools_2.xml while those
        // exist. Missing folders are created first.
        Directory.CreateDirectory(folderPath);
        string baseName = MakeSafeFileName(string.IsNullOrWhiteSpace(displayName) ? "New Action" : displayName);
        string filePath = Path.Combine(folderPath, baseName + ".xml");
        int i = 1;
        while (File.Exists(filePath))
            filePath = Path.Combine(folderPath, $"{baseName}_{i++}.xml");

        // The new root has no ConsoleMenuOrder attribute, so the next LoadFolder sorts it after
        // the ordered files.
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), element);
        doc.Save(filePath);
        _log.Info($"Created new action file '{filePath}'.");
        return filePath;
    }

    /// <summary>
    /// Removes a root-level action file from disk. Backs it up first so the action remains
    /// recoverable. The caller is responsible for dropping the tree node from the UI.
    /// </summary>
    public void DeleteRootFile(ActionNode root)
    {
        if (!root.IsRoot || root.FilePath is null)
            throw new InvalidOperationException("Only root (file-level) nodes map to a file.");
        if (!File.Exists(root.FilePath))
        {
            _log.Warning($"File '{root.FilePath}' no longer exists; nothing to delete.");
            return;
        }
        // If the backup throws, the file is not deleted.
        _backup.Backup(root.FilePath);
        File.Delete(root.FilePath);
        _log.Info($"Deleted action file '{root.FilePath}' (a backup was taken first).");
    }

    /// <summary>
    /// Resolves <paramref name="segments"/> down a chain of nested group elements, creating
    /// whatever is missing along the way. An existing root-level group whose label matches
    /// segment 0 case-insensitively is reused, otherwise a new root file is created; every deeper
    /// segment is matched against the group children of the previous level's container.
    /// </summary>
    /// <returns>The innermost created/matched group element, the root group element, the path of
    /// the file that holds it, and whether the root group already existed.</returns>
    public (XElement innermost, XElement root, string filePath, bool rootExisted) GetOrCreateFolderPath(
        string folderPath,
        IEnumerable<ActionNode> existingRoots,
        IReadOnlyList<string> segments)
    {
        if (segments.Count == 0)
            throw new ArgumentException("At least one folder segment is required.", nameof(segments));

        // A matching root without a FilePath is not reused; a new root file is created instead.
        ActionNode? existing = existingRoots.FirstOrDefault(r => r.IsGroup &&
            string.Equals(r.TreeLabel, segments[0], StringComparison.OrdinalIgnoreCase));

        XElement rootGroupElement;
        string filePath;
        bool rootExisted;
        if (existing is not null && existing.FilePath is not null)
        {
            rootGroupElement = existing.Element;
            filePath = existing.FilePath;
            rootExisted = true;
        }
        else
        {
            rootGroupElement = CreateActionElement("Group", segments[0], description: "", executable: "", parameters: "", iconFilePath: "");
            filePath = CreateRootFile(folderPath, rootGroupElement, segments[0]);
            rootExisted = false;
            _log.Info($"Created new folder '{segments[0]}' as '{filePath}'.");
        }

        XElement current = rootGroupElement;
        // Segment 0 is the root group, so matching starts at depth 1. For ["Tools", "Remote",
        // "Admin"], Remote is found or created inside Tools, and Admin inside Remote. Root groups
        // are matched by TreeLabel, deeper ones by their DisplayName attribute.
        for (int depth = 1; depth < segments.Count; depth++)
        {
            // This may add an empty ActionGroups element to a group that has none, even when the
            // whole path already exists.
            XElement container = GetOrCreateChildContainer(current);
            XElement? nested = container.Elements("ActionDescription").FirstOrDefault(e =>
                string.Equals(e.Attribute("Class")?.Value, "Group", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Attribute("DisplayName")?.Value, segments[depth], StringComparison.OrdinalIgnoreCase));
            if (nested is not null)
            {
                current = nested;
            }
            else
            {
                XElement newGroup = CreateActionElement("Group", segments[depth], description: "", executable: "", parameters: "", iconFilePath: "");
                // Nested groups are only added in memory. When the root file was just created, it
                // was already written without them, so the caller must save filePath to persist
                // them.
                AddChildFormatted(container, newGroup);
                current = newGroup;
                _log.Info($"Created new nested folder '{segments[depth]}' inside '{string.Join(" > ", segments.Take(depth))}'.");
            }
        }

        return (current, rootGroupElement, filePath, rootExisted);
    }

    /// <summary>
    /// Writes a raw XML file edit from the File Editor. Exceptions propagate to the caller so the
    /// UI can surface errors rather than failing silently.
    /// </summary>
    public void SaveRawFile(string filePath, XElement rootElement)
    {
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), rootElement);
        doc.Save(filePath);
        _log.Info($"Saved '{filePath}'.");
    }

    /// <summary>
    /// Adds <paramref name="element"/> to <paramref name="container"/> on its own line, indented
    /// two spaces per nesting level, and re-indents the container's closing tag.
    /// </summary>
    public void AddChildFormatted(XElement container, XElement element)
    {
        // Depth comes from the container's place in the tree and assumes the file is indented two
        // spaces per level. A container with two ancestors gives childDepth 3: the child line is
        // indented 6 spaces and the closing tag 4.
        int childDepth = container.Ancestors().Count() + 1;
        string childIndent = new string(' ', childDepth * 2);
        string closingIndent = new string(' ', (childDepth - 1) * 2);

        // Without removing the old closing indent, each added child would leave it behind as a
        // blank indented line between siblings.
        if (container.LastNode is XText lastText && string.IsNullOrWhiteSpace(lastText.Value))
            lastText.Remove(); // drop any trailing closing-indent text before we add another child

        // Order matters: a newline and the child indent, then the child, then a newline and the
        // container's own indent so its closing tag lines up.
        container.Add(new XText(Environment.NewLine + childIndent));
        container.Add(element);
        container.Add(new XText(Environment.NewLine + closingIndent));
    }

    /// <summary>
    /// Returns the element that should receive new children of <paramref name="groupElement"/>:
    /// the group itself when it already holds actions directly, a child container that already
    /// holds actions, or otherwise its <c>&lt;ActionGroups&gt;</c> element, created if missing.
    /// </summary>
    public XElement GetOrCreateChildContainer(XElement groupElement)
    {
        // The first child in document order that qualifies wins. The container test accepts any
        // child element holding ActionDescription children, not only ActionGroups.
        foreach (var child in groupElement.Elements())
        {
            if (child.Name.LocalName == "ActionDescription")
                return groupElement; // content directly in this group (non-empty folder)
            if (child.Elements("ActionDescription").Any())
                return child; // the ActionGroups container already holds other item(s)
        }

        // None hold anything: an empty group keeps its bare <ActionGroups/>, so reuse
        // it rather than nesting a second container.
        var existing = groupElement.Element("ActionGroups");
        // A new container is appended after the group's other children and gets no indentation
        // text.
        if (existing is null)
        {
            existing = new XElement("ActionGroups");
            groupElement.Add(existing);
        }
        return existing;
    }

    /// <summary>
    /// Each character invalid in a file name becomes '_', so "A/B" gives "A_B". A name that is
    /// empty after trimming falls back to "New Action".
    /// </summary>
    private static string MakeSafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "New Action" : cleaned;
    }
}
