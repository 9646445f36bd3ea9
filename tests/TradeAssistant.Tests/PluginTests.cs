/*
 * Drives the plugin's table transforms and its order and reconciliation entry points with rows
 * built from alternating key/value strings, and checks the transforms' output as pipe-joined field
 * values in row order. The static constructor runs before any test, so the settings path is
 * already in the environment when the tests start. The reconciliation test inserts its own
 * reconciliation record, runs the plugin against that id and deletes the record in a finally
 * block, so each run starts from the same state.
 */
using MySql.Data.MySqlClient;
using Plugin;
using Xunit;

namespace TradeAssistant.Tests;

// SyncPlugin (Plugin) over the stand-in host of stubs/SyncHost. Settings: $SYNC_HOST_SETTINGS (exported by
// .ci/plugin-db.sh), else examples/PluginHost/sync.settings above the test folder. SQL Server cannot run here, so the
// order and reconciliation reach their failure branches; the reconciliation writes to MariaDB from .ci/plugin-db.sh.
public class PluginTests
{
    /// <summary>
    /// A non-empty SYNC_HOST_SETTINGS is left as it is. Otherwise the loop walks from the test
    /// binary folder up through each parent and stores the first sync.settings it finds. If none is
    /// found, the variable stays unset.
    /// </summary>
    static PluginTests()
    {
        if (Environment.GetEnvironmentVariable("SYNC_HOST_SETTINGS") is { Length: > 0 }) return;
        // The loop ends at the filesystem root, where Parent is null.
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string path = Path.Combine(dir.FullName, "examples", "PluginHost", "sync.settings");
            if (File.Exists(path)) { Environment.SetEnvironmentVariable("SYNC_HOST_SETTINGS", path); return; }
        }
    }

    /// <summary>
    /// xUnit creates a new class instance for each test, so no plugin state carries from one test
    /// to the next.
    /// </summary>
    readonly SyncPlugin plugin = new();

    /// <summary>
    /// Keys sit at even positions with their values after them. An odd count throws
    /// IndexOutOfRangeException when it reads the value for the last key.
    /// </summary>
    static AssDataRow Row(params string[] kv)
    {
        var row = new AssDataRow();
        for (int i = 0; i < kv.Length; i += 2) row.Add(kv[i], kv[i + 1]);
        return row;
    }

    static TableData Table(params AssDataRow[] rows)
    {
        var td = new TableData();
        foreach (var row in rows) td.AddRow(row);
        return td;
    }

    // Each expected row is its fields' values for keys, joined with '|'.
    static void AssertRows(TableData td, string[] keys, params string[] expected) =>
        Assert.Equal(expected, td.rows.Select(r => string.Join("|", keys.Select(k => r[k]))));

    [Fact]
    public void Unit_rows_base_then_filled_extra_units()
    {
        // The key spellings differ in case between the two rows. P2's empty Unit2 and UnitRate1
        // give no row, so its Unit3 becomes order 2 with UnitRate2 (25) as its rate.
        var td = plugin.xw_ptypeunit_SP(Table(
            Row("typeid", "P1", "Unit1", "pc", "Unit2", "box", "UnitRate1", "12", "unit3", "carton", "unitrate2", "144"),
            Row("TYPEID", "P2", "unit1", "kg", "unit2", "", "unitrate1", "", "Unit3", "bag", "UnitRate2", "25")), new CfgTable());
        AssertRows(td, ["PTypeId", "Unit1", "URate", "IsBase", "Ordid"],
            "P1|pc|1.0|1|1", "P1|box|12|0|2", "P1|carton|144|0|3",
            "P2|kg|1.0|1|1", "P2|bag|25|0|2");
    }

    [Fact]
    public void Price_rows_one_per_tier_with_numeric_unit()
    {
        var product = Row("typeId", "P1", "Unit", "01", "RetailPrice", "10", "PrePrice1", "9", "PrePrice2", "8",
            "PrePrice3", "7", "PrePrice4", "6", "Vipprice", "5");
        // Each of the six price fields becomes one tier row. Unit "01" comes out as UnitID 1, and
        // Vipprice maps to tier 0018.
        AssertRows(plugin.xw_p_ptypeprice_SP(Table(product), new CfgTable()), ["PTypeId", "UnitID", "PRTypeId", "Price"],
            "P1|1|0001|10", "P1|1|0002|9", "P1|1|0003|8", "P1|1|0004|7", "P1|1|0005|6", "P1|1|0018|5");
        // A non-numeric Unit such as "box" must raise FormatException rather than be skipped.
        Assert.Throws<FormatException>(() => plugin.xw_p_ptypeprice_SP(Table(Row("typeId", "P2", "Unit", "box")), new CfgTable()));
    }

    [Fact]
    public void Customer_price_tier_is_000_and_PriceMode_plus_1()
    {
        var td = plugin.xw_p_ptypebprice_SP(Table(
            Row("typeId", "C1", "PriceMode", "0"), Row("typeId", "C2", "PriceMode", "4"), Row("typeId", "C3", "PriceMode", "9")), new CfgTable());
        // The tier is "000" followed by PriceMode + 1, not a padded width: 0 → 0001, 4 → 0005, 9 →
        // 00010.
        AssertRows(td, ["BTypeId", "PRTypeId"], "C1|0001", "C2|0005", "C3|00010");
    }

    [Fact]
    public void Order_without_ERP_returns_failure_code()
    {
        var cfg = new CfgOrder
        {
            orderPlugin = "test",
            orderColumns = { new() { source = "order_serial", target = "@Billcode", valueType = "varchar" } },
            orderContentColumns = { new() { source = "BillID", target = "@BillID", valueType = "int" },
                new() { source = "merchant_code", target = "@PUserCode", valueType = "varchar" } },
        };
        var lines = new List<AssDataRow> { Row("merchant_code", "P1") };
        Assert.Equal(-3, plugin.OrderSP(Row("order_serial", "T-1"), lines, cfg)); // read-back of the new BillID found nothing
        Assert.Equal(0, plugin.OrderHH(Row("order_serial", "T-1"), lines, cfg));  // its own connection threw
    }

    [Fact]
    public void Reconciliation_without_ERP_sets_status_0_and_copies_nothing()
    {
        // The same parameter list serves both total configurations.
        var totals = new List<CfgProcParameter> { new() { source = "dTotal", target = "@dTotal" } };
        var cfg = new CfgRecon
        {
            cfgReconParameters = { new() { source = "begin_date", target = "@BeginDate", defaultValue = "2024-01-01" } },
            cfgReconColumns = { new() { source = "BRec", target = "customer_id" }, new() { source = "Total", target = "amount" } },
            cfgReconTotalParameters = totals,
            cfgReconTotalPrcoParameters = totals,
        };
        // The connection stays open for the whole test because the Scalar helper reuses it.
        using var web = new MySqlConnection(SysConfig.GetInstance().TargetConnString);
        web.Open();
        // The record starts at status 1, so a reset to 0 by the plugin can be seen.
        var insert = new MySqlCommand("INSERT INTO reconciliation (query_status) VALUES (1)", web);
        insert.ExecuteNonQuery();
        // This is the auto-increment id of the insert, which the plugin receives as the row's id
        // field.
        long id = insert.LastInsertedId;
        // Appends the id to the SQL text, so every query passed here must end with a comparison
        // waiting for it.
        object Scalar(string sql) => new MySqlCommand(sql + id, web).ExecuteScalar();
        try
        {
            plugin.ReconciliationSP(Row("id", id.ToString()), cfg);
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT query_status FROM reconciliation WHERE id=")));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM x_reconciliation_content WHERE reconciliation_id=")));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM x_reconciliation_total WHERE reconciliation_id=")));
        }
        finally { Scalar("DELETE FROM reconciliation WHERE id="); }
    }
}
