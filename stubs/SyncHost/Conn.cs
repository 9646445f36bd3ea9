// Stand-in for the outside sync tool's host types, written from the plug-in's calls (Plugin/src/SyncPlugin.cs):
// the source (ERP, SQL Server) and target (web database, MySQL) connections. A failed command is logged and
// answered as the plug-in checks for it: sqlStatus=false with no rows, no output values, false.
using System.Data;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace TradeAssistant;

public class SyncProc
{
    static SyncProc? instance;
    public SourceConn sourceConn;
    public TargetConn targetConn;

    public static SyncProc GetInstance()
    {
        if (instance != null) return instance;
        SysConfig cfg = SysConfig.GetInstance();
        return instance = new SyncProc { sourceConn = new SourceConn(cfg.SourceConnString), targetConn = new TargetConn(cfg.TargetConnString) };
    }
}

public class SqlStoredProcedureCcommand
{
    public SqlCommand sqlCmd;
    public Dictionary<string, object> cmdOutPut = new();
    public SqlStoredProcedureCcommand(string procName) => sqlCmd = new SqlCommand(procName) { CommandType = CommandType.StoredProcedure };
}

public class SourceConn
{
    readonly string connString;
    public SourceConn(string connString) => this.connString = connString;

    public TableData ExecSqlCommand(SqlCommand cmd)
    {
        var td = new TableData();
        try
        {
            using var conn = new SqlConnection(connString);
            conn.Open();
            cmd.Connection = conn;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var row = new AssDataRow();
                for (int i = 0; i < reader.FieldCount; i++) row.Add(reader.GetName(i), Convert.ToString(reader.GetValue(i)));
                td.AddRow(row);
            }
        }
        catch (Exception e)
        {
            LogAssist.WriteError("SQL command failed: " + Tools.GenSqlQuery(cmd));
            LogAssist.WriteException(e);
            td.rows.Clear();
            td.sqlStatus = false;
        }
        return td;
    }

    public bool ExecSql(string sql)
    {
        using var cmd = new SqlCommand(sql);
        return ExecSqlCommand(cmd).sqlStatus;
    }

    public void ExecSqlStoredProcedureCmd(ref SqlStoredProcedureCcommand ssp)
    {
        try
        {
            using var conn = new SqlConnection(connString);
            conn.Open();
            ssp.sqlCmd.Connection = conn;
            ssp.sqlCmd.ExecuteNonQuery();
            foreach (SqlParameter p in ssp.sqlCmd.Parameters)
                if (p.Direction is ParameterDirection.Output or ParameterDirection.InputOutput) ssp.cmdOutPut[p.ParameterName] = p.Value;
        }
        catch (Exception e)
        {
            LogAssist.WriteError("Stored procedure failed: " + Tools.GenSqlQuery(ssp.sqlCmd));
            LogAssist.WriteException(e);
            ssp.cmdOutPut.Clear();
        }
    }
}

public class TargetConn
{
    readonly string connString;
    public TargetConn(string connString) => this.connString = connString;

    /// <summary>Runs the commands in one transaction; false (rolled back) when any fails.</summary>
    public bool ExecMysqlCommands(List<MySqlCommand> cmds)
    {
        try
        {
            using var conn = new MySqlConnection(connString);
            conn.Open();
            using var tx = conn.BeginTransaction();
            foreach (MySqlCommand cmd in cmds)
            {
                cmd.Connection = conn;
                cmd.Transaction = tx;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return true;
        }
        catch (Exception e)
        {
            LogAssist.WriteError("MySQL commands failed");
            LogAssist.WriteException(e);
            return false;
        }
    }
}
