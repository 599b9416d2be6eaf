using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ConsoleMenu.Services
{
    /// <summary>
    /// Resolves the icon shown for an item.
    ///
    /// Resolution order (see ResolveWithStatus): an icon file, when one is given
    /// -> an entry of a .resources stream embedded in an assembly, looked up by
    /// assembly name, resource name and entry name -> a placeholder generated per
    /// action class. Items with no icon reference at all get a blank icon.
    ///
    /// Assembly names may be bare filenames (e.g. "fluent.dll"), so they are looked
    /// up in every probe path from PathResolver.GetAssemblyProbePaths, which include
    /// the folder of the menu's actions.
    /// </summary>
    public sealed class IconService
    {
        // Cache resolved icons - extracting a resource out of a DLL is comparatively
        // slow, and the same handful of items get re-rendered frequently.
        private readonly Dictionary<string, BitmapSource?> _iconCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BitmapSource> _placeholderCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly LoggingService _log;
        private readonly IReadOnlyList<string> _probePaths;
        private BitmapSource? _blank;
        private int _resolvedCount;
        private int _placeholderCount;

        // Magic number at the start of a .resources stream.
        private const int ResourceManagerMagicNumber = unchecked((int)0xBEEFCACE);

        // Preferred decode size - the frame closest to this is taken.
        private const int PreferredIconSize = 16;

        /// <summary>
        /// Magic-byte prefixes of image formats recognised when scanning a resource
        /// entry for an image. An ICO match is only accepted together with the sanity
        /// check in LooksLikeIcon - see DecodeImage.
        /// </summary>
        private static readonly byte[][] ImageSignatures =
        {
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, // PNG
            new byte[] { 0x47, 0x49, 0x46, 0x38 },                        // GIF89a / GIF87a
            new byte[] { 0xFF, 0xD8, 0xFF },                              // JPEG
            new byte[] { 0x42, 0x4D },                                    // BMP ("BM")
            new byte[] { 0x00, 0x00, 0x01, 0x00 },                        // ICO
        };

        public IconService(LoggingService log, string actionsFolder)
        {
            _log = log;
            // Probe paths are fixed at construction, so folders added later are not searched.
            _probePaths = PathResolver.GetAssemblyProbePaths(actionsFolder);
            _log.Debug("Icon assembly probe paths: " + string.Join("; ", _probePaths));
        }

        /// <summary>
        /// Logs a one-line summary of how icon resolution went: how many icons were
        /// resolved and how many fell back to a placeholder.
        /// </summary>
        public void LogSummary()
        {
            // Stays silent when nothing was looked up. A menu whose items all got a blank icon
            // also logs nothing.
            if (_resolvedCount == 0 && _placeholderCount == 0)
                return;

            string summary =
                $"Icons: {_resolvedCount} resolved, {_placeholderCount} fell back to a placeholder.";

            if (_placeholderCount > 0)
                _log.Warning(summary + " Enable debug logging (--verbose) to see which ones.");
            else
                _log.Info(summary);
        }

        /// <summary>Resolves an icon for an item, falling back to a placeholder or a blank icon.</summary>
        public BitmapSource? Resolve(string? assemblyName, string? resourceType, string? resourceName,
            string? actionClass)
        {
            return ResolveWithStatus(assemblyName, resourceType, resourceName, actionClass).Icon;
        }

        /// <summary>
        /// Like <see cref="Resolve"/>, but also reports whether the real embedded icon
        /// could be found, or whether a generated placeholder had to stand in - letting
        /// callers fall back to something else (such as an emoji glyph) in that case.
        /// </summary>
        public (BitmapSource Icon, bool Resolved) ResolveWithStatus(
            string? assemblyName, string? resourceType, string? resourceName, string? actionClass)
        {
            return ResolveWithStatus(assemblyName, resourceType, resourceName, actionClass, null);
        }

        /// <summary>
        /// Like <see cref="ResolveWithStatus"/>, additionally accepting a direct icon
        /// file path - checked first, short-circuiting the assembly-resource lookup.
        /// </summary>
        public (BitmapSource Icon, bool Resolved) ResolveWithStatus(
            string? assemblyName, string? resourceType, string? resourceName, string? actionClass,
            string? iconFilePath)
        {
            // A non-blank icon file path takes precedence over any assembly reference. If the file
            // fails, the result is a placeholder and the assembly resource is never tried.
            if (!string.IsNullOrWhiteSpace(iconFilePath))
            {
                // The "file:" prefix keeps file keys apart from assembly keys, so a path can never
                // collide with an "assembly|type|name" key.
                string cacheKey = "file:" + iconFilePath;

                if (!_iconCache.TryGetValue(cacheKey, out BitmapSource? cachedFromFile))
                {
                    cachedFromFile = TryLoadIconFile(iconFilePath);
                    // Failures are cached as null too, so a missing or undecodable file is checked
                    // once per service instance and then stays a placeholder.
                    _iconCache[cacheKey] = cachedFromFile;
                }

                if (cachedFromFile is not null)
                {
                    // The counters count resolutions, not distinct icons, so an item that is
                    // rendered three times counts three times.
                    _resolvedCount++;
                    return (cachedFromFile, true);
                }

                // The declared icon file is missing/unreadable - fall back to the
                // placeholder rather than leaving a blank/broken icon on screen.
                _placeholderCount++;
                return (GetPlaceholder(actionClass), false);
            }

            // The blank-icon path touches neither counter, so items without icon references never
            // show up in LogSummary.
            if (string.IsNullOrWhiteSpace(assemblyName) || string.IsNullOrWhiteSpace(resourceName))
                return (GetBlank(), false);

            // The key includes resourceType because the same entry name can live in different
            // .resources streams. The cache comparer ignores case, so "Fluent.dll|X|Y" and
            // "fluent.dll|x|y" share one slot.
            string cacheKeyStandard = $"{assemblyName}|{resourceType}|{resourceName}";

            if (!_iconCache.TryGetValue(cacheKeyStandard, out BitmapSource? cached))
            {
                // The null-forgiving operators hold because the blank check above returned for
                // null or whitespace.
                cached = TryExtractIcon(assemblyName!, resourceType, resourceName!);
                _iconCache[cacheKeyStandard] = cached;
            }

            if (cached is not null)
            {
                _resolvedCount++;
                return (cached, true);
            }

            _placeholderCount++;
            return (GetPlaceholder(actionClass), false);
        }

        /// <summary>
        /// Reads and decodes an icon file, selecting the frame closest to the
        /// preferred icon size exactly like <see cref="TryDecode"/> does for embedded
        /// icon streams - an .ico file can carry several differently-sized frames.
        /// </summary>
        private BitmapSource? TryLoadIconFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    _log.Debug($"Icon file '{path}' does not exist; using placeholder.");
                    return null;
                }

                byte[] data = File.ReadAllBytes(path);
                BitmapSource? decoded = TryDecode(data, 0);

                if (decoded is null)
                {
                    _log.Debug($"Icon file '{path}' could not be decoded; using placeholder.");
                    return null;
                }

                _log.Debug($"Loaded icon from file '{path}'.");
                return decoded;
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to load icon file '{path}'", ex);
                return null;
            }
        }

        /// <summary>A fully transparent PreferredIconSize icon - the fallback when an item has no icon reference at all.</summary>
        public BitmapSource GetBlank()
        {
            if (_blank is not null)
                return _blank;

            var visual = new DrawingVisual();
            using (DrawingContext ctx = visual.RenderOpen())
            {
                ctx.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, PreferredIconSize, PreferredIconSize));
            }

            // At 96 DPI one pixel equals one device-independent unit, so the bitmap is exactly
            // PreferredIconSize units wide.
            var bitmap = new RenderTargetBitmap(PreferredIconSize, PreferredIconSize, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the cached bitmap immutable and shareable across threads and items.
            bitmap.Freeze();

            _blank = bitmap;
            return bitmap;
        }

        private BitmapSource? TryExtractIcon(string assemblyName, string? resourceType, string resourceName)
        {
            string? assemblyPath = FindAssembly(assemblyName);

            if (assemblyPath is null)
            {
                _log.Debug($"Icon assembly '{assemblyName}' was not found in any probe path; using placeholder.");
                return null;
            }

            try
            {
                byte[]? resourceBlob = ReadManifestResource(assemblyPath, resourceType);

                if (resourceBlob is null)
                {
                    _log.Debug($"Resource '{resourceType}' not found in '{assemblyPath}'; using placeholder.");
                    return null;
                }

                byte[]? entryData = ReadResourceEntry(resourceBlob, resourceName);

                if (entryData is null)
                {
                    _log.Debug($"Resource entry '{resourceName}' not found in '{resourceType}' of '{assemblyPath}'; using placeholder.");
                    return null;
                }

                BitmapSource? decoded = DecodeImage(entryData);

                if (decoded is null)
                {
                    _log.Debug($"Resource entry '{resourceName}' in '{assemblyPath}' could not be decoded as an image; using placeholder.");
                    return null;
                }

                _log.Debug($"Resolved icon '{resourceName}' from '{assemblyPath}'.");
                return decoded;
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to extract icon '{resourceName}' from '{assemblyPath}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Looks an assembly up by filename across every probe path
        /// (see <see cref="PathResolver.GetAssemblyProbePaths"/>). The name is always
        /// tried as given; a name without a .dll/.exe extension is also tried with
        /// each of those extensions appended.
        /// </summary>
        private string? FindAssembly(string assemblyName)
        {
            var candidateNames = new List<string> { assemblyName };

            if (!assemblyName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) &&
                !assemblyName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                candidateNames.Add(assemblyName + ".dll");
                candidateNames.Add(assemblyName + ".exe");
            }

            // Probe paths form the outer loop, so an earlier probe path wins over an extension
            // variant found in a later one. Within one path, the name as given is tried first.
            foreach (string probePath in _probePaths)
            {
                foreach (string candidateName in candidateNames)
                {
                    try
                    {
                        string candidate = Path.Combine(probePath, candidateName);
                        if (File.Exists(candidate))
                            return candidate;
                    }
                    catch
                    {
                        // malformed probe path or candidate name; skip silently
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads an embedded manifest resource straight out of the assembly's PE image,
        /// without loading the assembly - the resource named <paramref name="resourceType"/>,
        /// or otherwise the first embedded .resources stream.
        /// </summary>
        private static byte[]? ReadManifestResource(string assemblyPath, string? resourceType)
        {
            using FileStream file = File.OpenRead(assemblyPath);
            using var peReader = new PEReader(file);

            if (!peReader.HasMetadata)
                return null;

            MetadataReader reader = peReader.GetMetadataReader();

            // A zero-sized resources directory means the assembly embeds no managed resources, so
            // there is nothing to read.
            DirectoryEntry? resourceDir = peReader.PEHeaders.CorHeader?.ResourcesDirectory;
            if (!resourceDir.HasValue || resourceDir.Value.Size == 0)
                return null;

            // The block starts at the resources directory, and manifest resource offsets are
            // relative to that start.
            PEMemoryBlock resourceSection = peReader.GetSectionData(resourceDir.Value.RelativeVirtualAddress);

            ManifestResourceHandle? exactMatch = null;
            ManifestResourceHandle? embeddedFallback = null;

            foreach (ManifestResourceHandle handle in reader.ManifestResources)
            {
                ManifestResource resource = reader.GetManifestResource(handle);
                string name = reader.GetString(resource.Name);
                EntityHandle implementation = resource.Implementation;

                // A non-nil Implementation points to another file or assembly; only entries with a
                // nil Implementation live in this image.
                if (!implementation.IsNil)
                    continue; // refers to a separate file, not embedded in this assembly

                // The first embedded .resources stream is remembered, but the loop keeps going so
                // that a later exact name match can still win.
                if (embeddedFallback is null &&
                    name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                {
                    embeddedFallback = handle;
                }

                if (!string.IsNullOrWhiteSpace(resourceType) &&
                    string.Equals(name, resourceType, StringComparison.OrdinalIgnoreCase))
                {
                    exactMatch = handle;
                    break;
                }
            }

            ManifestResourceHandle? chosen = exactMatch ?? embeddedFallback;
            if (chosen is null)
                return null;

            ManifestResource resMeta = reader.GetManifestResource(chosen.Value);
            unsafe
            {
                // Each embedded resource is stored as a 4-byte length followed by that many bytes.
                byte* start = (byte*)resourceSection.Pointer + resMeta.Offset;
                int length = *(int*)start;

                if (length < 0)
                    return null;

                var data = new byte[length];
                System.Runtime.InteropServices.Marshal.Copy((IntPtr)(start + sizeof(int)), data, 0, length);
                return data;
            }
        }

        /// <summary>
        /// Reads a single named entry out of a .resources blob (format written by
        /// System.Resources.ResourceWriter and read by ResourceReader). Returns the
        /// raw bytes of the requested entry, or null if it doesn't exist.
        /// </summary>
        private static byte[]? ReadResourceEntry(byte[] resourceBlob, string resourceName)
        {
            using var stream = new MemoryStream(resourceBlob, writable: false);
            using var reader = new BinaryReader(stream, Encoding.UTF8);

            int magic = reader.ReadInt32();
            if (magic != ResourceManagerMagicNumber)
                return null;

            reader.ReadInt32(); // ResourceManager header version

            int headerSize = reader.ReadInt32();
            // headerSize counts only the bytes after this field, so this skips the reader and
            // resource-set type names.
            stream.Seek(headerSize, SeekOrigin.Current); // skip extra resource-reader header data

            reader.ReadInt32(); // .resources format version

            int resourceCount = reader.ReadInt32();
            int typeCount = reader.ReadInt32();

            for (int i = 0; i < typeCount; i++)
                reader.ReadString(); // type names, not needed

            // Pad to an 8-byte boundary, then the name hashes (ignored - the names
            // are searched linearly instead) and the name positions.
            long positionsOffset = stream.Position % 8;
            if (positionsOffset != 0)
                stream.Seek(8 - positionsOffset, SeekOrigin.Current);

            for (int i = 0; i < resourceCount; i++)
                reader.ReadInt32(); // hash values

            var positions = new int[resourceCount];
            for (int i = 0; i < resourceCount; i++)
                positions[i] = reader.ReadInt32();

            int dataSectionOffset = reader.ReadInt32();
            // The name positions read above are relative to this point, the first byte after the
            // data-section offset.
            long nameSectionStart = stream.Position;

            var names = new string[resourceCount];
            var offsets = new int[resourceCount];

            for (int i = 0; i < resourceCount; i++)
            {
                stream.Seek(nameSectionStart + positions[i], SeekOrigin.Begin);

                // The prefix counts bytes, not characters. A 5-character UTF-16 name has a prefix
                // of 10.
                int nameBytes = Read7BitEncodedInt(reader);
                byte[] nameRaw = reader.ReadBytes(nameBytes);
                names[i] = Encoding.Unicode.GetString(nameRaw); // resource names are always UTF-16

                // This offset is relative to the data section, not to the blob.
                offsets[i] = reader.ReadInt32();
            }

            // Comparison ignores case, and with duplicate names the first one wins.
            int match = Array.FindIndex(names, n => string.Equals(n, resourceName, StringComparison.OrdinalIgnoreCase));
            if (match < 0)
                return null;

            // For example, a data section at 500 with an entry offset of 120 gives an absolute
            // offset of 620.
            int absoluteOffset = dataSectionOffset + offsets[match];
            if (absoluteOffset < 0 || absoluteOffset >= resourceBlob.Length)
                return null;

            // Entry length isn't stored directly; it runs up to the next entry's start
            // in the data section, or to the end of the blob for the last entry.
            int end = resourceBlob.Length;
            foreach (int off in offsets)
            {
                int candidate = dataSectionOffset + off;
                if (candidate > absoluteOffset && candidate < end)
                    end = candidate;
            }

            var data = new byte[end - absoluteOffset];
            Array.Copy(resourceBlob, absoluteOffset, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Each byte carries 7 bits, low group first, with the high bit set while more bytes
        /// follow. For example, 0x96 0x01 gives 0x16 | (1 &lt;&lt; 7) = 150.
        /// </summary>
        private static int Read7BitEncodedInt(BinaryReader reader)
        {
            int value = 0, shift = 0;
            byte b;
            do
            {
                // After five bytes the shift reaches 35, so a sixth continuation byte is rejected
                // instead of overflowing the int.
                if (shift == 5 * 7)
                    throw new FormatException("Malformed 7-bit encoded integer in .resources blob.");
                b = reader.ReadByte();
                value |= (b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);

            return value;
        }

        /// <summary>
        /// Turns a raw resource entry into an image. Tried in order: the byte array
        /// unwrapped from the entry by ExtractPrimitiveByteArray, the entry as a whole,
        /// and finally every offset where a known image signature (PNG/GIF/JPEG/BMP/ICO)
        /// starts, until one of them decodes.
        /// </summary>
        private static BitmapSource? DecodeImage(byte[] data)
        {
            // The unwrapped array is tried first. Scanning the raw entry could otherwise hit a
            // signature-like byte run in a header before the real image.
            byte[]? unwrapped = ExtractPrimitiveByteArray(data);
            if (unwrapped is not null)
            {
                BitmapSource? fromUnwrapped = TryDecode(unwrapped, 0);
                if (fromUnwrapped is not null)
                    return fromUnwrapped;
            }

            BitmapSource? direct = TryDecode(data, 0);
            if (direct is not null)
                return direct;

            // Earlier offsets win; at a single offset, the formats are tried in ImageSignatures
            // order. Cost grows with entry length times the number of signatures.
            for (int i = 0; i < data.Length; i++)
            {
                foreach (byte[] signature in ImageSignatures)
                {
                    if (!MatchesAt(data, i, signature))
                        continue;

                    // The ICO signature is singled out as the only 4-byte signature whose third
                    // byte is 0x01 (the GIF signature's is 0x46). Its four bytes also occur inside
                    // ordinary data, so it needs the header check.
                    if (signature.Length == 4 && signature[2] == 0x01 && !LooksLikeIcon(data, i))
                        continue;

                    BitmapSource? decoded = TryDecode(data, i);
                    if (decoded is not null)
                        return decoded;
                }
            }

            return null;
        }

        /// <summary>
        /// Unwraps a serialized byte array from a resource entry: finds a 0x0F marker
        /// followed nine bytes later by 0x02, reads the int32 byte count at marker + 5,
        /// and returns that many bytes starting at marker + 10 - but only if they fit
        /// inside the data. Returns null when no such array is found.
        /// </summary>
        private static byte[]? ExtractPrimitiveByteArray(byte[] data)
        {
            // The bound keeps reads up to i + 9 in range and leaves at least one payload byte at i
            // + 10.
            for (int i = 0; i + 10 < data.Length; i++)
            {
                if (data[i] != 0x0F)
                    continue;

                if (data[i + 9] != 0x02)
                    continue;

                int count = BitConverter.ToInt32(data, i + 5);
                int bytesStart = i + 10;

                if (count <= 0 || bytesStart + count > data.Length)
                    continue;

                var bytes = new byte[count];
                Array.Copy(data, bytesStart, bytes, 0, count);
                return bytes;
            }

            return null;
        }

        private static bool LooksLikeIcon(byte[] data, int offset)
        {
            // The icon header is 6 bytes, followed by 16 bytes per frame entry. For example, 3
            // frames need 6 + 48 = 54 bytes from the offset.
            if (offset + 6 > data.Length)
                return false;

            ushort reserved = BitConverter.ToUInt16(data, offset);
            ushort type = BitConverter.ToUInt16(data, offset + 2);
            ushort count = BitConverter.ToUInt16(data, offset + 4);

            return reserved == 0 &&
                   (type == 1 || type == 2) && // 1 = icon, 2 = cursor
                   count > 0 &&
                   count <= 32 && // no menu icon set should need more than 32 frames
                   offset + 6 + count * 16 <= data.Length;
        }

        private static bool MatchesAt(byte[] haystack, int index, byte[] needle)
        {
            if (index + needle.Length > haystack.Length)
                return false;

            for (int i = 0; i < needle.Length; i++)
            {
                if (haystack[index + i] != needle[i])
                    return false;
            }

            return true;
        }

        private static BitmapSource? TryDecode(byte[] data, int offset)
        {
            // An offset at the very end would produce an empty stream, which the decoder would
            // reject anyway.
            if (offset >= data.Length)
                return null;

            try
            {
                using var stream = new MemoryStream(data, offset, data.Length - offset, writable: false);
                // OnLoad decodes all pixels immediately, which is why the stream can be disposed
                // when this method returns.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

                if (decoder.Frames.Count == 0)
                    return null;

                // The frame with the smallest combined width and height distance wins. Of 32x32
                // (32), 24x24 (16) and 16x16 (0), the 16x16 frame is taken. OrderBy is stable, so
                // ties keep decoder order.
                BitmapFrame frame = decoder.Frames
                    .OrderBy(f => Math.Abs(f.PixelWidth - PreferredIconSize) +
                                  Math.Abs(f.PixelHeight - PreferredIconSize))
                    .First();

                // Freezing lets the frame be cached and shared once the decoder is gone.
                frame.Freeze();
                return frame;
            }
            catch
            {
                // Any decode failure means "not an image here", so DecodeImage can move on to the
                // next candidate.
                return null;
            }
        }

        /// <summary>Lazily created, per-action-class placeholder icons, reused across items.</summary>
        public BitmapSource GetPlaceholder(string? actionClass)
        {
            // "Default" matches no style case, so it gets the generic grey dot.
            string key = string.IsNullOrWhiteSpace(actionClass) ? "Default" : actionClass!;

            if (_placeholderCache.TryGetValue(key, out BitmapSource? cached))
                return cached;

            BitmapSource placeholder = CreatePlaceholder(key);
            _placeholderCache[key] = placeholder;
            return placeholder;
        }

        /// <summary>
        /// The match ignores case, and so does the placeholder cache, so "Group" and "group" share
        /// one bitmap.
        /// </summary>
        private static BitmapSource CreatePlaceholder(string actionClass)
        {
            (Color background, string glyph) = actionClass.ToLowerInvariant() switch
            {
                "executable" => (Color.FromRgb(0x1F, 0x28, 0x9C), ">"),
                "group" => (Color.FromRgb(0x4C, 0x69, 0xBA), "▤"),
                "separator" => (Color.FromRgb(0x9E, 0x9E, 0x9E), "—"),
                "link" => (Color.FromRgb(0x00, 0x78, 0xD4), "↗"),
                "showdialog" => (Color.FromRgb(0x4C, 0x69, 0xBA), "□"),
                _ => (Color.FromRgb(0x75, 0x75, 0x75), "•"),
            };

            var visual = new DrawingVisual();
            using (DrawingContext ctx = visual.RenderOpen())
            {
                var brush = new SolidColorBrush(background);
                brush.Freeze();

                // The 1-pixel inset with a 14x14 rectangle assumes PreferredIconSize is 16.
                ctx.DrawRoundedRectangle(brush, null, new Rect(1, 1, 14, 14), 3, 3);

                var text = new FormattedText(
                    glyph,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    9,
                    Brushes.White,
                    1.0);

                // Centres the glyph. For example, a glyph 6 units wide sits at x = (16 - 6) / 2 =
                // 5.
                ctx.DrawText(text, new Point((PreferredIconSize - text.Width) / 2, (PreferredIconSize - text.Height) / 2));
            }

            var bitmap = new RenderTargetBitmap(PreferredIconSize, PreferredIconSize, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
