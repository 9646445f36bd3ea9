// Stand-in for the outside sync tool's host types, written from the plug-in's calls (Plugin/src/SyncPlugin.cs):
// logging (to standard error) and SQL helpers.
using System.Data;
using System.Data.SqlClient;

namespace TradeAssistant;

public static class LogAssist
{
    public static void WriteError(string message) => Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ERROR {message}");
    public static void WriteException(Exception e) => Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} EXCEPTION {e.GetType().Name}: {e.Message}");
}

public static class Tools
{
    /// <summary>A SqlDbType name in any case ("int", "decimal", "datetime", ...); anything else (e.g. "null") is NVarChar.</summary>
    public static SqlDbType SqlDbTypeMap(string valueType) =>
        Enum.TryParse(valueType, true, out SqlDbType t) && !int.TryParse(valueType, out _) ? t : SqlDbType.NVarChar;

    /// <summary>The command as readable SQL text, for the log.</summary>
    public static string GenSqlQuery(SqlCommand cmd) =>
        (cmd.CommandType == CommandType.StoredProcedure ? "exec " : "") + cmd.CommandText + " " +
        string.Join(", ", cmd.Parameters.Cast<SqlParameter>().Select(p => $"{p.ParameterName}='{p.Value}'"));
}
