// Stand-in for the host platform the plug-ins run on (not that platform): server-side helpers the mobile screens use (users' signatures, the operation log, queries, saving records).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.ServiceHelper
{
    // A user's handwritten signature (signet): the picture is a file under the mobile site's folder, its
    // path a row of the store's table "SEC_UserSignet" (UserId, FSIGNETPATH).
    public static partial class UserServiceHelper
    {
        private static List<Dictionary<string, object>> Signets()
        {
            List<Dictionary<string, object>> rows;
            if (!PlatformStore.Tables.TryGetValue("SEC_UserSignet", out rows)) PlatformStore.Tables["SEC_UserSignet"] = rows = new List<Dictionary<string, object>>();
            return rows;
        }

        public static DynamicObject GetSignetImage(Context ctx, long userId)
        {
            FormHost.Record($"UserServiceHelper.GetSignetImage({userId})");
            var row = Signets().FirstOrDefault(r => Convert.ToInt64(r["UserId"]) == userId);
            if (row == null) return null;
            var signet = new DynamicObject(new DynamicObjectType("SEC_UserSignet"));
            foreach (var pair in row) signet[pair.Key] = pair.Value;
            return signet;
        }

        // Writes the picture to a new file of the site's temp folder and answers its path (relative to the site).
        public static string SaveSignetToTempFilePath(Context ctx, long userId, byte[] image, string oldPath)
        {
            var path = Kingdee.BOS.FileServer.Core.KeyConst.TEMPFILEPATH + "signet_" + userId + "_" + Guid.NewGuid().ToString("N") + ".png";
            Directory.CreateDirectory(Kingdee.BOS.Mobile.MobileFormHost.TempFolder);
            File.WriteAllBytes(Path.Combine(Kingdee.BOS.Mobile.MobileFormHost.SiteFolder, path), image ?? new byte[0]);
            FormHost.Record($"UserServiceHelper.SaveSignetToTempFilePath({userId}) -> {path}");
            return path;
        }

        public static void UpdateSignetImage(Context ctx, long userId, byte[] image, string path)
        {
            FormHost.Record($"UserServiceHelper.UpdateSignetImage({userId}, {path})");
            var rows = Signets();
            rows.RemoveAll(r => Convert.ToInt64(r["UserId"]) == userId);
            rows.Add(new Dictionary<string, object> { { "UserId", userId }, { "FSIGNETPATH", path } });
        }
    }

    public static partial class LogServiceHelper
    {
        // Kept in the store's table "T_BAS_OPERATELOG".
        public static void WriteLog(Context ctx, LogObject log)
        {
            FormHost.Record($"LogServiceHelper.WriteLog({log.ObjectTypeId}, {log.OperateName}, {log.Description})");
            List<Dictionary<string, object>> rows;
            if (!PlatformStore.Tables.TryGetValue("T_BAS_OPERATELOG", out rows)) PlatformStore.Tables["T_BAS_OPERATELOG"] = rows = new List<Dictionary<string, object>>();
            rows.Add(new Dictionary<string, object>
            {
                { "FOBJECTTYPEID", log.ObjectTypeId }, { "FOPERATENAME", log.OperateName }, { "FDESCRIPTION", log.Description },
                { "FENVIRONMENT", log.Environment.ToString() }, { "FPKVALUE", log.pkValue }, { "FSUBSYSTEMID", log.SubSystemId }, { "FUSERID", ctx.UserId }
            });
        }
    }

    public static partial class QueryServiceHelper
    {
        // Runs the query on the store's table named by the form id.
        public static DynamicObjectCollection GetDynamicObjectCollection(Context ctx, QueryBuilderParemeter builder)
        {
            var sql = $"SELECT {string.Join(", ", builder.SelectItems.Select(i => "[" + i.Key + "]"))} FROM [{builder.FormId}]"
                + (string.IsNullOrWhiteSpace(builder.FilterClauseWihtKey) ? "" : " WHERE " + builder.FilterClauseWihtKey);
            FormHost.Record($"QueryServiceHelper.GetDynamicObjectCollection({sql})");
            return DBServiceHelper.StoreTables().ContainsKey(builder.FormId) ? DBServiceHelper.Query(sql) : new DynamicObjectCollection();
        }
    }

    public partial class BusinessDataServiceHelper
    {
        public static DynamicObject[] Load(Context ctx, object[] pkValues, DynamicObjectType type)
        {
            return pkValues.Select(pk => LoadSingle(ctx, pk, type)).Where(o => o != null).ToArray();
        }

        // Each record becomes a row of the store's bill (or table) named by its type.
        public static DynamicObject[] Save(Context ctx, DynamicObject[] dataObjects)
        {
            foreach (var data in dataObjects)
            {
                var formId = data.DynamicObjectType.Name;
                FormHost.Record($"BusinessDataServiceHelper.Save({formId}, {string.Join(", ", data.Values.Where(v => !(v.Value is byte[])).Select(v => v.Key + "=" + v.Value))})");
                WriteRow(formId, data);
            }
            return dataObjects;
        }
    }
}
