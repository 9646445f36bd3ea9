/*
 * Moves data between a SQL Server source and a MySQL target. The xw_* methods fan each input row
 * out into new rows: one to three unit rows, six price rows, or one customer price row. The order
 * methods call a header procedure and then line procedures, and return the new bill id or a status
 * code. The SP and QF order methods first check for a duplicate Billcode and then look the new id
 * up by that code, while OrderHH takes the id from the header's return value and sends all lines
 * in one call. The reconciliation methods run a statement procedure, queue one MySQL insert per
 * result row and run a totals procedure, then write the totals before the lines and finish by
 * setting query_status through SetReconciliationStatus. Connections come from the SyncProc
 * singleton, except in OrderHH, which opens its own from the SysConfig connection string.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

using TradeAssistant;
using MySql.Data.MySqlClient;

namespace Plugin
{
    /// <summary>
    /// Plug-in entry points for the sync tool. The table methods (xw_*) turn source rows into
    /// import rows, the Order* methods write orders into the ERP through stored procedures, and the
    /// Reconciliation* methods copy account statements and totals to the web database. The suffixes
    /// HH, SP and QF mark separate variants of the same step.
    /// </summary>
    public class SyncPlugin
    {
        /// <summary>
        /// Holds the configuration object taken at construction. Only OrderHH reads it, for the
        /// connection string of the SqlConnection that method opens itself. Every other method gets
        /// its connections from the SyncProc singleton.
        /// </summary>
        private SysConfig sysCfg;
        public SyncPlugin()
        {
            // The configuration is looked up once, here, so OrderHH always reads the object
            // GetInstance returned when this plugin was created.
            sysCfg = SysConfig.GetInstance();
        }

        /// <summary>
        /// Pass-through table hook that returns the input rows unchanged.
        /// </summary>
        public TableData test(TableData td, CfgTable cfgTable)
        {
            // The same TableData reference goes back to the caller, so a later change to the
            // returned rows is also a change to the input.
            return td;
        }

        /// <summary>
        /// 参数化查询，返回第一行
        /// </summary>
        private AssDataRow QueryOneRow(SourceConn conn, string sql, string paramName, string paramValue)
        {
            // The SQL text is fixed by the caller and only the one key goes in as a parameter.
            // Every shown caller passes a single-column equality query on Billcode or UserCode.
            SqlCommand cmd = new SqlCommand(sql);
            cmd.CommandType = System.Data.CommandType.Text;
            // A null key is sent as DBNull because AddWithValue with a plain null leaves the
            // parameter without a value, which SQL Server rejects as a parameter that was not
            // supplied.
            cmd.Parameters.AddWithValue(paramName, (object)paramValue ?? DBNull.Value);
            // The command is created without a connection and handed to the source wrapper to run.
            // The checks below cover a result that is null or has no row list.
            TableData data = conn.ExecSqlCommand(cmd);
            if (data != null && data.rows != null)
            {
                foreach (AssDataRow row in data.rows)
                {
                    // Returning inside the loop keeps only the first row. Callers that want a
                    // particular match sort the query, as the BillID lookups do with order by
                    // BillID desc to get the highest id.
                    return row;
                }
            }
            // A lookup that finds nothing gives an empty row instead of null, so callers test
            // HasKey on it. For example, an order_serial not yet in OrderIndex makes
            // HasKey("Billcode") false, and the order goes ahead.
            return new AssDataRow();
        }

        /// <summary>
        /// 参数化查询往来单位档案
        /// </summary>
        private TableData QueryBtypeByRecs(SourceConn conn, List<string> recs)
        {
            // Rows from every batch are appended to this one table, so the caller sees a single
            // result whatever the number of keys.
            TableData result = new TableData();
            // Duplicates are removed first, so each Rec uses only one parameter slot. The order of
            // the set is not kept, which is harmless because the result is looked up by Rec, not
            // by position.
            List<string> distinctRecs = new List<string>(new HashSet<string>(recs));
            // SQL Server allows about 2100 parameters per command, so keys go in groups of 1000.
            // For example, 2500 distinct keys make three queries of 1000, 1000 and 500.
            const int batchSize = 1000;
            // start moves by whole batches. With 1500 distinct keys it takes the values 0 and
            // 1000, and the loop ends when it reaches 2000.
            for (int start = 0; start < distinctRecs.Count; start += batchSize)
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = System.Data.CommandType.Text;
                List<string> names = new List<string>();
                // The inner bound stops at the end of the list or of the batch, whichever comes
                // first, so only the last batch can be short. With 1500 keys, the second batch
                // holds indexes 1000 to 1499 as @Rec0 to @Rec499.
                for (int i = start; i < distinctRecs.Count && i < start + batchSize; i++)
                {
                    // Parameter names start again at @Rec0 in each batch, because every batch is a
                    // new command.
                    string name = "@Rec" + (i - start);
                    names.Add(name);
                    cmd.Parameters.AddWithValue(name, (object)distinctRecs[i] ?? DBNull.Value);
                }
                // Only generated parameter names are joined into the IN list. The key values
                // themselves always travel as parameters.
                cmd.CommandText = "select Rec,typeid from btype where Rec in (" + string.Join(",", names.ToArray()) + ")";
                // Each batch runs as its own query. A batch whose result is null or has no rows
                // adds nothing, and the next batch still runs.
                TableData data = conn.ExecSqlCommand(cmd);
                if (data != null && data.rows != null)
                {
                    foreach (AssDataRow row in data.rows)
                    {
                        result.AddRow(row);
                    }
                }
            }
            // An empty key list skips the loop and returns an empty table. The shown callers only
            // call this after collecting at least one BRec.
            return result;
        }

        /// <summary>
        /// 设置往来对账同步状态
        /// </summary>
        private void SetReconciliationStatus(TargetConn targetHandler, int status, string reconId)
        {
            // The status goes to the target MySQL database, into the reconciliation row whose id
            // is given. The callers pass 0 after the totals and lines were written and -3 after a
            // failed write.
            MySqlCommand cmd = new MySqlCommand("UPDATE `reconciliation` set query_status=@query_status where id=@id");
            cmd.Parameters.AddWithValue("@query_status", status);
            cmd.Parameters.AddWithValue("@id", reconId);
            // The boolean from ExecMysqlCommands is not read here, and this method returns
            // nothing, so the caller gets no result from the status update itself.
            targetHandler.ExecMysqlCommands(new List<MySqlCommand> { cmd });
        }

        /// <summary>
        /// 分销订单处理
        /// </summary>
        public int OrderHH(AssDataRow orderRow, List<AssDataRow> orderContentRows, CfgOrder cfgOrder)
        {
            // This variant opens its own SqlConnection from the configured string and does not use
            // the SyncProc source connection. The using block disposes it on every exit, the early
            // returns and the catch included.
            string connString = sysCfg.SourceConnString;
            using (SqlConnection conn = new SqlConnection(connString))
            {
                try
                {
                    // Open can throw, for example when the server cannot be reached. The exception
                    // lands in the catch below, and the method returns 0.
                    conn.Open();
                    SqlCommand command = conn.CreateCommand();
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    // The header procedure gets one parameter per configured header column, plus
                    // the return value that is added after the loop.
                    command.CommandText = "Z_InsertDlyNdx";

                    List<CfgOrderColumn> orderColumnNames = cfgOrder.orderColumns;

                    // Header columns are matched by source name in the order row, and each
                    // parameter is named by its target. A missing source falls back to
                    // defaultValue, so a column absent from the web order still reaches the
                    // procedure.
                    foreach (CfgOrderColumn columnName in orderColumnNames)
                    {
                        // default
                        string ordValue = "";
                        if (orderRow.HasKey(columnName.source))
                        {
                            ordValue = orderRow[columnName.source];
                        }
                        else
                        {
                            ordValue = columnName.defaultValue;
                        }

                        // AddWithValue with a string lets the provider infer the parameter type,
                        // so every header value goes as text. OrderSP and the retail variants set
                        // the type from valueType instead.
                        command.Parameters.AddWithValue(columnName.target, ordValue);
                    }

                    // The header procedure's return value is the new serial number, and 0 means it
                    // failed. That number is later passed as @vchcode for the lines.
                    command.Parameters.AddWithValue("return", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                    // The return value is only available after ExecuteNonQuery has completed, so
                    // it is read on the next line and not before.
                    command.ExecuteNonQuery();

                    int lsh = Convert.ToInt32(command.Parameters["return"].Value);

                    if (lsh == 0)//失败
                    {
                        LogAssist.WriteError("Z_InsertDlyNdx 写入订单基本信息失败!订单编号" + orderRow["order_serial"]);
                        // When the header fails, no line call is made.
                        return 0;
                    }
                    // A second command object on the same open connection is used, so none of the
                    // header parameters carry over into the line call.
                    SqlCommand c2 = conn.CreateCommand();
                    c2.CommandType = System.Data.CommandType.StoredProcedure;
                    c2.CommandText = "Z_InsertBakdly";
                    //产生订单明细记录
                    List<CfgOrderColumn> orderContentColumnNames = cfgOrder.orderContentColumns;
                    // Each line column becomes a single string holding the values of every line.
                    // Each value gets the separator in front of it, the first one included. For
                    // example, two lines with codes A and B give "ǎǒǜAǎǒǜB", and the procedure
                    // splits this back into lines.
                    foreach (CfgOrderColumn cfgColumn in orderContentColumnNames)
                    {
                        string arrSplit = "ǎǒǜ";
                        string mutilString = "";
                        // length counts the lines seen so far in this column's pass. It restarts
                        // for each column, so every row-number column numbers the lines from 1.
                        int length = 0;
                        // strsqlflag becomes true only when at least one value was joined with the
                        // separator. It selects the explicit VarChar parameter below.
                        bool strsqlflag = false;
                        // The lines are read in list order, and the same order is used for every
                        // column, so the n-th entry of each joined string belongs to the n-th
                        // line.
                        foreach (AssDataRow row in orderContentRows)
                        {
                            length++;
                            // Row-number columns get the 1-based position of the line, so three
                            // lines give "ǎǒǜ1ǎǒǜ2ǎǒǜ3".
                            if (cfgColumn.target.Equals("@szRowId") || cfgColumn.target.Equals("@ColRowNo"))
                            {
                                mutilString = mutilString + arrSplit + length;
                                strsqlflag = true;
                            }
                            else if (cfgColumn.target.Equals("@vchcode"))
                            {
                                // @vchcode is the same for the whole order, so the header serial
                                // is written once and the loop stops after the first line.
                                mutilString = lsh + "";
                                break;
                            }
                            else if (cfgColumn.target.Equals("@vchtype"))
                            {
                                // @vchtype is also taken once, from the first line or from the
                                // column default, and is not joined with the separator.
                                if (row.HasKey(cfgColumn.source))
                                {
                                    mutilString = row[cfgColumn.source];
                                }
                                else
                                {
                                    mutilString = cfgColumn.defaultValue;
                                }
                                break;
                            }
                            else if (row.HasKey(cfgColumn.source))
                            {
                                // Each value is appended exactly as the row holds it. No per-entry
                                // trimming is done; only the whole joined string is trimmed after
                                // the loop.
                                mutilString = mutilString + arrSplit + row[cfgColumn.source];
                                strsqlflag = true;
                            }
                            else
                            {
                                // A line without the source column still adds an entry holding the
                                // default, so every joined string keeps one entry per line and the
                                // positions stay aligned across columns. With two lines and a
                                // default of 0, the result is the separator, 0, the separator, 0.
                                mutilString = mutilString + arrSplit + cfgColumn.defaultValue;
                                strsqlflag = true;
                            }
                        }
                        // Joined columns are typed VarChar explicitly. The single-value columns,
                        // and every column when the order has no lines, go through AddWithValue.
                        // With no lines, the value sent is an empty string.
                        if (strsqlflag)
                        {
                            c2.Parameters.Add(cfgColumn.target, SqlDbType.VarChar);
                            // Trim works on the whole joined string and removes whitespace only at
                            // its two ends, not around each entry.
                            c2.Parameters[cfgColumn.target].Value = mutilString.Trim();
                        }
                        else
                        {
                            c2.Parameters.AddWithValue(cfgColumn.target, mutilString.Trim());
                        }
                        
                    }
                    // The line procedure's return value is read the same way as the header's,
                    // under the name return, on the separate command.
                    c2.Parameters.AddWithValue("return", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                    c2.ExecuteNonQuery();
                    // Only -1 counts as a line failure here. Any other return value, 0 included,
                    // lets the method report success.
                    int lsh2 = Convert.ToInt32(c2.Parameters["return"].Value);
                    // -1 from the line procedure means the lines failed. The method then returns
                    // 0, but the header written earlier is not removed here.
                    if (lsh2 == -1)
                    {
                        return 0;
                    }
                    // On success the caller gets the header serial from Z_InsertDlyNdx, not the
                    // line procedure's return value.
                    return lsh;
                }
                catch(Exception e)
                {
                    // Any exception, from opening the connection to converting a return value, is
                    // logged with the plugin name and returned as 0. That is the same code as a
                    // failed header or failed lines, so the return value alone does not tell these
                    // cases apart.
                    LogAssist.WriteError("同步订单出错!插件" + cfgOrder.orderPlugin);
                    LogAssist.WriteException(e);
                    return 0;
                }
            }
        }


        /// <summary>
        /// 往来对账
        /// </summary>
        public void ReconciliationHH(AssDataRow reconRow, CfgRecon cfgRecon)
        {
            // The statement procedure and the totals procedure run on the source connection. The
            // inserts and the status update go through the target connection.
            SyncProc sp = SyncProc.GetInstance();
            SourceConn sourceHandler = sp.sourceConn;
            TargetConn targetHandler = sp.targetConn;
            try
            {
                SqlCommand command = new SqlCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                // The rows GetWldz returns become lines of x_reconciliation_content for this
                // reconciliation.
                command.CommandText = "GetWldz";

                //处理参数
                List<CfgProcParameter> cfgParameters = cfgRecon.cfgReconParameters;
                // Each procedure parameter takes the reconciliation row's value when that column
                // exists, and otherwise the configured default.
                foreach (CfgProcParameter cfgParameter in cfgParameters)
                {
                    string var = "";
                    if (reconRow.HasKey(cfgParameter.source))
                    {
                        var = reconRow[cfgParameter.source];
                    }
                    else//默认值
                    {
                        var = cfgParameter.defaultValue;
                    }
                    // Every parameter goes as a string through AddWithValue, so the procedure
                    // receives text for each input.
                    command.Parameters.AddWithValue(cfgParameter.target, var );
                }
                //调用存储过程
                List<CfgProcColumn> cfgColumns = cfgRecon.cfgReconColumns;
                // Inserts are only queued in cmds here. None of them runs until the totals row has
                // been written.
                List<MySqlCommand> cmds = new List<MySqlCommand>();
                // The statement runs once for the whole reconciliation, and each returned row
                // becomes at most one insert.
                TableData resultData = sourceHandler.ExecSqlCommand(command);
                foreach (AssDataRow resultRow in resultData.rows)
                {
                    // The column and parameter lists depend only on the configuration, so they are
                    // the same for every result row. Parameters are named after the source column,
                    // while the SQL columns use the target name.
                    string columnNames = "";
                    string paraNames = "";
                    foreach (CfgProcColumn cfgColumn in cfgColumns)
                    {
                        columnNames = columnNames +"`"+ cfgColumn.target + "`,";
                        paraNames = paraNames +"@"+ cfgColumn.source + ",";
                    }
                    columnNames = columnNames + "`reconciliation_id`";
                    paraNames = paraNames + "@reconciliation_id";
                    // For columns mapping source Qty to target qty and source Amt to target
                    // amount, this gives INSERT INTO `x_reconciliation_content`
                    // (`qty`,`amount`,`reconciliation_id`) VALUES (@Qty,@Amt,@reconciliation_id).
                    string sql = string.Format("INSERT INTO `x_reconciliation_content` ({0}) VALUES ({1})", columnNames, paraNames);
                    MySqlCommand cmd = new MySqlCommand();
                    cmd.CommandText = sql;
                    //关联数据（参数）
                    bool flag2 = false;
                    foreach (CfgProcColumn cfgColumn in cfgColumns)
                    {
                        //给存储过程赋值
                        if (resultRow.HasKey(cfgColumn.source))
                        {
                            // If two target columns share one source, they also share one
                            // parameter, so that parameter is added only once.
                            if (!cmd.Parameters.Contains("@" + cfgColumn.source))
                            {
                                // The value is passed as the string the result row holds, under
                                // the parameter name built from the source column.
                                cmd.Parameters.AddWithValue("@" + cfgColumn.source, resultRow[cfgColumn.source]);
                            }
                        }
                        else
                        {
                            LogAssist.WriteError("往来对账同步异常,找不到源列名称" + cfgColumn.source );
                            // The column loop carries on after a miss, so each missing source name
                            // is logged for this row before the row is dropped.
                            flag2 = true;
                        }
                    }
                    //最后一个
                    if (!flag2)
                    {
                        // The reconciliation id comes from the input row, so every line inserted
                        // in this run points at the same reconciliation.
                        cmd.Parameters.AddWithValue("@reconciliation_id", reconRow["id"]);
                        // A dropped row does not change the final status. The remaining rows are
                        // still inserted, and the status can still become 0.
                        cmds.Add(cmd);
                    }
                }


                //执行存储过程
                if (cfgRecon.cfgReconTotalParameters.Count != cfgRecon.cfgReconTotalPrcoParameters.Count)
                {
                    // error
                }
                else
                {
                    // This branch runs only when the two total-parameter lists have the same
                    // length. Otherwise no totals, no lines and no status are written for this
                    // reconciliation, and the queued inserts are discarded.
                    SqlStoredProcedureCcommand ssp = new SqlStoredProcedureCcommand("Z_GetCurrentTotal");
                    //remap
                    List<CfgProcParameter> totalRemaps = cfgRecon.cfgReconTotalParameters;
                    // Each configured total parameter becomes one parameter of Z_GetCurrentTotal,
                    // named by its target.
                    foreach (CfgProcParameter totalRemap in totalRemaps)
                    {
                        // dQty and dTotal are output parameters. The 0.0 only sets their type and
                        // starting value before the procedure fills them.
                        if (totalRemap.source.Equals("dQty") || totalRemap.source.Equals("dTotal"))
                        {
                            ssp.sqlCmd.Parameters.AddWithValue(totalRemap.target, 0.0).Direction = ParameterDirection.Output;
                        }
                        else
                        {
                            string var = "";
                            // Input parameters for the totals follow the same rule as the
                            // statement parameters: the value comes from the reconciliation row
                            // when present, and otherwise from the default.
                            if (reconRow.HasKey(totalRemap.source))
                            {
                                var = reconRow[totalRemap.source];
                            }
                            else//默认值
                            {
                                var = totalRemap.defaultValue;
                            }
                            ssp.sqlCmd.Parameters.AddWithValue(totalRemap.target, var);
                        }
                    }

                    // ssp is passed by ref, and cmdOutPut is read from it afterwards. The reads
                    // below use the fixed keys @dQty and @dTotal, whatever target names the
                    // configuration gave the outputs.
                    sourceHandler.ExecSqlStoredProcedureCmd(ref ssp);

                    // flag starts true. If the totals procedure yields no outputs, neither totals
                    // nor lines are inserted, and the status is still set to 0.
                    bool flag = true;
                    //处理返回
                    if (ssp.cmdOutPut.Count > 0)
                    {
                        //写入total表
                        MySqlCommand totalCmd = new MySqlCommand("INSERT INTO `x_reconciliation_total` (reconciliation_id,dQty,dTotal) VALUES(@reconciliation_id,@dQty,@dTotal)");
                        // The totals row links to the reconciliation by the input row's id, just
                        // as each queued line does.
                        totalCmd.Parameters.AddWithValue("@reconciliation_id", reconRow["id"]);
                        totalCmd.Parameters.AddWithValue("@dQty", ssp.cmdOutPut["@dQty"]);
                        totalCmd.Parameters.AddWithValue("@dTotal", ssp.cmdOutPut["@dTotal"]);
                        // Totals are inserted before the statement lines. If the totals insert
                        // fails, the lines are not written.
                        if (!targetHandler.ExecMysqlCommands(new List<MySqlCommand> { totalCmd }))
                        {
                            LogAssist.WriteError("往来查询total写入失败!");
                            flag = false;
                        }
                        else if (cmds.Count > 0)
                        {
                            // All queued lines go in one call, and its boolean result becomes
                            // flag. When nothing was queued, flag stays true.
                            flag = targetHandler.ExecMysqlCommands(cmds);
                        }
                    }
                    if (!flag)
                    {
                        // -3 is written as query_status when either the totals insert or the lines
                        // insert failed. A totals row written before a failed lines insert is not
                        // removed here.
                        LogAssist.WriteError("往来对账同步异常,插入返回数据出现错误!");
                        //置同步失败状态
                        SetReconciliationStatus(targetHandler, -3, reconRow["id"]);
                    }
                    else
                    {
                        // 0 is written when every attempted write returned true, and also when no
                        // write was attempted.
                        SetReconciliationStatus(targetHandler, 0, reconRow["id"]);
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception skips the status update entirely, so the reconciliation row keeps
                // the query_status it had before this run. Inserts already sent are not undone
                // here.
                LogAssist.WriteError("往来查询处理异常！");
                LogAssist.WriteException(ex);
            }
        }



        //////////////////////////////////////商品/////////////////////////////////////////////////



        /// <summary>
        /// 商品档案，商品单位
        /// </summary>
        public TableData xw_ptypeunit_SP(TableData td, CfgTable tableCfg)
        {
            // Each product row gives one to three unit rows. Unit1 is always written as the base
            // unit with rate 1.0, and Unit2 and unit3 are added only when they are not empty.
            TableData rtnTd = new TableData();
            foreach (AssDataRow mrow in td.rows)
            {
                // ind restarts at 1 for every product and advances only when a unit row is added,
                // so Ordid has no gaps. A product with Unit2 empty and unit3 set gets Ordid 1 and
                // 2, not 1 and 3.
                int ind = 1;
                AssDataRow item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("Unit1", mrow["Unit1"]);
                item.Add("URate", "1.0");
                item.Add("IsBase", "1");
                item.Add("Ordid",ind+"");
                rtnTd.AddRow(item);
                if (!mrow["Unit2"].Equals(""))
                {
                    ind++;
                    item = new AssDataRow();
                    item.Add("PTypeId", mrow["typeId"]);
                    item.Add("Unit1", mrow["Unit2"]);
                    // The second unit takes its rate from UnitRate1 and the third from unitrate2.
                    // The rate is copied as the source string, without parsing.
                    item.Add("URate", mrow["UnitRate1"]);
                    item.Add("IsBase", "0");
                    item.Add("Ordid", ind + "");
                    rtnTd.AddRow(item);
                }

                if (!mrow["unit3"].Equals(""))
                {
                    ind++;
                    item = new AssDataRow();
                    item.Add("PTypeId", mrow["typeId"]);
                    item.Add("Unit1", mrow["unit3"]);
                    item.Add("URate", mrow["unitrate2"]);
                    item.Add("IsBase", "0");
                    item.Add("Ordid", ind + "");
                    rtnTd.AddRow(item);
                }
            }

            return rtnTd;
        }


        /// <summary>
        /// 商品档案，商品价格
        /// </summary>
        public TableData xw_p_ptypeprice_SP(TableData td, CfgTable tableCfg)
        {
            // Each product row gives six price rows that share PTypeId and UnitID, each with a
            // fixed PRTypeId code and a price from a different source column. A product P1 with
            // Unit "2" yields rows for codes 0001 to 0005 and 0018, all with UnitID 2.
            TableData rtnTd = new TableData();
            foreach (AssDataRow mrow in td.rows)
            {
                AssDataRow item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                // The unit goes through int.Parse, so "01" is written as "1". A non-numeric or
                // empty unit throws and ends the whole call.
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                // The codes are string constants, so their leading zeros are kept exactly as
                // written.
                item.Add("PRTypeId", "0001");
                // Prices are copied as strings without parsing, so an empty source price stays
                // empty in the output row.
                item.Add("Price", mrow["RetailPrice"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0002");
                item.Add("Price", mrow["PrePrice1"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0003");
                item.Add("Price", mrow["PrePrice2"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0004");
                item.Add("Price", mrow["PrePrice3"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0005");
                item.Add("Price", mrow["PrePrice4"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0018");
                item.Add("Price", mrow["Vipprice"]);
                rtnTd.AddRow(item);
            }
            return rtnTd;
        }


        /// <summary>
        /// 客户档案，客户价格
        /// </summary>
        public TableData xw_p_ptypebprice_SP(TableData td, CfgTable tableCfg)
        {
            // Gives one output row per customer row, holding only the customer id and the tier
            // code. No price is copied.
            TableData rtnTd = new TableData();
            foreach (AssDataRow mrow in td.rows)
            {

                AssDataRow item = new AssDataRow();
                item.Add("BTypeId", mrow["typeId"]);
                // The tier code is "000" followed by PriceMode + 1. PriceMode 0 gives "0001" and 4
                // gives "0005", while 9 gives the five-character "00010". A non-numeric PriceMode
                // throws.
                item.Add("PRTypeId", "000" + (int.Parse(mrow["PriceMode"]) + 1));
                rtnTd.AddRow(item);
            }
            return rtnTd;
        }

            
        /// <summary>
        /// 订单处理
        /// </summary>
        public int OrderSP(AssDataRow orderRow, List<AssDataRow> orderContentRows, CfgOrder cfgOrder)
        {
            // Every query and procedure call in this method goes through convSrc, the SyncProc
            // source connection.
            SyncProc sp = SyncProc.GetInstance();
            SourceConn convSrc = sp.sourceConn;
            TargetConn convTarget = sp.targetConn;

            // BillID stays 0 until the new header is found. 0 is also the code returned for failed
            // lines and for exceptions.
            int BillID = 0;


            try
            {
                //插入前查重
                string dynsql = "select Billcode from OrderIndex where Billcode=@Billcode";
                // Duplicate check on the order code, so a second sync of the same order creates
                // nothing.
                AssDataRow m = QueryOneRow(convSrc, dynsql, "@Billcode", orderRow["order_serial"]);
                if (m.HasKey("Billcode"))
                {
                    LogAssist.WriteError("订单已经存在!订单编号" + orderRow["order_serial"]);
                    // -4 means a bill with this code already existed in OrderIndex, and nothing
                    // was written.
                    return -4;
                }

                //生成销售订单
                string date_Str = null;
                SqlCommand command = new SqlCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                // Gp_InsertOrderIndex writes the order header, with its parameters built from the
                // configured header columns and typed by valueType.
                command.CommandText = "Gp_InsertOrderIndex";
                List<CfgOrderColumn> orderColumnNames = cfgOrder.orderColumns;
                foreach (CfgOrderColumn columnName in orderColumnNames)
                {
                    // default
                    string ordValue = "";
                    if (orderRow.HasKey(columnName.source))
                    {
                        // date_Str is never set in this method, so order_date always comes from
                        // the order row.
                        if (columnName.source.Equals("order_date") && date_Str != null)
                        {
                            ordValue = date_Str;
                        }
                        else
                        {
                            ordValue = orderRow[columnName.source];
                        }
                    }
                    else
                    {
                        ordValue = columnName.defaultValue;
                    }
                    //把数据写到SqlParameter中,写方法。

                    command.Parameters.Add(new SqlParameter(columnName.target, Tools.SqlDbTypeMap(columnName.valueType))).Value = ordValue;
                }
                command.Parameters.AddWithValue("return", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                // The header call's own result is not inspected. Success is judged instead by
                // whether OrderIndex now holds a bill with this Billcode.
                convSrc.ExecSqlCommand(command);
                //确定生成订单id
                string sql4 = "select BillID from OrderIndex where Billcode=@Billcode order by BillID desc";
                // Because of the desc sort and QueryOneRow's first-row rule, the highest BillID
                // for the code is taken when more than one exists.
                AssDataRow idrow = QueryOneRow(convSrc, sql4, "@Billcode", orderRow["order_serial"]);
                if (!idrow.HasKey("BillID"))
                {
                    LogAssist.WriteError("Gp_InsertOrderIndex 写入订单基本信息失败!订单编号" + orderRow["order_serial"]);
                    // -3 means the header call left no OrderIndex row for this code, so no lines
                    // are attempted.
                    return -3;
                }
                // int.Parse throws if BillID is not a plain integer string, and the catch then
                // returns 0.
                BillID = int.Parse(idrow["BillID"]);

                //生成销售订单明细
                int ordLine = 0;
                // All line commands are built before any of them runs, so an exception while
                // building stops the method before any line is written.
                List<SqlCommand> cmds = new List<SqlCommand>();
                foreach (AssDataRow row in orderContentRows)
                {
                    // ordLine counts the content rows in list order, so the first line gets Ord 1
                    // and the third gets Ord 3.
                    ordLine++;
                    SqlCommand command2 = new SqlCommand();
                    command2.CommandType = System.Data.CommandType.StoredProcedure;
                    command2.CommandText = "Gp_InsertOrderBill";
                    List<CfgOrderColumn> orderContentColumnNames = cfgOrder.orderContentColumns;
                    bool flag2 = false;
                    foreach (CfgOrderColumn cfgColumn in orderContentColumnNames)
                    {
                        // Source names are matched exactly, so the configuration must spell
                        // "BillID" and "Ord" in exactly this case. Ord is the 1-based line number.
                        if (cfgColumn.source.Equals("BillID"))
                        {
                            // The bill id goes as the string read from the lookup row, not as the
                            // parsed BillID.
                            command2.Parameters.AddWithValue(cfgColumn.target, idrow["BillID"]);
                        }
                        else if (cfgColumn.source.Equals("Ord"))
                        {
                            command2.Parameters.AddWithValue(cfgColumn.target, ordLine + "");
                        }
                        else if (row.HasKey(cfgColumn.source))
                        {
                            string newColumnValue = row[cfgColumn.source];

                            // The value is set as a string on a parameter typed by
                            // Tools.SqlDbTypeMap. The provider converts it when the command runs,
                            // and a value that cannot be converted throws into the catch.
                            command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = newColumnValue;
                        }
                        else
                        {
                            // A missing source column sends the configured default, with the same
                            // mapped type.
                            command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = cfgColumn.defaultValue;
                        }
                    }
                    if (!flag2)
                    {
                        cmds.Add(command2);
                    }

                }
                //批量执行
                foreach(SqlCommand c in cmds)
                {
                    // Lines run one at a time, in order. The first call whose sqlStatus is false
                    // stops the loop, so the header and the earlier lines stay written and the
                    // later lines are not sent.
                    TableData td = convSrc.ExecSqlCommand(c);
                    //调用错误
                    if (td.sqlStatus == false)
                    {
                        LogAssist.WriteError("Gp_InsertOrderBill 写入订单明细失败!订单编号" + orderRow["order_serial"]);
                        // Unlike the retail variants, this method removes nothing when a line
                        // fails; the caller gets 0.
                        return 0;
                    }
                }
                // Success returns the BillID that every line call was tied to.
                return BillID;
            }
            catch (Exception e)
            {
                // An exception after the header call leaves whatever was already written in place
                // and returns 0.
                LogAssist.WriteError("同步订单出错!插件" + cfgOrder.orderPlugin);
                LogAssist.WriteException(e);
                return 0;
            }
        }


        /// <summary>
        /// 零售单处理
        /// </summary>
        public int RetailOrderSP(AssDataRow orderRow, List<AssDataRow> orderContentRows, CfgOrder cfgOrder)
        {
            SyncProc sp = SyncProc.GetInstance();
            SourceConn convSrc = sp.sourceConn;
            TargetConn convTarget = sp.targetConn;
            // flag records a failure on any line. Once set it stays set, stops the line calls and
            // leads to the header delete at the end.
            bool flag = false;
            int BillID = 0;

            try
            {

                //插入前查重
                string dynsql = "select Billcode from RetailBillIndex where Billcode=@Billcode";
                // The duplicate check uses RetailBillIndex, the same table the header goes into.
                // OrderIndex is not consulted.
                AssDataRow m = QueryOneRow(convSrc, dynsql, "@Billcode", orderRow["order_serial"]);
                if (m.HasKey("Billcode"))
                {
                    LogAssist.WriteError("零售单已经存在!单号" + orderRow["order_serial"]);
                    return -4;
                }


                //生成销售订单
                SqlCommand command = new SqlCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                // Y_InsertRetailBillIndex writes the retail bill header from the configured header
                // columns, typed by valueType.
                command.CommandText = "Y_InsertRetailBillIndex";
                List<CfgOrderColumn> orderColumnNames = cfgOrder.orderColumns;
                foreach (CfgOrderColumn columnName in orderColumnNames)
                {
                    // default
                    string ordValue = "";
                    if (orderRow.HasKey(columnName.source))
                    {
                        ordValue = orderRow[columnName.source];

                    }
                    else
                    {
                        ordValue = columnName.defaultValue;
                    }
                    //把数据写到SqlParameter中,写方法。

                    command.Parameters.Add(new SqlParameter(columnName.target, Tools.SqlDbTypeMap(columnName.valueType))).Value = ordValue;
                }
                command.Parameters.AddWithValue("return", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                // As in OrderSP, the header call's own result is not read, and the lookup below
                // decides whether it worked.
                convSrc.ExecSqlCommand(command);

                //确定生成订单id
                string sql4 = "select BillID from RetailBillIndex where Billcode=@Billcode order by BillID desc";
                // The highest BillID that carries this code is taken as the new retail bill.
                AssDataRow idrow = QueryOneRow(convSrc, sql4, "@Billcode", orderRow["order_serial"]);
                if (!idrow.HasKey("BillID"))
                {
                    LogAssist.WriteError("Y_InsertRetailBillIndex 写入零售单基本信息失败!订单编号" + orderRow["order_serial"]);
                    return -3;
                }
                BillID = int.Parse(idrow["BillID"]);

                //生成销售订单明细
                int ordLine = 0;
                List<SqlCommand> cmds = new List<SqlCommand>();
                // With no content rows, the loop does nothing and flag stays false, so the
                // header's BillID is returned with no lines.
                foreach (AssDataRow row in orderContentRows)
                {
                    ordLine++;
                    SqlCommand command2 = new SqlCommand();
                    command2.CommandType = System.Data.CommandType.StoredProcedure;
                    command2.CommandText = "Y_InsertRetailBill";
                    List<CfgOrderColumn> orderContentColumnNames = cfgOrder.orderContentColumns;
                    // ptyperow is set for each line from the product lookup, and it is used only
                    // while building that line's command.
                    AssDataRow ptyperow = null;
                    // A bad line only sets the flag. All lines are still checked, so every problem
                    // is logged before any line is written.
                    if (row["merchant_code"].Equals(""))
                    {
                        LogAssist.WriteError("RetailOrderSP 商品编码为空，单号:" + orderRow["order_serial"]);
                        flag = true;
                    }
                    else
                    {
                        // The product is looked up by its user code. Its Rec and recprice feed the
                        // PRec and costprice columns in place of the values from the web row.
                        string sql5 = "select Rec,recprice from ptype where UserCode=@UserCode";
                        // QueryOneRow takes the first returned row, so if several products share a
                        // UserCode, the one the server returns first is used.
                        ptyperow = QueryOneRow(convSrc, sql5, "@UserCode", row["merchant_code"]);
                        if (!ptyperow.HasKey("Rec"))
                        {
                            LogAssist.WriteError("RetailOrderSP 没找到对应商品，单号:" + orderRow["order_serial"] + "商品编码:" + row["merchant_code"]);
                            flag = true;
                        }
                        else
                        {

                            bool flag2 = false;
                            foreach (CfgOrderColumn cfgColumn in orderContentColumnNames)
                            {
                                // These source names are matched exactly, and here they are
                                // spelled "BillId" and "ord", which differs from OrderSP.
                                if (cfgColumn.source.Equals("BillId"))
                                {
                                    // The source name tested is BillId, but the value is read from
                                    // the lookup row under BillID, the column name in the query.
                                    command2.Parameters.AddWithValue(cfgColumn.target, idrow["BillID"]);
                                }
                                else if (cfgColumn.source.Equals("ord"))
                                {
                                    command2.Parameters.AddWithValue(cfgColumn.target, ordLine + "");
                                }
                                else if (cfgColumn.source.Equals("PRec"))
                                {//用源单中的编码去取商品的档案编码
                                    // The product's Rec from ptype replaces any PRec the web line
                                    // may hold.
                                    command2.Parameters.AddWithValue(cfgColumn.target, ptyperow["Rec"]);
                                }
                                else if (cfgColumn.source.Equals("costprice"))
                                {
                                    // costprice is filled from the product's recprice, not from
                                    // the line.
                                    command2.Parameters.AddWithValue(cfgColumn.target, ptyperow["recprice"]);
                                }
                                else if (row.HasKey(cfgColumn.source))
                                {


                                    string newColumnValue = row[cfgColumn.source];
                                    // A column with value type "null" always sends DBNull,
                                    // whatever the row holds.
                                    if (cfgColumn.valueType == "null")
                                    {
                                        command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = DBNull.Value;
                                    }
                                    else
                                    {
                                        command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = newColumnValue;
                                    }
                                }
                                else if (cfgColumn.valueType == "null")
                                {
                                    // A null-typed column sends DBNull even when its source is
                                    // missing, so its default is not used.
                                    command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = DBNull.Value;
                                }
                                else
                                {
                                    // Any other missing column sends defaultValue with the mapped
                                    // type.
                                    command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = cfgColumn.defaultValue;
                                }
                            }// foreach end
                            if (!flag2)
                            {
                                cmds.Add(command2);
                            }
                        }


                    }
                }
                // Lines are written only when every line passed the checks, so a failed lookup
                // writes no lines at all.
                if (!flag)
                {
                    //批量执行
                    foreach (SqlCommand c in cmds)
                    {
                        // Tools.GenSqlQuery is called with each command just before it runs.
                        // Nothing from that call is kept here.
                        Tools.GenSqlQuery(c);
                        // A failed line sets flag, but the loop goes on, so the later lines are
                        // still sent before the header is deleted below.
                        TableData td = convSrc.ExecSqlCommand(c);
                        //调用错误
                        if (td.sqlStatus == false)
                        {
                            flag = true;
                        }
                    }
                }

                if (!flag)
                {
                    // flag is still false only when every line passed its checks and every call
                    // reported sqlStatus true.
                    return BillID;
                }

                //明细写入失败时删除单据
                string sql6 = string.Format("delete from RetailBillIndex where BillID={0}", BillID);
                // This delete targets only RetailBillIndex, so lines already written by
                // Y_InsertRetailBill before a failure are not removed by it. BillID is an int, so
                // the formatted text holds only its digits.
                convSrc.ExecSql(sql6);
                // 0 covers both a failed or invalid line and an exception. -3 and -4 mark a
                // missing header and a duplicate code.
                return 0;
            }
            catch (Exception e)
            {
                // An exception after the header was written skips the delete above, so the header
                // stays in RetailBillIndex.
                LogAssist.WriteError("同步订单出错!插件" + cfgOrder.orderPlugin);
                LogAssist.WriteException(e);
                return 0;
            }
        }



        /// <summary>
        /// 往来对账
        /// </summary>
        public void ReconciliationSP(AssDataRow reconRow, CfgRecon cfgRecon)
        {
            // Same flow as ReconciliationHH, with two changes: the BRec column is translated
            // through btype before the insert, and the totals give only dTotal.
            SyncProc sp = SyncProc.GetInstance();
            SourceConn sourceHandler = sp.sourceConn;
            TargetConn targetHandler = sp.targetConn;
            try
            {
                SqlCommand command = new SqlCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                // D_WLFX returns the statement rows for this reconciliation.
                command.CommandText = "D_WLFX";

                //处理参数
                List<CfgProcParameter> cfgParameters = cfgRecon.cfgReconParameters;
                foreach (CfgProcParameter cfgParameter in cfgParameters)
                {
                    string var = "";
                    if (reconRow.HasKey(cfgParameter.source))
                    {
                        var = reconRow[cfgParameter.source];
                    }
                    else//默认值
                    {
                        var = cfgParameter.defaultValue;
                    }
                    command.Parameters.AddWithValue(cfgParameter.target, var );
                }


                //调用存储过程
                List<CfgProcColumn> cfgColumns = cfgRecon.cfgReconColumns;
                Tools.GenSqlQuery(command);
                List<MySqlCommand> cmds = new List<MySqlCommand>();
                // The statement runs once. Its rows are read twice below, first to collect BRec
                // keys and then to build the inserts.
                TableData resultData = sourceHandler.ExecSqlCommand(command);
                // Every BRec from the statement is collected so they can all be resolved with
                // batched queries instead of one query per row.
                List<string> BRecs = new List<string>();
                foreach (AssDataRow resultRow in resultData.rows)
                {
                    // BRecs may hold the same key many times. QueryBtypeByRecs removes the
                    // duplicates before querying, so each key uses one parameter.
                    BRecs.Add(resultRow["BRec"]);
                }
                // uuidBRecs maps a btype Rec to its typeid for the BRec column below.
                Dictionary<string, string> uuidBRecs = new Dictionary<string, string>();
                if (BRecs.Count > 0)
                {
                    // One batched query runs for each started group of 1000 distinct BRecs,
                    // instead of one lookup per statement row. For example, 1200 distinct keys
                    // make two queries.
                    TableData obrtd = QueryBtypeByRecs(sourceHandler, BRecs);
                    foreach (AssDataRow resultRow in obrtd.rows)
                    {
                        // Dictionary.Add throws on a repeated Rec, which ends the whole
                        // reconciliation in the catch block.
                        uuidBRecs.Add(resultRow["Rec"],resultRow["typeId"]);//"Rec,uuidBRecs"
                    }
                }
                // Lines are built only after the whole map is ready, because any row may need its
                // BRec translated.
                foreach (AssDataRow resultRow in resultData.rows)
                {
                    string columnNames = "";
                    string paraNames = "";
                    foreach (CfgProcColumn cfgColumn in cfgColumns)
                    {
                        columnNames = columnNames +"`"+ cfgColumn.target + "`,";
                        paraNames = paraNames +"@"+ cfgColumn.source + ",";
                    }
                    columnNames = columnNames + "`reconciliation_id`";
                    paraNames = paraNames + "@reconciliation_id";
                    // The SQL text is the same for every row, because it depends only on
                    // cfgColumns.
                    string sql = string.Format("INSERT INTO `x_reconciliation_content` ({0}) VALUES ({1})", columnNames, paraNames);
                    MySqlCommand cmd = new MySqlCommand();
                    cmd.CommandText = sql;
                    //关联数据（参数）
                    bool flag2 = false;
                    foreach (CfgProcColumn cfgColumn in cfgColumns)
                    {
                        //给存储过程赋值
                        if (resultRow.HasKey(cfgColumn.source))
                        {
                            if (!cmd.Parameters.Contains("@" + cfgColumn.source))
                            {
                                // A BRec with a typeid match is written as that typeid. Without a
                                // match, the raw BRec is written.
                                if (cfgColumn.source.Equals("BRec"))//"Rec,uuidBRecs"
                                {
                                    // For example, a row with BRec 17 and a btype row with Rec 17
                                    // and typeid T9 give @BRec the value T9, while a BRec with no
                                    // btype row is written as 17.
                                    if (uuidBRecs.ContainsKey(resultRow[cfgColumn.source]))
                                    {
                                        cmd.Parameters.AddWithValue("@" + cfgColumn.source, uuidBRecs[resultRow[cfgColumn.source]]);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@" + cfgColumn.source, resultRow[cfgColumn.source]);
                                    }
                                }
                                else
                                {
                                    cmd.Parameters.AddWithValue("@" + cfgColumn.source, resultRow[cfgColumn.source]);
                                }
                            }
                        }
                        else
                        {
                            LogAssist.WriteError("往来对账同步异常,找不到源列名称" + cfgColumn.source);
                            flag2 = true;
                        }
                    }
                    //最后一个
                    if (!flag2)
                    {
                        cmd.Parameters.AddWithValue("@reconciliation_id", reconRow["id"]);
                        cmds.Add(cmd);
                    }
                }

                //执行存储过程
                if (cfgRecon.cfgReconTotalParameters.Count != cfgRecon.cfgReconTotalPrcoParameters.Count)
                {
                    // error
                }
                else
                {
                    // D_GetCurrentTotal is the totals procedure for this variant. ssp wraps its
                    // command and, after the call, its outputs.
                    SqlStoredProcedureCcommand ssp = new SqlStoredProcedureCcommand("D_GetCurrentTotal");
                    //remap
                    List<CfgProcParameter> totalRemaps = cfgRecon.cfgReconTotalParameters;
                    foreach (CfgProcParameter totalRemap in totalRemaps)
                    {
                        // Only dTotal is an output here, and every other total parameter is an
                        // input.
                        if (totalRemap.source.Equals("dTotal"))
                        {
                            ssp.sqlCmd.Parameters.AddWithValue(totalRemap.target, 0.0).Direction = ParameterDirection.Output;
                        }
                        else
                        {
                            string var = "";
                            if (reconRow.HasKey(totalRemap.source))
                            {
                                var = reconRow[totalRemap.source];
                            }
                            else//默认值
                            {
                                var = totalRemap.defaultValue;
                            }
                            ssp.sqlCmd.Parameters.AddWithValue(totalRemap.target, var);
                        }
                    }


                    // After this call, cmdOutPut is read only for @dTotal.
                    sourceHandler.ExecSqlStoredProcedureCmd(ref ssp);

                    // As in ReconciliationHH, flag starts true, so a call with no outputs means no
                    // inserts and a status of 0.
                    bool flag = true;
                    //处理返回
                    if (ssp.cmdOutPut.Count > 0)
                    {
                        //写入total表
                        MySqlCommand totalCmd = new MySqlCommand("INSERT INTO `x_reconciliation_total` (reconciliation_id,dTotal) VALUES(@reconciliation_id,@dTotal)");
                        // Only reconciliation_id and dTotal go into x_reconciliation_total here.
                        // No dQty is written.
                        totalCmd.Parameters.AddWithValue("@reconciliation_id", reconRow["id"]);
                        totalCmd.Parameters.AddWithValue("@dTotal", ssp.cmdOutPut["@dTotal"]);
                        // The totals row goes first, and the lines are inserted only when it
                        // succeeded.
                        if (!targetHandler.ExecMysqlCommands(new List<MySqlCommand> { totalCmd }))
                        {
                            LogAssist.WriteError("往来查询total写入失败!");
                            flag = false;
                        }
                        else if (cmds.Count > 0)
                        {
                            // The queued lines go in one call, and its result decides the status.
                            flag = targetHandler.ExecMysqlCommands(cmds);
                        }
                    }
                    if (!flag)
                    {
                        // -3 marks a failed totals insert or a failed lines insert.
                        LogAssist.WriteError("往来对账同步异常,插入返回数据出现错误!");
                        //置同步失败状态
                        SetReconciliationStatus(targetHandler, -3, reconRow["id"]);
                    }
                    else
                    {
                        // 0 also follows when the procedure returned no outputs and nothing was
                        // inserted.
                        SetReconciliationStatus(targetHandler, 0, reconRow["id"]);
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception anywhere above leaves query_status unchanged, and inserts already
                // sent are not undone here.
                LogAssist.WriteError("往来查询处理异常！");
                LogAssist.WriteException(ex);
            }
        }


        /// <summary>
        /// 商品档案，商品单位
        /// </summary>
        public TableData xw_ptypeunit_QF(TableData td, CfgTable tableCfg)
        {
            // Builds exactly the rows xw_ptypeunit_SP builds for the same input: a base row from
            // Unit1, then rows for Unit2 and unit3 when they are not empty.
            TableData rtnTd = new TableData();
            foreach (AssDataRow mrow in td.rows)
            {
                // Ordid follows ind, so a product with all three units gives Ordid 1, 2 and 3, and
                // one with only Unit1 gives Ordid 1.
                int ind = 1;
                AssDataRow item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("Unit1", mrow["Unit1"]);
                item.Add("URate", "1.0");
                item.Add("IsBase", "1");
                item.Add("Ordid", ind + "");
                rtnTd.AddRow(item);
                if (!mrow["Unit2"].Equals(""))
                {
                    ind++;
                    item = new AssDataRow();
                    item.Add("PTypeId", mrow["typeId"]);
                    item.Add("Unit1", mrow["Unit2"]);
                    // URate values are copied as strings, while the base row's rate is the literal
                    // 1.0.
                    item.Add("URate", mrow["UnitRate1"]);
                    item.Add("IsBase", "0");
                    item.Add("Ordid", ind + "");
                    rtnTd.AddRow(item);
                }

                if (!mrow["unit3"].Equals(""))
                {
                    ind++;
                    item = new AssDataRow();
                    item.Add("PTypeId", mrow["typeId"]);
                    item.Add("Unit1", mrow["unit3"]);
                    item.Add("URate", mrow["unitrate2"]);
                    item.Add("IsBase", "0");
                    item.Add("Ordid", ind + "");
                    rtnTd.AddRow(item);
                }
            }
            return rtnTd;
        }

        /// <summary>
        /// 商品档案，商品价格
        /// </summary>
        public TableData xw_p_ptypeprice_QF(TableData td, CfgTable tableCfg)
        {
            // Gives the same six rows per product as xw_p_ptypeprice_SP, with the same fixed
            // PRTypeId codes and source columns.
            TableData rtnTd = new TableData();
            foreach (AssDataRow mrow in td.rows)
            {
                AssDataRow item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                // Unit is parsed again for each of the six rows, so all of them carry the same
                // UnitID, and a bad Unit throws out of the whole call.
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0001");
                item.Add("Price", mrow["RetailPrice"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0002");
                item.Add("Price", mrow["PrePrice1"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0003");
                item.Add("Price", mrow["PrePrice2"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0004");
                item.Add("Price", mrow["PrePrice3"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0005");
                item.Add("Price", mrow["PrePrice4"]);
                rtnTd.AddRow(item);

                item = new AssDataRow();
                item.Add("PTypeId", mrow["typeId"]);
                item.Add("UnitID", int.Parse(mrow["Unit"]) + "");
                item.Add("PRTypeId", "0018");
                // Vipprice feeds the 0018 row, the last of the six.
                item.Add("Price", mrow["Vipprice"]);
                rtnTd.AddRow(item);
            }
            return rtnTd;
        }

        /// <summary>
        /// 客户档案，客户价格
        /// </summary>
        public TableData xw_p_ptypebprice_QF(TableData td, CfgTable tableCfg)
        {
            // Uses the same rule as xw_p_ptypebprice_SP: one row per customer, with the tier code
            // built from PriceMode.
            TableData rtnTd = new TableData();
            foreach (AssDataRow mrow in td.rows)
            {

                AssDataRow item = new AssDataRow();
                item.Add("BTypeId", mrow["typeId"]);
                // PriceMode 2 gives 0003 and PriceMode 3 gives 0004. The sum is appended as a
                // plain decimal number with no padding.
                item.Add("PRTypeId", "000" + (int.Parse(mrow["PriceMode"]) + 1));
                rtnTd.AddRow(item);
            }
            return rtnTd;
        }


        /// <summary>
        /// 订单处理
        /// </summary>
        public int OrderQF(AssDataRow orderRow, List<AssDataRow> orderContentRows, CfgOrder cfgOrder)
        {
            // Follows OrderSP step for step: duplicate check, header, id lookup, then lines, all
            // on the SyncProc source connection.
            SyncProc sp = SyncProc.GetInstance();
            SourceConn convSrc = sp.sourceConn;
            TargetConn convTarget = sp.targetConn;

            int BillID = 0;


            try
            {
                //插入前查重
                string dynsql = "select Billcode from OrderIndex where Billcode=@Billcode";
                // A Billcode already in OrderIndex returns -4 before anything is written.
                AssDataRow m = QueryOneRow(convSrc, dynsql, "@Billcode", orderRow["order_serial"]);
                if (m.HasKey("Billcode"))
                {
                    LogAssist.WriteError("订单已经存在!订单编号" + orderRow["order_serial"]);
                    return -4;
                }

                //生成销售订单
                string date_Str = null;
                SqlCommand command = new SqlCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "Gp_InsertOrderIndex";
                List<CfgOrderColumn> orderColumnNames = cfgOrder.orderColumns;
                foreach (CfgOrderColumn columnName in orderColumnNames)
                {
                    // default
                    string ordValue = "";
                    if (orderRow.HasKey(columnName.source))
                    {
                        if (columnName.source.Equals("order_date") && date_Str != null)
                        {
                            ordValue = date_Str;
                        }
                        else
                        {
                            ordValue = orderRow[columnName.source];
                        }
                    }
                    else
                    {
                        ordValue = columnName.defaultValue;
                    }
                    //把数据写到SqlParameter中,写方法。

                    command.Parameters.Add(new SqlParameter(columnName.target, Tools.SqlDbTypeMap(columnName.valueType))).Value = ordValue;
                }
                command.Parameters.AddWithValue("return", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                // Whether the header worked is judged by the lookup that follows, not by this
                // call's result.
                convSrc.ExecSqlCommand(command);
                //确定生成订单id
                string sql4 = "select BillID from OrderIndex where Billcode=@Billcode order by BillID desc";
                // The highest BillID with this code is taken.
                AssDataRow idrow = QueryOneRow(convSrc, sql4, "@Billcode", orderRow["order_serial"]);
                if (!idrow.HasKey("BillID"))
                {
                    LogAssist.WriteError("Gp_InsertOrderIndex 写入订单基本信息失败!订单编号" + orderRow["order_serial"]);
                    return -3;
                }
                // A BillID that does not parse throws, and the catch returns 0.
                BillID = int.Parse(idrow["BillID"]);

                //生成销售订单明细
                int ordLine = 0;
                List<SqlCommand> cmds = new List<SqlCommand>();
                // One Gp_InsertOrderBill command is built per content row, and all of them are
                // built before any runs.
                foreach (AssDataRow row in orderContentRows)
                {
                    ordLine++;
                    SqlCommand command2 = new SqlCommand();
                    command2.CommandType = System.Data.CommandType.StoredProcedure;
                    command2.CommandText = "Gp_InsertOrderBill";
                    List<CfgOrderColumn> orderContentColumnNames = cfgOrder.orderContentColumns;
                    bool flag2 = false;
                    foreach (CfgOrderColumn cfgColumn in orderContentColumnNames)
                    {
                        // BillID and Ord are matched with this exact case, the same spelling as in
                        // OrderSP.
                        if (cfgColumn.source.Equals("BillID"))
                        {
                            command2.Parameters.AddWithValue(cfgColumn.target, idrow["BillID"]);
                        }
                        else if (cfgColumn.source.Equals("Ord"))
                        {
                            // Ord is the 1-based position of the line in orderContentRows.
                            command2.Parameters.AddWithValue(cfgColumn.target, ordLine + "");
                        }
                        else if (row.HasKey(cfgColumn.source))
                        {
                            string newColumnValue = row[cfgColumn.source];

                            command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = newColumnValue;
                        }
                        else
                        {
                            command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = cfgColumn.defaultValue;
                        }
                    }
                    if (!flag2)
                    {
                        cmds.Add(command2);
                    }

                }
                //批量执行
                foreach (SqlCommand c in cmds)
                {
                    // The first failed line stops the loop with 0, leaving the header and any
                    // earlier lines written.
                    TableData td = convSrc.ExecSqlCommand(c);
                    //调用错误
                    if (td.sqlStatus == false)
                    {
                        LogAssist.WriteError("Gp_InsertOrderBill 写入订单明细失败!订单编号" + orderRow["order_serial"]);
                        return 0;
                    }
                }
                // BillID is returned only after every line call reported success.
                return BillID;
            }
            catch (Exception e)
            {
                // Exceptions are logged with the plugin name and returned as 0.
                LogAssist.WriteError("同步订单出错!插件" + cfgOrder.orderPlugin);
                LogAssist.WriteException(e);
                return 0;
            }
        }


        /// <summary>
        /// 零售单处理
        /// </summary>
        public int RetailOrderQF(AssDataRow orderRow, List<AssDataRow> orderContentRows, CfgOrder cfgOrder)
        {
            // Follows RetailOrderSP: a duplicate check in RetailBillIndex, the header, the id
            // lookup, the checked lines, and a header delete when any line fails.
            SyncProc sp = SyncProc.GetInstance();
            SourceConn convSrc = sp.sourceConn;
            TargetConn convTarget = sp.targetConn;
            // flag collects failures from every line check and from every line call.
            bool flag = false;
            int BillID = 0;

            try
            {

                //插入前查重
                string dynsql = "select Billcode from RetailBillIndex where Billcode=@Billcode";
                // An existing retail bill with this code returns -4, and nothing is written.
                AssDataRow m = QueryOneRow(convSrc, dynsql, "@Billcode", orderRow["order_serial"]);
                if (m.HasKey("Billcode"))
                {
                    LogAssist.WriteError("零售单已经存在!单号" + orderRow["order_serial"]);
                    return -4;
                }


                //生成销售订单
                SqlCommand command = new SqlCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "Y_InsertRetailBillIndex";
                List<CfgOrderColumn> orderColumnNames = cfgOrder.orderColumns;
                foreach (CfgOrderColumn columnName in orderColumnNames)
                {
                    // default
                    string ordValue = "";
                    if (orderRow.HasKey(columnName.source))
                    {
                        ordValue = orderRow[columnName.source];

                    }
                    else
                    {
                        ordValue = columnName.defaultValue;
                    }
                    //把数据写到SqlParameter中,写方法。

                    command.Parameters.Add(new SqlParameter(columnName.target, Tools.SqlDbTypeMap(columnName.valueType))).Value = ordValue;
                }
                command.Parameters.AddWithValue("return", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                // The header's own result is not read, and the BillID lookup below decides whether
                // it worked.
                convSrc.ExecSqlCommand(command);

                //确定生成订单id
                string sql4 = "select BillID from RetailBillIndex where Billcode=@Billcode order by BillID desc";
                // The highest BillID for this code is taken.
                AssDataRow idrow = QueryOneRow(convSrc, sql4, "@Billcode", orderRow["order_serial"]);
                if (!idrow.HasKey("BillID"))
                {
                    LogAssist.WriteError("Y_InsertRetailBillIndex 写入零售单基本信息失败!订单编号" + orderRow["order_serial"]);
                    return -3;
                }
                BillID = int.Parse(idrow["BillID"]);

                //生成销售订单明细
                int ordLine = 0;
                List<SqlCommand> cmds = new List<SqlCommand>();
                foreach (AssDataRow row in orderContentRows)
                {
                    ordLine++;
                    SqlCommand command2 = new SqlCommand();
                    command2.CommandType = System.Data.CommandType.StoredProcedure;
                    command2.CommandText = "Y_InsertRetailBill";
                    List<CfgOrderColumn> orderContentColumnNames = cfgOrder.orderContentColumns;
                    AssDataRow ptyperow = null;
                    // A line with an empty product code fails the whole bill.
                    if (row["merchant_code"].Equals(""))
                    {
                        LogAssist.WriteError("RetailOrderSP 商品编码为空，单号:" + orderRow["order_serial"]);
                        flag = true;
                    }
                    else
                    {
                        string sql5 = "select Rec,recprice from ptype where UserCode=@UserCode";
                        // The product is looked up with merchant_code as the UserCode. A miss sets
                        // flag, and no command is queued for that line.
                        ptyperow = QueryOneRow(convSrc, sql5, "@UserCode", row["merchant_code"]);
                        if (!ptyperow.HasKey("Rec"))
                        {
                            LogAssist.WriteError("RetailOrderSP 没找到对应商品，单号:" + orderRow["order_serial"] + "商品编码:" + row["merchant_code"]);
                            flag = true;
                        }
                        else
                        {

                            bool flag2 = false;
                            foreach (CfgOrderColumn cfgColumn in orderContentColumnNames)
                            {
                                // Here the bill id source is spelled BillId and the line number
                                // source ord, as in RetailOrderSP.
                                if (cfgColumn.source.Equals("BillId"))
                                {
                                    command2.Parameters.AddWithValue(cfgColumn.target, idrow["BillID"]);
                                }
                                else if (cfgColumn.source.Equals("ord"))
                                {
                                    command2.Parameters.AddWithValue(cfgColumn.target, ordLine + "");
                                }
                                else if (cfgColumn.source.Equals("PRec"))
                                {//用源单中的编码去取商品的档案编码
                                    // PRec and costprice come from the ptype row found above, not
                                    // from the web line.
                                    command2.Parameters.AddWithValue(cfgColumn.target, ptyperow["Rec"]);
                                }
                                else if (cfgColumn.source.Equals("costprice"))
                                {
                                    command2.Parameters.AddWithValue(cfgColumn.target, ptyperow["recprice"]);
                                }
                                else if (row.HasKey(cfgColumn.source))
                                {


                                    string newColumnValue = row[cfgColumn.source];
                                    // A null-typed column sends DBNull whether or not the line
                                    // holds the value.
                                    if (cfgColumn.valueType == "null")
                                    {
                                        command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = DBNull.Value;
                                    }
                                    else
                                    {
                                        command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = newColumnValue;
                                    }
                                }
                                else if (cfgColumn.valueType == "null")
                                {
                                    command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = DBNull.Value;
                                }
                                else
                                {
                                    command2.Parameters.Add(new SqlParameter(cfgColumn.target, Tools.SqlDbTypeMap(cfgColumn.valueType))).Value = cfgColumn.defaultValue;
                                }
                            }// foreach end
                            if (!flag2)
                            {
                                cmds.Add(command2);
                            }
                        }


                    }
                }
                // Lines are sent only when every line passed the product checks.
                if (!flag)
                {
                    //批量执行
                    foreach (SqlCommand c in cmds)
                    {
                        Tools.GenSqlQuery(c);
                        // A failed call sets flag, and the loop continues with the remaining
                        // lines.
                        TableData td = convSrc.ExecSqlCommand(c);
                        //调用错误
                        if (td.sqlStatus == false)
                        {
                            flag = true;
                        }
                    }
                }

                if (!flag)
                {
                    // BillID is returned only when no line failed at all.
                    return BillID;
                }

                //明细写入失败时删除单据
                string sql6 = string.Format("delete from RetailBillIndex where BillID={0}", BillID);
                // Only the RetailBillIndex row with this BillID is deleted. BillID is an int, so
                // only digits go into the text.
                convSrc.ExecSql(sql6);
                // 0 here means the bill was removed after a line failure.
                return 0;
            }
            catch (Exception e)
            {
                // An exception skips the delete, so a header written before it remains.
                LogAssist.WriteError("同步订单出错!插件" + cfgOrder.orderPlugin);
                LogAssist.WriteException(e);
                return 0;
            }
        }

        /// <summary>
        /// 往来对账
        /// </summary>
        public void ReconciliationQF(AssDataRow reconRow, CfgRecon cfgRecon)
        {
            // Takes the same steps as ReconciliationSP: D_WLFX statement rows, BRec translated
            // through btype, D_GetCurrentTotal for dTotal, totals before lines, then the status.
            SyncProc sp = SyncProc.GetInstance();
            SourceConn sourceHandler = sp.sourceConn;
            TargetConn targetHandler = sp.targetConn;
            try
            {
                SqlCommand command = new SqlCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "D_WLFX";

                //处理参数
                List<CfgProcParameter> cfgParameters = cfgRecon.cfgReconParameters;
                foreach (CfgProcParameter cfgParameter in cfgParameters)
                {
                    string var = "";
                    if (reconRow.HasKey(cfgParameter.source))
                    {
                        var = reconRow[cfgParameter.source];
                    }
                    else//默认值
                    {
                        var = cfgParameter.defaultValue;
                    }
                    command.Parameters.AddWithValue(cfgParameter.target, var);
                }


                //调用存储过程
                List<CfgProcColumn> cfgColumns = cfgRecon.cfgReconColumns;
                Tools.GenSqlQuery(command);
                List<MySqlCommand> cmds = new List<MySqlCommand>();
                // The statement rows are read twice, once to collect the BRec keys and once to
                // build the inserts.
                TableData resultData = sourceHandler.ExecSqlCommand(command);
                List<string> BRecs = new List<string>();
                foreach (AssDataRow resultRow in resultData.rows)
                {
                    BRecs.Add(resultRow["BRec"]);
                }
                Dictionary<string, string> uuidBRecs = new Dictionary<string, string>();
                if (BRecs.Count > 0)
                {
                    // Distinct BRecs are resolved in batches of up to 1000 keys.
                    TableData obrtd = QueryBtypeByRecs(sourceHandler, BRecs);
                    foreach (AssDataRow resultRow in obrtd.rows)
                    {
                        // A repeated Rec throws and ends the run in the catch block without
                        // changing the status.
                        uuidBRecs.Add(resultRow["Rec"], resultRow["typeId"]);//"Rec,uuidBRecs"
                    }
                }
                foreach (AssDataRow resultRow in resultData.rows)
                {
                    string columnNames = "";
                    string paraNames = "";
                    foreach (CfgProcColumn cfgColumn in cfgColumns)
                    {
                        columnNames = columnNames + "`" + cfgColumn.target + "`,";
                        paraNames = paraNames + "@" + cfgColumn.source + ",";
                    }
                    columnNames = columnNames + "`reconciliation_id`";
                    paraNames = paraNames + "@reconciliation_id";
                    // The column and parameter lists come from the configuration, so the INSERT
                    // text is the same for every row.
                    string sql = string.Format("INSERT INTO `x_reconciliation_content` ({0}) VALUES ({1})", columnNames, paraNames);
                    MySqlCommand cmd = new MySqlCommand();
                    cmd.CommandText = sql;
                    //关联数据（参数）
                    bool flag2 = false;
                    foreach (CfgProcColumn cfgColumn in cfgColumns)
                    {
                        //给存储过程赋值
                        if (resultRow.HasKey(cfgColumn.source))
                        {
                            if (!cmd.Parameters.Contains("@" + cfgColumn.source))
                            {
                                if (cfgColumn.source.Equals("BRec"))//"Rec,uuidBRecs"
                                {
                                    // A BRec found in btype is replaced by its typeid, and
                                    // otherwise the raw BRec is written.
                                    if (uuidBRecs.ContainsKey(resultRow[cfgColumn.source]))
                                    {
                                        cmd.Parameters.AddWithValue("@" + cfgColumn.source, uuidBRecs[resultRow[cfgColumn.source]]);
                                    }
                                    else
                                    {
                                        cmd.Parameters.AddWithValue("@" + cfgColumn.source, resultRow[cfgColumn.source]);
                                    }
                                }
                                else
                                {
                                    cmd.Parameters.AddWithValue("@" + cfgColumn.source, resultRow[cfgColumn.source]);
                                }
                            }
                        }
                        else
                        {
                            LogAssist.WriteError("往来对账同步异常,找不到源列名称" + cfgColumn.source);
                            flag2 = true;
                        }
                    }
                    //最后一个
                    if (!flag2)
                    {
                        // Every queued line carries the input row's id as reconciliation_id.
                        cmd.Parameters.AddWithValue("@reconciliation_id", reconRow["id"]);
                        cmds.Add(cmd);
                    }
                }

                //执行存储过程
                if (cfgRecon.cfgReconTotalParameters.Count != cfgRecon.cfgReconTotalPrcoParameters.Count)
                {
                    // error
                }
                else
                {
                    // Uses the same totals procedure as ReconciliationSP, with dTotal as the only
                    // output.
                    SqlStoredProcedureCcommand ssp = new SqlStoredProcedureCcommand("D_GetCurrentTotal");
                    //remap
                    List<CfgProcParameter> totalRemaps = cfgRecon.cfgReconTotalParameters;
                    foreach (CfgProcParameter totalRemap in totalRemaps)
                    {
                        if (totalRemap.source.Equals("dTotal"))
                        {
                            ssp.sqlCmd.Parameters.AddWithValue(totalRemap.target, 0.0).Direction = ParameterDirection.Output;
                        }
                        else
                        {
                            string var = "";
                            if (reconRow.HasKey(totalRemap.source))
                            {
                                var = reconRow[totalRemap.source];
                            }
                            else//默认值
                            {
                                var = totalRemap.defaultValue;
                            }
                            ssp.sqlCmd.Parameters.AddWithValue(totalRemap.target, var);
                        }
                    }


                    // cmdOutPut is filled by this call and read only for @dTotal.
                    sourceHandler.ExecSqlStoredProcedureCmd(ref ssp);

                    // flag starts true, so a call with no outputs means nothing is inserted and
                    // the status becomes 0.
                    bool flag = true;
                    //处理返回
                    if (ssp.cmdOutPut.Count > 0)
                    {
                        //写入total表
                        MySqlCommand totalCmd = new MySqlCommand("INSERT INTO `x_reconciliation_total` (reconciliation_id,dTotal) VALUES(@reconciliation_id,@dTotal)");
                        totalCmd.Parameters.AddWithValue("@reconciliation_id", reconRow["id"]);
                        totalCmd.Parameters.AddWithValue("@dTotal", ssp.cmdOutPut["@dTotal"]);
                        // Totals are inserted first, and statement lines are inserted only after
                        // the totals succeed.
                        if (!targetHandler.ExecMysqlCommands(new List<MySqlCommand> { totalCmd }))
                        {
                            LogAssist.WriteError("往来查询total写入失败!");
                            flag = false;
                        }
                        else if (cmds.Count > 0)
                        {
                            // The result of the lines insert decides between status 0 and -3.
                            flag = targetHandler.ExecMysqlCommands(cmds);
                        }
                    }
                    if (!flag)
                    {
                        // A failure of either insert sets query_status to -3.
                        LogAssist.WriteError("往来对账同步异常,插入返回数据出现错误!");
                        //置同步失败状态
                        SetReconciliationStatus(targetHandler, -3, reconRow["id"]);
                    }
                    else
                    {
                        // Status 0 follows every run that had no failed insert.
                        SetReconciliationStatus(targetHandler, 0, reconRow["id"]);
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception ends the run without a status update.
                LogAssist.WriteError("往来查询处理异常！");
                LogAssist.WriteException(ex);
            }
        }

    }
}
