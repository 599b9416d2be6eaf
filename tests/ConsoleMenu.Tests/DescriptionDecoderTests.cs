/*
 * Checks that DescriptionDecoder.TryDecode turns a Base64 description holding a JSON object into
 * its tool fields, and returns null for any other text. The Encode helper keeps each input
 * readable as plain JSON.
 */
using System.Text;
using ConsoleMenu.Models;

namespace ConsoleMenu.Tests;

public class DescriptionDecoderTests
{
    [Fact]
    public void EncodedDescriptionGivesItsToolFields()
    {
        string json = "{\"ToolId\":\"TOOL-7\",\"MenuType\":2,\"ToolMetadata\":\"{\\\"Run\\\":true}\"}";

        // The trailing CRLF is expected not to stop decoding.
        DecodedDescription? decoded = DescriptionDecoder.TryDecode(Encode(json) + "\r\n");

        Assert.NotNull(decoded);
        Assert.Equal("TOOL-7", decoded.ToolId);
        Assert.Equal(2, (int?)decoded.MenuType);
        // ToolMetadata comes back as the inner JSON text with its escapes removed, while RawJson
        // equals the whole decoded string unchanged.
        Assert.Equal("{\"Run\":true}", decoded.ToolMetadata);
        Assert.Equal(json, decoded.RawJson);
        // PrettyJson is expected to be reformatted over several lines, so it must contain the
        // platform newline.
        Assert.Contains(Environment.NewLine, decoded.PrettyJson);
    }

    [Fact]
    public void AnythingButBase64JsonObjectGivesNull()
    {
        string[] descriptions =
        [
            "   ",
            "e30=",                                                      // "{}", under eight characters
            "Opens the device in remote tools",                         // letters and spaces
            "QQ==QQ==",                                                  // padding in the middle
            Convert.ToBase64String([0x7B, 0xC3, 0x28, 0x7D, 0x20, 0x20]), // invalid UTF-8
            Encode("[1,2,3]"),
            Encode("{not json}"),
        ];

        Assert.All(descriptions, d => Assert.Null(DescriptionDecoder.TryDecode(d)));
        // Null is checked on its own because the array holds non-nullable strings.
        Assert.Null(DescriptionDecoder.TryDecode(null));
    }

    [Fact]
    public void MenuTypeThatIsNotAWholeNumberIsLeftOut()
    {
        // Each field is read on its own: a fractional MenuType gives null and a numeric
        // ToolMetadata gives an empty string, while ToolId is still read.
        DecodedDescription? decoded = DescriptionDecoder.TryDecode(Encode("{\"ToolId\":\"T\",\"MenuType\":2.5,\"ToolMetadata\":5}"));

        Assert.NotNull(decoded);
        Assert.Null(decoded.MenuType);
        Assert.Equal("T", decoded.ToolId);
        Assert.Equal(string.Empty, decoded.ToolMetadata);
    }

    private static string Encode(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
}
