/*
 * Checks draw.io content crossing the client boundary. Imported bytes must be strict UTF-8 with a
 * recognised diagram root, and exports must arrive as XML text or as base64 data URIs of PNG or
 * SVG. Rejections are raised as ArgumentException, with decoding, base64 and XML parser errors
 * wrapped. All XML passes through LoadXml, which forbids DTDs and caps document size, before any
 * root or content check runs.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace VALLALIO.CyleRa.Client.Sync;

public static class DrawioTransferPolicy
{
    /// <summary>
    /// Caps decoded PNG and SVG export bytes and the characters in a parsed SVG; imports and
    /// draw.io XML use the separate literal limit.
    /// </summary>
    public const int MaxRenderedExportBytes = 52428800;
    /// <summary>
    /// Throws DecoderFallbackException on invalid byte sequences instead of substituting
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static string DecodeImport(ReadOnlySpan<byte> content)
    {
        if (content.IsEmpty)
        {
            throw new ArgumentException("The draw.io import is empty.", nameof(content));
        }

        if (content.Length > 10485760)
        {
            throw new ArgumentException(
                $"The draw.io import cannot exceed {10485760} bytes.",
                nameof(content));
        }

        string xml;
        try
        {
            xml = StrictUtf8.GetString(content);
        }
        catch (DecoderFallbackException exception)
        {
            throw new ArgumentException("The draw.io import must be valid UTF-8 XML.", nameof(content), exception);
        }

        // GetString does not strip a byte-order mark, so a leading U+FEFF is cut off here and
        // neither validation nor the returned text carries it.
        if (xml.Length > 0 && xml[0] == '\uFEFF')
        {
            xml = xml[1..];
        }

        ValidateDrawioXml(xml);
        return xml;
    }

    /// <summary>
    /// Only the argument matching the format is read: xml for "xml", data for "png" and "svg"; the
    /// other is ignored.
    /// </summary>
    public static DrawioExportPayload DecodeExport(string expectedFormat, string data, string xml) =>
        expectedFormat switch
        {
            "xml" => DecodeXmlExport(xml),
            "png" => DecodePngExport(data),
            "svg" => DecodeSvgExport(data),
            _ => throw new ArgumentException("The draw.io export format is not allowed.", nameof(expectedFormat))
        };

    public static DrawioExportPayload DecodeEmbeddedMenuExport(string format, string data, string xml)
    {
        if (format is "xml" or "svg")
        {
            return DecodeExport(format, data, xml);
        }

        // Both "png" and "xmlpng" are decoded as PNG and labelled "png" in the payload.
        if (format is not ("png" or "xmlpng"))
        {
            throw new ArgumentException("The embedded draw.io menu export format is not allowed.", nameof(format));
        }

        // A PDF data URI is relabelled as PNG; the PNG signature check still applies.
        if (data?.StartsWith("data:application/pdf;base64,", StringComparison.Ordinal) == true)
        {
            data = "data:image/png;base64," + data["data:application/pdf;base64,".Length..];
        }

        return DecodeExport("png", data, xml);
    }

    public static void ValidateDrawioXml(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new ArgumentException("Draw.io XML is required.", nameof(xml));
        }

        // Size is measured in UTF-8 bytes before parsing, so oversize text is rejected without
        // building a document; LoadXml bounds characters again while reading.
        if (Encoding.UTF8.GetByteCount(xml) > 10485760)
        {
            throw new ArgumentException(
                $"Draw.io XML cannot exceed {10485760} bytes.",
                nameof(xml));
        }

        var document = LoadXml(xml, 10485760L, "Draw.io XML is malformed.");
        var root = document.Root ?? throw new ArgumentException("Draw.io XML has no root element.", nameof(xml));
        // Names match by local name only, ignoring namespaces. An mxfile root needs at least one
        // direct diagram child, so an empty <mxfile/> fails; an mxGraphModel root is accepted
        // without checking its children.
        var root_name_is_valid = string.Equals(root.Name.LocalName, "mxfile", StringComparison.Ordinal)
            ? root.Elements().Any(element => element.Name.LocalName == "diagram")
            : false;
        var isGraphModel = string.Equals(root.Name.LocalName, "mxGraphModel", StringComparison.Ordinal);

        if (!root_name_is_valid && !isGraphModel)
        {
            throw new ArgumentException(
                "The XML root must be mxfile with a diagram or mxGraphModel.",
                nameof(xml));
        }
    }

    private static DrawioExportPayload DecodeXmlExport(string? xml)
    {
        // A null xml becomes empty so validation throws ArgumentException; past that call xml is
        // known to be non-null.
        ValidateDrawioXml(xml ?? string.Empty);
        return new DrawioExportPayload("xml", StrictUtf8.GetBytes(xml!));
    }

    private static DrawioExportPayload DecodePngExport(string? data)
    {
        var bytes = DecodeDataUri(data, "data:image/png;base64,");
        if (!bytes.AsSpan().StartsWith(PngSignature))
        {
            throw new ArgumentException("The draw.io PNG export has an invalid signature.", nameof(data));
        }

        return new DrawioExportPayload("png", bytes);
    }

    private static DrawioExportPayload DecodeSvgExport(string? data)
    {
        var bytes = DecodeDataUri(data, "data:image/svg+xml;base64,");
        string svg;
        try
        {
            svg = StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new ArgumentException("The draw.io SVG export must be valid UTF-8.", nameof(data), exception);
        }

        var document = LoadXml(svg, MaxRenderedExportBytes, "The draw.io SVG export is malformed.");
        var svg_root_is_valid = string.Equals(document.Root?.Name.LocalName, "svg", StringComparison.Ordinal);
        // Every element is scanned. Any of these rejects the export: a banned element name in any
        // letter case, an attribute whose local name starts with "on" such as onload, or an
        // attribute value that opens a script scheme.
        var has_script = document.Descendants().Any(element =>
            element.Name.LocalName.ToLowerInvariant() is "script" or "iframe" or "object" or "embed"
            || element.Attributes().Any(attribute =>
                attribute.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                || IsScriptableLink(attribute.Value)));
        if (!svg_root_is_valid || has_script)
        {
            throw new ArgumentException("The draw.io SVG export is not allowed.", nameof(data));
        }

        // The decoded bytes are returned as received, not a reserialised document.
        return new DrawioExportPayload("svg", bytes);
    }

    // Browsers drop white space and control characters inside a URL's scheme before they read it.
    private static bool IsScriptableLink(string value)
    {
        // Eleven characters is the length of "javascript:", enough for both schemes; for example "
        // java\tscript:x" collapses to "javascript:" and matches.
        var scheme = new string(value.Where(character => !char.IsWhiteSpace(character) && !char.IsControl(character)).Take(11).ToArray());
        return scheme.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
            || scheme.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase);
    }

    private static byte[] DecodeDataUri(string? data, string prefix)
    {
        // The prefix match is ordinal and case-sensitive, so the media type must appear exactly as
        // given.
        if (string.IsNullOrEmpty(data) || !data.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new ArgumentException("The draw.io export data URI is invalid.", nameof(data));
        }

        var encoded = data.AsSpan(prefix.Length);
        // Base64 length for n bytes is ceil(n/3)*4; with the limit of 52428800 this gives
        // 17476267*4 = 69905068 characters. It is checked before the string copy and decode, so
        // oversized input is refused early.
        var maximumEncodedCharacters = ((long)MaxRenderedExportBytes + 2) / 3 * 4;
        if (encoded.Length == 0 || encoded.Length > maximumEncodedCharacters)
            throw new ArgumentException("The draw.io export exceeds the safe size limit.", nameof(data));
        try
        {
            var bytes = Convert.FromBase64String(encoded.ToString());
            // The character bound alone would admit 17476267*3 = 52428801 bytes, one past the
            // limit, so the decoded length is checked too. This ArgumentException is not caught by
            // the FormatException handler below.
            if (bytes.Length > MaxRenderedExportBytes)
            {
                throw new ArgumentException("The draw.io export exceeds the safe size limit.", nameof(data));
            }

            return bytes;
        }
        catch (FormatException exception)
        {
            throw new ArgumentException("The draw.io export is not valid base64.", nameof(data), exception);
        }
    }

    /// <summary>
    /// Parses with DTDs prohibited and no resolver, so a DOCTYPE fails instead of pulling in
    /// entities or external resources; maxCharacters bounds the document size.
    /// </summary>
    private static XDocument LoadXml(string xml, long maxCharacters, string error)
    {
        try
        {
            using var text_reader = new StringReader(xml);
            using var xml_reader = XmlReader.Create(text_reader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = maxCharacters,
                MaxCharactersFromEntities = 0
            });
            return XDocument.Load(xml_reader, LoadOptions.None);
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException)
        {
            throw new ArgumentException(error, nameof(xml), exception);
        }
    }
}
