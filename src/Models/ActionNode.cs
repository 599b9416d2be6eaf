/*
 * Wraps an XML element tree of action descriptions as a tree of bindable nodes. The constructor
 * builds child nodes recursively, and every child shares the icon service handed to the root. Most
 * properties read and write the wrapped element directly, so edits land in the XML at once. The
 * decoded Description and the icon are computed on first read and cached; the setters that feed
 * them clear the cache. Each edit goes through OnChanged, which raises the change notifications
 * and marks the topmost node of the file dirty.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using ConsoleMenu.Services;

namespace ConsoleMenu.Models;

/// <summary>
/// Wraps one <c>&lt;ActionDescription&gt;</c> element in a tree node, exposing its attributes as
/// bindable properties. Commonly used attributes get first-class properties; everything else is still
/// editable through the raw XML view, which is the source of truth for the save operation.
/// </summary>
public sealed class ActionNode : INotifyPropertyChanged
{
    /// <summary>
    /// Non-standard attribute this application adds to <c>&lt;ActionDescription&gt;</c> elements to record
    /// a child's display position. The console ignores unknown attributes, so it is harmless there.
    /// </summary>
    public const string OrderAttributeName = "ConsoleMenuOrder";

    /// <summary>
    /// When null, icon lookup is skipped entirely and Icon stays null.
    /// </summary>
    private readonly IconService? _iconService;
    private ImageSource? _icon;
    private bool _isIconResolved;
    /// <summary>
    /// _decodedResolved is kept apart from _decoded because a null decode result is a valid answer
    /// that must also be cached.
    /// </summary>
    private DecodedDescription? _decoded;
    private bool _decodedResolved;

    public event PropertyChangedEventHandler? PropertyChanged;


    /// <summary>
    /// The live element, not a copy: setters change it in place, so RawXml and whatever saves this
    /// element see every edit immediately.
    /// </summary>
    public XElement Element { get; }

    public ActionNode? Parent { get; }

    /// <summary>
    /// Filled once in the constructor; later edits to the XML do not add or remove child nodes.
    /// </summary>
    public ObservableCollection<ActionNode> Children { get; } = [];

    /// <summary>
    /// The full path of the file this root node was loaded from. Null for nodes below the root.
    /// </summary>
    public string? FilePath { get; set; }

    public bool IsRoot => Parent is null;

    /// <summary>
    /// Set only on the topmost node by MarkDirty, so it is meaningful only where IsRoot is true.
    /// </summary>
    public bool IsFileDirty { get; private set; }

    public ActionNode(XElement element, ActionNode? parent, IconService? iconService = null)
    {
        Element = element;
        Parent = parent;
        // An explicitly passed service wins; otherwise the parent's is inherited, so one service
        // given to the root reaches the whole tree.
        _iconService = iconService ?? parent?._iconService;

        // Children are created in document order, and each child's constructor recurses into its
        // own nested descriptions.
        foreach (XElement child in GetNestedActionDescriptions(element))
        {
            Children.Add(new ActionNode(child, this, _iconService));
        }
    }

    /// <summary>
    /// Yields the nearest <c>&lt;ActionDescription&gt;</c> elements below <paramref name="parent"/>, looking
    /// through any wrapper elements in between but not into nested action descriptions.
    /// </summary>
    private static IEnumerable<XElement> GetNestedActionDescriptions(XElement parent)
    {
        // For a root holding a wrapper element that holds description A, which in turn holds
        // description B, this yields only A; B becomes A's child when A's node is constructed.
        foreach (XElement child in parent.Elements())
        {
            if (child.Name.LocalName == "ActionDescription")
            {
                yield return child;
            }
            else
            {
                foreach (XElement nested in GetNestedActionDescriptions(child))
                {
                    yield return nested;
                }
            }
        }
    }


    /// <summary>
    /// A missing attribute and an empty one both read as an empty string.
    /// </summary>
    private string GetAttr(string name) => Element.Attribute(name)?.Value ?? string.Empty;

    private void SetAttr(string name, string value)
    {
        // Clearing a field removes the attribute, so the XML never keeps an attribute with an
        // empty value.
        if (string.IsNullOrEmpty(value))
        {
            Element.Attribute(name)?.Remove();
        }
        else
        {
            // Update an existing attribute in place; only add a new one when it is missing.
            XAttribute? existing = Element.Attribute(name);
            if (existing is not null)
            {
                existing.Value = value;
            }
            else
            {
                Element.SetAttributeValue(name, value);
            }
        }
    }

    /// <summary>
    /// A missing child element reads as an empty string, the same as an empty one.
    /// </summary>
    private string GetChildValue(string elementName) => Element.Element(elementName)?.Value ?? string.Empty;

    private void SetChildValue(string elementName, string value)
    {
        XElement? child = Element.Element(elementName);
        // An empty value removes the child element instead of leaving it empty.
        if (string.IsNullOrEmpty(value))
        {
            child?.Remove();
            return;
        }

        if (child is null)
        {
            Element.Add(new XElement(elementName, value));
        }
        else
        {
            child.Value = value;
        }
    }

    private string GetNestedChildValue(string parentElementName, string childElementName)
        => Element.Element(parentElementName)?.Element(childElementName)?.Value ?? string.Empty;

    /// <summary>
    /// Stops at the first missing step and returns an empty string. The result is the element's
    /// Value, which joins all text beneath it.
    /// </summary>
    private string GetDeepValue(params string[] path)
    {
        XElement? current = Element;
        foreach (string name in path)
        {
            current = current?.Element(name);
            if (current is null)
            {
                return string.Empty;
            }
        }

        return current.Value;
    }

    private void SetDeepValue(string value, params string[] path)
    {
        if (string.IsNullOrEmpty(value))
        {
            // Walk the path, then remove it and any wrapper element now left empty.
            var chain = new System.Collections.Generic.List<XElement>();
            XElement? current = Element;
            foreach (string name in path)
            {
                current = current?.Element(name);
                if (current is null)
                {
                    return;
                }

                chain.Add(current);
            }

            for (int index = chain.Count - 1; index >= 0; index--)
            {
                // The leaf, which is the last entry, is always removed. Each wrapper above it is
                // removed only if it has no other child elements and no text left. For the path
                // ImagesDescription, ResourceAssembly, Assembly, clearing Assembly also drops
                // ResourceAssembly and ImagesDescription unless either still holds something.
                if (index != chain.Count - 1 && (chain[index].HasElements || !string.IsNullOrWhiteSpace(chain[index].Value)))
                {
                    break;
                }

                chain[index].Remove();
            }

            return;
        }

        XElement parent = Element;
        // Missing wrapper elements along the path are created. With a one-step path the loop does
        // not run and the leaf goes directly under Element.
        for (int i = 0; i < path.Length - 1; i++)
        {
            XElement? next = parent.Element(path[i]);
            if (next is null)
            {
                next = new XElement(path[i]);
                parent.Add(next);
            }

            parent = next;
        }

        string leaf = path[^1];
        XElement? leafElement = parent.Element(leaf);
        if (leafElement is null)
        {
            parent.Add(new XElement(leaf, value));
        }
        else
        {
            leafElement.Value = value;
        }
    }

    private void SetNestedChildValue(string parentElementName, string childElementName, string value)
    {
        XElement? parent = Element.Element(parentElementName);
        if (string.IsNullOrEmpty(value))
        {
            // Remove just the child; the parent element is kept.
            if (parent is null)
            {
                return;
            }

            XElement? child = parent.Element(childElementName);
            if (child is null)
            {
                return;
            }

            child.Remove();
        }
        else
        {
            if (parent is null)
            {
                parent = new XElement(parentElementName);
                Element.Add(parent);
            }

            XElement? child = parent.Element(childElementName);
            if (child is null)
            {
                parent.Add(new XElement(childElementName, value));
            }
            else
            {
                child.Value = value;
            }
        }
    }

    // --- Generic properties ---

    public string DisplayName
    {
        get => GetAttr("DisplayName");
        set { SetAttr("DisplayName", value); OnChanged(); }
    }

    public string MnemonicDisplayName
    {
        get => GetAttr("MnemonicDisplayName");
        set { SetAttr("MnemonicDisplayName", value); OnChanged(); }
    }

    public string Description
    {
        get => GetAttr("Description");
        set
        {
            SetAttr("Description", value);
            // The decode cache is cleared before notifications go out, so bindings that read
            // ToolId and the other decoded values get the new result.
            RefreshDecodedDescription();
            OnChanged();
        }
    }

    // --- Decoded encoded Description ---

    private DecodedDescription? Decoded
    {
        get
        {
            if (!_decodedResolved)
            {
                // TryDecode runs at most once per Description value. Any null it returns is also
                // cached through the flag.
                _decoded = DescriptionDecoder.TryDecode(GetAttr("Description"));
                _decodedResolved = true;
            }

            return _decoded;
        }
    }

    /// <summary>True when the Description could be decoded into a <see cref="DecodedDescription"/>.</summary>
    public bool IsDescriptionEncoded => Decoded is not null;

    public string ToolId => Decoded?.ToolId ?? string.Empty;

    public string MenuType => Decoded?.MenuType?.ToString() ?? string.Empty;

    public string ToolMetadata => Decoded?.ToolMetadata ?? string.Empty;

    public string DecodedDescriptionJson => Decoded?.PrettyJson ?? string.Empty;

    /// <summary>
    /// Only resets the cache. The next read of any dependent property decodes again.
    /// </summary>
    private void RefreshDecodedDescription()
    {
        _decoded = null;
        _decodedResolved = false;
        RaisePropertyChanged(nameof(IsDescriptionEncoded));
        RaisePropertyChanged(nameof(ToolId));
        RaisePropertyChanged(nameof(MenuType));
        RaisePropertyChanged(nameof(ToolMetadata));
        RaisePropertyChanged(nameof(DecodedDescriptionJson));
    }

    public string Class
    {
        get => GetAttr("Class");
        set
        {
            SetAttr("Class", value);
            // The icon service takes the class into account, so the icon is resolved again.
            RefreshIcon();
            OnChanged(extra: nameof(TreeLabel));
            // IsSeparator and IsGroup are derived from Class, so they are raised here because
            // OnChanged does not raise them.
            RaisePropertyChanged(nameof(IsSeparator));
            RaisePropertyChanged(nameof(IsGroup));
        }
    }

    // --- Icon identity: a DLL resource or a plain image file ---

    public string IconAssembly
    {
        get => GetDeepValue("ImagesDescription", "ResourceAssembly", "Assembly");
        set
        {
            SetDeepValue(value, "ImagesDescription", "ResourceAssembly", "Assembly");
            RefreshIcon();
            OnChanged();
        }
    }

    public string IconType
    {
        get => GetDeepValue("ImagesDescription", "ResourceAssembly", "Type");
        set
        {
            SetDeepValue(value, "ImagesDescription", "ResourceAssembly", "Type");
            RefreshIcon();
            OnChanged();
        }
    }

    public string IconResourceName
    {
        get => GetDeepValue("ImagesDescription", "ImageResourceName");
        set
        {
            SetDeepValue(value, "ImagesDescription", "ImageResourceName");
            RefreshIcon();
            OnChanged();
        }
    }

    public string IconFilePath
    {
        get => GetDeepValue("ImagesDescription", "ImageFilePath");
        set
        {
            SetDeepValue(value, "ImagesDescription", "ImageFilePath");
            RefreshIcon();
            OnChanged();
        }
    }

    /// <summary>
    /// IconType is not consulted, so a node with only a type set counts as having no icon
    /// definition.
    /// </summary>
    public bool HasIconDefinition =>
        !string.IsNullOrWhiteSpace(IconFilePath) ||
        !string.IsNullOrWhiteSpace(IconAssembly) ||
        !string.IsNullOrWhiteSpace(IconResourceName);

    public ImageSource? Icon
    {
        get
        {
            EnsureIconResolved();
            return _icon;
        }
    }

    public bool IsIconResolved
    {
        get { EnsureIconResolved(); return _isIconResolved; }
    }

    public string IconStatusText
    {
        get
        {
            if (IsIconResolved)
            {
                // A resolved icon with a file path reports the file; any other resolved icon
                // reports the assembly name.
                return !string.IsNullOrWhiteSpace(IconFilePath) ? $"Icon loaded from file {IconFilePath}." : $"Icon loaded from {IconAssembly}.";
            }

            // When the icon is unresolved, the message depends on whether any icon field is filled
            // in.
            return HasIconDefinition ? "Icon could not be resolved from the assembly; showing a placeholder." : "No icon is defined for this action.";
        }
    }

    private void EnsureIconResolved()
    {
        // Only a non-null cached icon stops the lookup, so if the service returns a null icon, the
        // next read of Icon calls the service again.
        if (_icon is not null || _iconService is null)
        {
            return;
        }

        (BitmapSource? icon, bool resolved) = _iconService.ResolveWithStatus(IconAssembly, IconType, IconResourceName, Class, IconFilePath);
        _icon = icon;
        _isIconResolved = resolved;
    }

    private void RefreshIcon()
    {
        // The cache is cleared and the bindings are notified, so the next read of Icon resolves
        // the icon again with the current field values.
        _icon = null;
        _isIconResolved = false;
        RaisePropertyChanged(nameof(Icon));
        RaisePropertyChanged(nameof(IsIconResolved));
        RaisePropertyChanged(nameof(IconStatusText));
        // HasIconDefinition is derived from the icon fields that the callers of this method have
        // just changed.
        RaisePropertyChanged(nameof(HasIconDefinition));
    }

    public string ActionVerb
    {
        get => GetAttr("ActionVerb");
        set { SetAttr("ActionVerb", value); OnChanged(); }
    }

    public string SelectionMode
    {
        get => GetAttr("SelectionMode");
        set { SetAttr("SelectionMode", value); OnChanged(); }
    }

    // --- Executable (command line) category ---

    public string ExecutableFilePath
    {
        get => GetNestedChildValue("Executable", "FilePath");
        set { SetNestedChildValue("Executable", "FilePath", value); OnChanged(); }
    }

    public string ExecutableParameters
    {
        get => GetNestedChildValue("Executable", "Parameters");
        set { SetNestedChildValue("Executable", "Parameters", value); OnChanged(); }
    }

    // --- Show-in locations (the <ShowOn> string collection) ---

    /// <summary>
    /// Mirrors the XML: the <c>ShowOn</c> element exists only when at least one location is chosen.
    /// </summary>
    public string ShowOnContextMenu => HasShowOn("ContextMenu") ? "true" : "false";

    public bool ShowOnContextMenuChecked
    {
        get => HasShowOn("ContextMenu");
        set { SetShowOn("ContextMenu", value); OnChanged(); }
    }

    public bool ShowOnDefaultHomeTabChecked
    {
        get => HasShowOn("DefaultHomeTab");
        set { SetShowOn("DefaultHomeTab", value); OnChanged(); }
    }

    public bool ShowOnObjectHomeTabChecked
    {
        get => HasShowOn("ObjectHomeTab");
        set { SetShowOn("ObjectHomeTab", value); OnChanged(); }
    }

    private bool HasShowOn(string value)
    {
        XElement? showOn = Element.Element("ShowOn");
        // Matching is case-insensitive, so an entry written as "contextmenu" in the XML still
        // counts as checked.
        return showOn is not null && showOn.Elements("string").Any(e => e.Value.Equals(value, StringComparison.OrdinalIgnoreCase));
    }

    private void SetShowOn(string value, bool enabled)
    {
        XElement? showOn = Element.Element("ShowOn");
        if (enabled)
        {
            if (showOn is null)
            {
                showOn = new XElement("ShowOn");
                Element.Add(showOn);
            }

            // Checking an already present location adds nothing, so the collection never gets a
            // duplicate entry.
            if (!showOn.Elements("string").Any(e => e.Value.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                showOn.Add(new XElement("string", value));
            }
        }
        else
        {
            if (showOn is not null)
            {
                // The matches are copied to a list first, so removing them does not disturb the
                // lazy enumeration they come from. Every case-insensitive duplicate is removed.
                showOn.Elements("string").Where(e => e.Value.Equals(value, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(e => e.Remove());
            }

            // Remove an empty ShowOn rather than leaving a stray empty collection.
            if (showOn is not null && !showOn.Elements().Any())
            {
                showOn.Remove();
            }
        }
    }

    /// <summary>
    /// The node's display position within its parent, stored in the non-standard <see cref="OrderAttributeName"/>
    /// attribute; 0 when the attribute is missing or not a number.
    /// </summary>
    public int SortOrder
    {
        // For example, "3" gives 3, while "abc" or a missing attribute gives 0.
        get => int.TryParse(Element.Attribute(OrderAttributeName)?.Value, out int order) ? order : 0;
        // This setter writes the attribute directly rather than through SetAttr, so even a value
        // of 0 leaves the attribute present.
        set { Element.SetAttributeValue(OrderAttributeName, value); OnChanged(); }
    }

    public string RawXml => Element.ToString();

    // --- Tree display ---

    public bool IsSeparator => string.Equals(Class, "Separator", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any node with child nodes counts as a group, whatever its Class says.
    /// </summary>
    public bool IsGroup => string.Equals(Class, "Group", StringComparison.OrdinalIgnoreCase) || Children.Count > 0;

    public string TreeLabel
    {
        get
        {
            // The label falls back from DisplayName to Class, then to the file name for a root
            // with a path. For example, a root loaded from "Tools.xml" with neither attribute set
            // shows "Tools".
            return !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName
                : !string.IsNullOrWhiteSpace(Class) ? Class
                : IsRoot && FilePath is not null ? Path.GetFileNameWithoutExtension(FilePath)
                : "(unnamed)";
        }
    }

    public string FileName => FilePath is null ? string.Empty : Path.GetFileName(FilePath);

    /// <summary>
    /// Marks the root of this node's file as having unsaved changes, and tells the window to refresh.
    /// </summary>
    public void MarkDirty()
    {
        // The dirty flag lives on the topmost node, so edits anywhere in the tree mark the one
        // file they belong to.
        ActionNode root = this;
        while (root.Parent is not null)
        {
            root = root.Parent;
        }

        root.IsFileDirty = true;
        root.RaisePropertyChanged(nameof(IsFileDirty));
    }

    /// <summary>
    /// This clears only this node's flag. It has an effect only when called on the root that
    /// MarkDirty sets.
    /// </summary>
    public void ClearDirty()
    {
        IsFileDirty = false;
        RaisePropertyChanged(nameof(IsFileDirty));
    }

    private void RaisePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// CallerMemberName supplies the name of the setter that called this method, for example
    /// "DisplayName", so each setter notifies its own property without spelling out the name.
    /// </summary>
    private void OnChanged([CallerMemberName] string? propertyName = null, string? extra = null)
    {
        if (propertyName is not null)
        {
            RaisePropertyChanged(propertyName);
        }

        if (extra is not null)
        {
            RaisePropertyChanged(extra);
        }

        // TreeLabel and RawXml are raised after every edit because either may change with any
        // field.
        RaisePropertyChanged(nameof(TreeLabel));
        RaisePropertyChanged(nameof(RawXml));
        // Any property edit flags the file as having unsaved changes.
        MarkDirty();
    }
}
