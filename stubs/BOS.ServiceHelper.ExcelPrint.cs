// Stand-in for the host platform the plug-ins run on (not that platform): the Excel print setting of a bill form (store table T_BOS_EXCELPRINTSETTING).
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;

namespace Kingdee.BOS.ServiceHelper.ExcelPrint
{
    public static partial class ExcelPrintServiceHelper
    {
        // Row columns: FBILLFORMID, FUSERID, FVALIDATENOTEPERMISSION, FENABLEDTEMPLATES ("id,id,...").
        public static ExcelPrintTemplateSetting GetExcelPrintTemplateSetting(Context ctx, string formId, long userId)
        {
            FormHost.Record($"ExcelPrintServiceHelper.GetExcelPrintTemplateSetting({formId}, {userId})");
            PlatformStore.Tables.TryGetValue("T_BOS_EXCELPRINTSETTING", out var rows);
            var row = rows?.FirstOrDefault(r => Equals(Convert.ToString(Get(r, "FBILLFORMID")), formId) && Convert.ToInt64(Get(r, "FUSERID") ?? 0L) == userId);
            if (row == null) return null;
            return new ExcelPrintTemplateSetting
            {
                ValidateNotePermission = Convert.ToBoolean(Get(row, "FVALIDATENOTEPERMISSION") ?? false),
                EnabledTemplates = Convert.ToString(Get(row, "FENABLEDTEMPLATES")).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            };
        }

        private static object Get(Dictionary<string, object> row, string key)
        {
            return row.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        }
    }

    public partial class ExcelPrintTemplateSetting
    {
        public bool ValidateNotePermission { get; set; }
        public List<string> EnabledTemplates { get; set; } = new List<string>();
        public bool NoteTemplateEnable(string templateId) { return EnabledTemplates.Contains(templateId); }
    }
}
