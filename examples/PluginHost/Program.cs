// Does the sync tool's part for SyncPlugin: config, rows through the table hooks, one order and one reconciliation.
// Settings: sync.settings beside the program or $SYNC_HOST_SETTINGS; the web database comes from .ci/plugin-db.sh.
using MySql.Data.MySqlClient;
using Plugin;
using TradeAssistant;

// Runs a SyncPlugin through its table hooks, one order and one reconciliation, and prints what
// each returns. Two product rows go to the unit and price hooks, and two customer rows go to the
// customer price hook, each with an empty CfgTable. The order hook gets a header row, one line row
// and a column mapping. The reconciliation needs a row that already exists in the web database, so
// one is inserted first, its id is passed in, and its query_status is read back afterwards.
var plugin = new SyncPlugin();

// The second product leaves Unit2 and UnitRate1 empty, so the hooks see both a two-unit product
// and a one-unit product.
var products = Table(
    Row("typeId", "00001", "Unit1", "pc", "Unit2", "box", "UnitRate1", "12", "unit3", "", "unitrate2", "",
        "Unit", "01", "RetailPrice", "9.90", "PrePrice1", "9.50", "PrePrice2", "9.00", "PrePrice3", "8.50", "PrePrice4", "8.00", "Vipprice", "8.80"),
    Row("typeId", "00002", "Unit1", "kg", "Unit2", "", "UnitRate1", "", "unit3", "", "unitrate2", "",
        "Unit", "2", "RetailPrice", "3.20", "PrePrice1", "3.10", "PrePrice2", "3.00", "PrePrice3", "2.90", "PrePrice4", "2.80", "Vipprice", "2.95"));
Show("xw_ptypeunit_SP", plugin.xw_ptypeunit_SP(products, new CfgTable()), "PTypeId", "Unit1", "URate", "IsBase", "Ordid");
Show("xw_p_ptypeprice_SP", plugin.xw_p_ptypeprice_SP(products, new CfgTable()), "PTypeId", "UnitID", "PRTypeId", "Price");
var customers = Table(Row("typeId", "C0001", "PriceMode", "0"), Row("typeId", "C0002", "PriceMode", "9"));
Show("xw_p_ptypebprice_SP", plugin.xw_p_ptypebprice_SP(customers, new CfgTable()), "BTypeId", "PRTypeId");

var cfgOrder = new CfgOrder
{
    orderPlugin = "OrderSP",
    orderColumns = { Col("order_serial", "@Billcode", "varchar"), Col("order_date", "@BillDate", "datetime") },
    orderContentColumns = { Col("BillID", "@BillID", "int"), Col("Ord", "@Ord", "int"), Col("merchant_code", "@PUserCode", "varchar"), Col("qty", "@Qty", "decimal") },
};
int billId = plugin.OrderSP(Row("order_serial", "W20240501001", "order_date", "2024-05-01"), [Row("merchant_code", "P001", "qty", "2")], cfgOrder);
Console.WriteLine($"OrderSP returned {billId}");

// Both total parameter properties get this one list instance, so a change made through either
// property is seen by the other.
var totals = new List<CfgProcParameter> { Par("end_date", "@EndDate", "2024-12-31"), Par("dTotal", "@dTotal", "") };
var cfgRecon = new CfgRecon
{
    cfgReconParameters = { Par("begin_date", "@BeginDate", "2024-01-01"), Par("end_date", "@EndDate", "2024-12-31") },
    cfgReconColumns = { new() { source = "BRec", target = "customer_id" }, new() { source = "Date", target = "bill_date" },
        new() { source = "BillCode", target = "bill_code" }, new() { source = "Total", target = "amount" } },
    cfgReconTotalParameters = totals,
    cfgReconTotalPrcoParameters = totals,
};
using var web = new MySqlConnection(SysConfig.GetInstance().TargetConnString);
web.Open();
var insert = new MySqlCommand("INSERT INTO reconciliation (query_status) VALUES (1)", web);
insert.ExecuteNonQuery();
// LastInsertedId is the auto-increment id of the row just inserted, and the row handed to
// ReconciliationSP carries it as "id".
string reconId = insert.LastInsertedId.ToString();
plugin.ReconciliationSP(Row("id", reconId, "query_status", "1"), cfgRecon);
// The value is read after the call, so the printed line shows whether the hook moved query_status
// away from 1.
var status = new MySqlCommand("SELECT query_status FROM reconciliation WHERE id=" + reconId, web).ExecuteScalar();
Console.WriteLine($"ReconciliationSP: reconciliation {reconId} query_status 1 -> {status}");

// Arguments alternate key and value. An odd count throws IndexOutOfRangeException at the last key,
// and repeating a key in any letter case makes Add throw.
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
static CfgOrderColumn Col(string source, string target, string valueType) => new() { source = source, target = target, valueType = valueType };
static CfgProcParameter Par(string source, string target, string defaultValue) => new() { source = source, target = target, defaultValue = defaultValue };
// row[k] throws KeyNotFoundException when a returned row lacks a listed key, though the keys may
// differ in case.
static void Show(string hook, TableData td, params string[] keys)
{
    Console.WriteLine(hook);
    foreach (AssDataRow row in td.rows) Console.WriteLine("  " + string.Join("  ", keys.Select(k => $"{k}={row[k]}")));
}
