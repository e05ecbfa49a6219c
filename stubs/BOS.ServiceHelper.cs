// Stand-in for the host platform the plug-ins run on (not that platform): server-side service helpers (SQL on in-memory SQLite, system parameters, time).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Core.Objects.Workflow;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.ServiceHelper
{
    public partial class DBServiceHelper
    {
        /// <summary>
        /// The selector, data entity type and command type are ignored in this stub. The text is
        /// always run as a plain query through Query, even when cmdType names a stored procedure,
        /// and each row comes back as an untyped DynamicObject of its column values.
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string strSql, object selector, object dataEntityType, CommandType cmdType, params SqlParam[] paramList)
        {
            FormHost.Record($"DBServiceHelper.ExecuteDynamicObject({Regex.Replace(strSql ?? "", @"\s+", " ").Trim()})");
            return Query(strSql, paramList);
        }

        /// <summary>
        /// Each call copies the whole store into a new in-memory SQLite database, which is dropped
        /// afterwards. SQL that SQLite does not accept fails, and INSERT, UPDATE or DELETE
        /// statements change nothing in the store.
        /// </summary>
        internal static DynamicObjectCollection Query(string strSql, params SqlParam[] paramList)
        {
            var rows = new DynamicObjectCollection();
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                foreach (var table in StoreTables())
                {
                    CreateTable(connection, table.Key, table.Value);
                }
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = ToSqlite(strSql);
                    foreach (var p in paramList ?? new SqlParam[0])
                    {
                        command.Parameters.Add(new SqliteParameter(p.Name.StartsWith("@") ? p.Name : "@" + p.Name, p.Value));
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new DynamicObject();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            }
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Only a leading SELECT TOP n becomes SQLite's LIMIT. For example, "SELECT TOP 3 FNAME
        /// FROM T_SEC_USER;" becomes "SELECT FNAME FROM T_SEC_USER LIMIT 3". TOP inside a subquery,
        /// or written as TOP (n), is left unchanged.
        /// </summary>
        internal static string ToSqlite(string sql)
        {
            var match = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return sql;
            }
            return "SELECT " + sql.Substring(match.Length).TrimEnd().TrimEnd(';') + " LIMIT " + match.Groups[1].Value;
        }

        internal static Dictionary<string, List<Dictionary<string, object>>> StoreTables()
        {
            var tables = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
            tables["T_WF_ASSIGN"] = PlatformStore.Assignments.Select(a =>
            {
                var actInst = PlatformStore.FindActInst(a.ActInstId);
                return new Dictionary<string, object> { { "FASSIGNID", a.AssignId }, { "FACTINSTID", a.ActInstId }, { "FPROCINSTID", actInst == null ? null : actInst.ProcInstId } };
            }).ToList();
            tables["T_WF_PIBIMAP"] = PlatformStore.ProcInstances.Select(p => new Dictionary<string, object>
            {
                { "FPROCINSTID", p.ProcInstId }, { "FOBJECTTYPEID", p.FormId }, { "FKEYVALUE", p.KeyValue }
            }).ToList();
            tables["T_WF_APPROVALITEM"] = PlatformStore.ApprovalItems.Select(i => new Dictionary<string, object>
            {
                { "FAPPROVALITEMID", i.Id }, { "FASSIGNID", i.AssignId }, { "FRECEIVERID", i.ReceiverId }, { "FSTATUS", i.Status.ToString() }, { "FRESULT", i.ActionResult }
            }).ToList();
            tables["T_SEC_USER"] = PlatformStore.Users.Select(u => new Dictionary<string, object> { { "FUSERID", u.UserId }, { "FNAME", u.UserName } }).ToList();
            tables["T_WF_OPINION"] = PlatformStore.Opinions;
            foreach (var bill in PlatformStore.Bills)
            {
                tables[bill.FormId] = bill.Rows;
            }
            foreach (var table in PlatformStore.Tables)
            {
                tables[table.Key] = table.Value;
            }
            return tables;
        }

        private static void CreateTable(SqliteConnection connection, string name, List<Dictionary<string, object>> rows)
        {
            var columns = rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (columns.Count == 0)
            {
                columns.Add("FID");
            }
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"CREATE TABLE [{name}] ({string.Join(", ", columns.Select(c => "[" + c + "]"))})";
                command.ExecuteNonQuery();
            }
            foreach (var row in rows)
            {
                using (var command = connection.CreateCommand())
                {
                    var keys = row.Keys.ToList();
                    command.CommandText = $"INSERT INTO [{name}] ({string.Join(", ", keys.Select(c => "[" + c + "]"))}) VALUES ({string.Join(", ", keys.Select((c, i) => "@p" + i))})";
                    for (int i = 0; i < keys.Count; i++)
                    {
                        var value = row[keys[i]];
                        command.Parameters.Add(new SqliteParameter("@p" + i, value is Newtonsoft.Json.Linq.JValue ? ((Newtonsoft.Json.Linq.JValue)value).Value : value));
                    }
                    command.ExecuteNonQuery();
                }
            }
        }
    }

    public static partial class SystemParameterServiceHelper
    {
        /// <summary>
        /// orgId, acctBookId and userId are ignored here. Parameters are kept per form id only, and
        /// a key that is not set gives null.
        /// </summary>
        public static object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key, long userId = 0)
        {
            FormHost.Record($"SystemParameterServiceHelper.GetParamter({formId}, {key})");
            object value;
            return PlatformStore.SystemParameterGroup(formId).TryGetValue(key, out value) ? value : null;
        }

        public static DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId, long userId, bool isLoadAll)
        {
            FormHost.Record($"SystemParameterServiceHelper.Load({formId})");
            var result = new DynamicObject();
            foreach (var pair in PlatformStore.SystemParameterGroup(formId))
            {
                result[pair.Key] = pair.Value;
            }
            return result;
        }
    }

    public static partial class TimeServiceHelper
    {
        /// <summary>
        /// Returns the local clock of the process running the stub, not a time taken from a server.
        /// </summary>
        public static DateTime GetSystemDateTime(Context ctx)
        {
            return DateTime.Now;
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public partial class MetaDataServiceHelper
    {
        public static FormMetadata GetFormMetaData(Context ctx, string formId)
        {
            FormHost.Record($"MetaDataServiceHelper.GetFormMetaData({formId})");
            return BuildMetadata(formId);
        }

        /// <summary>
        /// The layout id is ignored, so the same metadata as for the form alone comes back.
        /// </summary>
        public static FormMetadata GetFormMetaData(Context ctx, string formId, string layoutId)
        {
            FormHost.Record($"MetaDataServiceHelper.GetFormMetaData({formId}, {layoutId})");
            return BuildMetadata(formId);
        }

        public static object Load(Context ctx, string formId, bool loadReferences)
        {
            FormHost.Record($"MetaDataServiceHelper.Load({formId})");
            return BuildMetadata(formId);
        }

        internal static FormMetadata BuildMetadata(string formId)
        {
            var bill = PlatformStore.FindBill(formId);
            if (bill == null)
            {
                return null;
            }
            var meta = new FormMetadata { Name = new LocaleValue(bill.Name) };
            meta.BusinessInfo.Form = new Form { Id = bill.FormId, Name = new LocaleValue(bill.Name) };
            meta.BusinessInfo.BillNoField = string.IsNullOrEmpty(bill.BillNoField) ? null : new Field(bill.BillNoField);
            meta.BusinessInfo.BillTypeField = string.IsNullOrEmpty(bill.BillTypeField) ? null : new Field(bill.BillTypeField);
            foreach (var op in bill.Operations)
            {
                meta.BusinessInfo.Form.FormOperations.Add(new FormOperation
                {
                    Operation = op.Operation,
                    OperationId = op.OperationId,
                    Parmeter = op.ConvertStatusKey == null ? null : new StatusConvertItem { ConvertStatusKey = op.ConvertStatusKey }
                });
            }
            return meta;
        }
    }

    public static partial class FormMetaDataCache
    {
        public static FormMetadata GetCachedFormMetaData(Context ctx, string formId)
        {
            FormHost.Record($"FormMetaDataCache.GetCachedFormMetaData({formId})");
            return MetaDataServiceHelper.BuildMetadata(formId);
        }
    }

    public partial class BusinessDataServiceHelper
    {
        public static DynamicObject LoadSingle(Context ctx, object pkValue, BusinessInfo info)
        {
            return LoadSingle(ctx, pkValue, info.GetDynamicObjectType());
        }

        public static DynamicObject LoadSingle(Context ctx, object pkValue, DynamicObjectType type)
        {
            FormHost.Record($"BusinessDataServiceHelper.LoadSingle({type.Name}, {pkValue})");
            var row = PlatformStore.FindBillRow(type.Name, pkValue);
            if (row == null)
            {
                return null;
            }
            var data = new DynamicObject(type);
            foreach (var pair in row)
            {
                data[pair.Key] = ToValue(pair.Value);
            }
            return data;
        }

        public static DynamicObject[] Load(Context ctx, string formId, DynamicObjectType type, OQLFilter filter)
        {
            FormHost.Record($"BusinessDataServiceHelper.Load({formId}, {filter?.Filter})");
            var sql = $"SELECT * FROM [{formId}]" + (string.IsNullOrWhiteSpace(filter?.Filter) ? "" : " WHERE " + filter.Filter);
            return PlatformStore.FindBill(formId) == null && !PlatformStore.Tables.ContainsKey(formId) ? new DynamicObject[0]
                : DBServiceHelper.Query(sql).ToArray();
        }

        public static List<EnumItem> GetFormAllLayoutView(Context ctx, FluidFormArgs args)
        {
            FormHost.Record($"BusinessDataServiceHelper.GetFormAllLayoutView({args.FormId})");
            var bill = PlatformStore.FindBill(args.FormId);
            return bill == null ? new List<EnumItem>() : bill.Layouts.Select(l => new EnumItem { EnumId = l, Value = l, Caption = new LocaleValue(l) }).ToList();
        }

        public static string GetFluidSettingsId(Context ctx, FluidSettingArgs args)
        {
            FormHost.Record($"BusinessDataServiceHelper.GetFluidSettingsId({args.FormId})");
            // Always null in this stub, whatever the arguments.
            return null;
        }

        /// <summary>
        /// Simulated cancel. A CancelWarning value on the bill row stands in for a warning, which
        /// the IgnoreWarning option suppresses. An assign id of "0" aborts the process instance,
        /// and any other id reopens that assignment's approval items.
        /// </summary>
        public static IOperationResult CancelAssign(Context ctx, BusinessInfo info, object[] pkValues, string operationNumber, OperateOption option)
        {
            var formId = info.GetForm().Id;
            var infos = option.ContainsVariable("WfCancelAssignInfoList") ? option.GetVariableValue<WfCancelAssignInfo[]>("WfCancelAssignInfoList") : new WfCancelAssignInfo[0];
            FormHost.Record($"BusinessDataServiceHelper.CancelAssign({formId}, [{string.Join(",", pkValues)}], {operationNumber}, "
                + string.Join("; ", infos.Select(i => $"assign={i.AssignId} procInst={i.ProcInstId} opinion=\"{i.Disposition}\" billNo={i.BillNo}")) + ")");
            PlatformStore.Cancelled.Add(new PlatformStore.CancelRecord { FormId = formId, PkValues = pkValues.Select(Convert.ToString).ToList(), Operation = operationNumber, Infos = infos });
            var result = new OperationResult { IsSuccess = true };
            var ignoreWarning = option.ContainsVariable("IgnoreWarning") && option.GetVariableValue<bool>("IgnoreWarning");
            foreach (var cancelInfo in infos)
            {
                var row = PlatformStore.FindBillRow(formId, cancelInfo.KeyValue);
                var warning = row == null ? null : Convert.ToString(row.ContainsKey("CancelWarning") ? row["CancelWarning"] : null);
                if (!ignoreWarning && !string.IsNullOrEmpty(warning))
                {
                    result.IsSuccess = false;
                    result.ValidationErrors.Add(new ValidationErrorInfo { Level = ErrorLevel.Warning, Title = cancelInfo.BillNo, Message = warning, BillPKID = cancelInfo.KeyValue });
                    continue;
                }
                var procInst = PlatformStore.FindProcInst(cancelInfo.ProcInstId);
                var assign = PlatformStore.FindAssignment(cancelInfo.AssignId);
                string error = null;
                if (procInst == null)
                {
                    error = "流程实例不存在，不能撤销！";
                }
                else if (cancelInfo.AssignId != "0" && assign == null)
                {
                    error = "任务不存在，不能撤销！";
                }
                if (error == null)
                {
                    if (cancelInfo.AssignId == "0")
                    {
                        procInst.Status = "Aborted";
                    }
                    else
                    {
                        foreach (var item in PlatformStore.ApprovalItems.Where(i => i.AssignId == cancelInfo.AssignId))
                        {
                            item.Status = ApprovalItemStatus.Processing;
                            item.ActionResult = null;
                            item.CompletedTime = null;
                        }
                    }
                }
                result.IsSuccess &= error == null;
                result.OperateResult.Add(new OperateResult
                {
                    PKValue = cancelInfo.KeyValue,
                    Number = cancelInfo.BillNo,
                    Message = error ?? (cancelInfo.AssignId == "0" ? "撤销流程成功！" : "撤销任务成功！"),
                    MessageType = MessageType.Normal,
                    SuccessStatus = error == null
                });
            }
            return result;
        }

        private static object ToValue(object value)
        {
            var json = value as JObject;
            if (json == null)
            {
                return value;
            }
            var data = new DynamicObject();
            foreach (var property in json.Properties())
            {
                data[property.Name] = property.Value is JValue ? ((JValue)property.Value).Value : ToValue(property.Value);
            }
            return data;
        }

        internal static void WriteRow(string formId, DynamicObject data)
        {
            var bill = PlatformStore.FindBill(formId);
            if (bill == null)
            {
                bill = new PlatformStore.Bill { FormId = formId, Name = formId };
                PlatformStore.Bills.Add(bill);
            }
            var row = PlatformStore.FindBillRow(formId, data["Id"]);
            if (row == null)
            {
                row = new Dictionary<string, object>();
                bill.Rows.Add(row);
            }
            foreach (var pair in data.Values.Where(v => !(v.Value is DynamicObjectCollection)))
            {
                row[pair.Key] = pair.Value;
            }
        }
    }
}

namespace Kingdee.BOS.ApprovalFlow.ServiceHelper
{
    public partial class BusinessDataServiceHelper : Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper
    {
    }

    public partial class MetaDataServiceHelper : Kingdee.BOS.ServiceHelper.MetaDataServiceHelper
    {
    }
}
