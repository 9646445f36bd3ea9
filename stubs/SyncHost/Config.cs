// Stand-in for the outside sync tool's host types, written from the plug-in's calls (Plugin/src/SyncPlugin.cs):
// settings and job configuration.
namespace TradeAssistant;

public class SysConfig
{
    static SysConfig? instance;
    public string SourceConnString = "", TargetConnString = "";

    /// <summary>Reads key=value lines from $SYNC_HOST_SETTINGS, else sync.settings beside the program.</summary>
    public static SysConfig GetInstance()
    {
        if (instance != null) return instance;
        string path = Environment.GetEnvironmentVariable("SYNC_HOST_SETTINGS") is { Length: > 0 } p ? p
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sync.settings");
        var cfg = new SysConfig();
        foreach (string line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (line.StartsWith("#") || eq < 0) continue;
            string key = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
            if (key == "SourceConnString") cfg.SourceConnString = value;
            else if (key == "TargetConnString") cfg.TargetConnString = value;
        }
        return instance = cfg;
    }
}

public class CfgTable { }

public class CfgOrder
{
    public List<CfgOrderColumn> orderColumns = new(), orderContentColumns = new();
    public string orderPlugin = "";
}

public class CfgOrderColumn
{
    public string source = "", target = "", defaultValue = "", valueType = "";
}

public class CfgRecon
{
    public List<CfgProcParameter> cfgReconParameters = new(), cfgReconTotalParameters = new(), cfgReconTotalPrcoParameters = new();
    public List<CfgProcColumn> cfgReconColumns = new();
}

public class CfgProcParameter
{
    public string source = "", target = "", defaultValue = "";
}

public class CfgProcColumn
{
    public string source = "", target = "";
}
