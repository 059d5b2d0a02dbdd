using System.Data;
using System.IO.Compression;

namespace Core.DB.Extensions;

public static class DataTableExtensions
{
    /// <summary>
    /// The table with its schema as XML, gzipped when compress is true
    /// </summary>
    public static async Task<byte[]> ToBytes(this DataTable table, bool compress)
    {
        using var xml = new MemoryStream();
        // WriteSchema lets a reader rebuild the column types.
        table.WriteXml(xml, XmlWriteMode.WriteSchema);
        if (!compress)
            return xml.ToArray();

        using var zipped = new MemoryStream();
        // The GZipStream must be disposed before ToArray, or the final block is missing.
        await using (var gzip = new GZipStream(zipped, CompressionLevel.Optimal))
            await gzip.WriteAsync(xml.ToArray());

        return zipped.ToArray();
    }
}
