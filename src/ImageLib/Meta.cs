namespace CALTADEX.ImageLib;

/// <summary>
/// The remeta body: the TIFF file to rewrite, and the metadata entries (tag id to text) to set on
/// each of its pages.
/// </summary>
public record RewriteMetadataInstruction(string path, Dictionary<string, string> metadata);

public static class Meta
{
    /// <summary>
    /// Reads the file, sets the entries on every page and writes it back in place.
    /// </summary>
    public static async Task Rewrite(RewriteMetadataInstruction instruction)
    {
        var image = await TIFF.IO.read(instruction.path);
        foreach (var page in image.page)
            foreach (var entry in instruction.metadata)
                page.metadata[entry.Key] = entry.Value;
        await TIFF.IO.write(image, instruction.path);
    }
}
