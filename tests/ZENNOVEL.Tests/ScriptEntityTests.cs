/*
 * Tests ScriptEntity on its own, without a server. Gid is derived from lid, script and flags,
 * Description names the set flags, and SetResult stores the table as gzipped XML named after the
 * Gid and sets RowsCount.
 */
using System.Data;
using System.IO.Compression;
using Core.Enums;
using ZENNOVEL.v1.Collections.IntegrationFramework.Entities;

namespace ZENNOVEL.Tests;

public class ScriptEntityTests
{
    private static ScriptEntity Entity(string lid, string script, GatewayFlags flags) =>
        new() { Lid = lid, Script = script, ScriptFlags = flags };

    [Fact]
    public void Gid_IsTheSameForTheSameValues_AndChangesWithEach()
    {
        // Changing any one of lid, script or flags is expected to change the Gid, so the same
        // script for another lid or gateway gets its own Gid.
        var gid = Entity("LID-000000000000000001", "select 1", GatewayFlags.OnyxGateway).Gid;

        Assert.Equal(gid, Entity("LID-000000000000000001", "select 1", GatewayFlags.OnyxGateway).Gid);
        Assert.NotEqual(gid, Entity("LID-000000000000000002", "select 1", GatewayFlags.OnyxGateway).Gid);
        Assert.NotEqual(gid, Entity("LID-000000000000000001", "select 2", GatewayFlags.OnyxGateway).Gid);
        Assert.NotEqual(gid, Entity("LID-000000000000000001", "select 1", GatewayFlags.NONE).Gid);
    }

    [Fact]
    public void Description_NamesTheSetFlags()
    {
        Assert.Equal("OnyxGateway", Entity("LID-000000000000000001", "select 1", GatewayFlags.OnyxGateway).Description);
        // NONE sets no bit, so the expected text is empty rather than "NONE".
        Assert.Equal("", Entity("LID-000000000000000001", "select 1", GatewayFlags.NONE).Description);
    }

    [Fact]
    public void SetResult_CountsTheRows_AndTheBytesDecodeToTheSameRows()
    {
        var table = new DataTable();
        table.Columns.Add("Code", typeof(string));
        table.Columns.Add("Quantity", typeof(int));
        table.Rows.Add("A1", 3);
        table.Rows.Add("B2", 5);
        var entity = Entity("LID-000000000000000001", "select 1", GatewayFlags.OnyxGateway);

        entity.SetResult(table);

        Assert.Equal(2, entity.RowsCount);
        var decoded = new DataTable();
        // Result is gzip data. Decompressing it and reading the XML gives back typed columns,
        // which is why the (int) cast below works, and the table name equals the Gid.
        using (var gzip = new GZipStream(new MemoryStream(entity.Result), CompressionMode.Decompress))
            decoded.ReadXml(gzip);
        Assert.Equal(entity.Gid, decoded.TableName);
        Assert.Equal([("A1", 3), ("B2", 5)], decoded.Rows.Cast<DataRow>().Select(r => ((string)r["Code"], (int)r["Quantity"])));
    }
}
