// Stand-in for the outside sync tool's host types, written from the plug-in's calls (Plugin/src/SyncPlugin.cs):
// rows and tables; every value is a string, keys are case-insensitive.
namespace TradeAssistant;

public class AssDataRow
{
    readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
    public void Add(string key, string value) => values.Add(key, value);
    public bool HasKey(string key) => values.ContainsKey(key);
    public string this[string key] => values[key];
}

public class TableData
{
    public List<AssDataRow> rows = new();
    public bool sqlStatus = true;
    public void AddRow(AssDataRow row) => rows.Add(row);
}
