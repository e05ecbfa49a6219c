// Stand-in for the host platform the plug-ins run on (not that platform): the mobile plug-in base, the mobile view's contract, its events, list control and open parameters.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Mobile.Metadata.ControlDataEntity;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Mobile.PlugIn.Args;

namespace Kingdee.BOS.Mobile
{
    public partial interface IMobileView : IDynamicFormView
    {
        BusinessInfo BillBusinessInfo { get; }
        Dictionary<string, object> ConcurrentSession { get; }
        void SetActivePageClassName(string className);
        void SetControlCustomProperty(string key, string name, object value);
        void AddHtmlFragments(string path);
        void InvokeMobileClientJsMethod(string name, object arg = null);
        void ShowMessage(string message, MessageBoxOptions options, Action<MessageBoxResult> callback, string title, MessageBoxType type);
    }

    public partial class MobileShowParameter : DynamicFormShowParameter { }

    public partial class MobileListShowParameter : MobileShowParameter
    {
        public bool SyncCallBackAction { get; set; }
        public long UseOrgId { get; set; }
        public string MutilListUseOrgId { get; set; }
        public int ListType { get; set; }
        public ListRegularFilterParameter ListFilterParameter { get; set; } = new ListRegularFilterParameter();
    }
}

namespace Kingdee.BOS.Mobile.PlugIn
{
    // A request the page's script sends to the server (Key names it, Value carries its data).
    public partial class MobileClientRequestEventArgs : EventArgs
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public abstract partial class AbstractMobilePlugin : AbstractDynamicFormPlugIn
    {
        public new IMobileView View { get { return base.View as IMobileView; } }

        public virtual void LabelClick(LabelClickEventArgs e) { }
        public virtual void AfterMobileClientRequest(MobileClientRequestEventArgs e) { }
        public virtual void AfterMobileUpload(MobileUploadEventArgs e) { }
        public virtual void MobileDeleteFile(MobileDeleteFileEventArgs e) { }
    }
}

namespace Kingdee.BOS.Mobile.PlugIn.Args
{
    public partial class LabelClickEventArgs : EventArgs
    {
        public string Key { get; set; }
    }

    public partial class MobileUploadEventArgs : EventArgs
    {
        public List<FiledUploadEntity> FileNameArray { get; set; } = new List<FiledUploadEntity>();
    }

    public partial class MobileDeleteFileEventArgs : EventArgs
    {
        public List<DeleteFileEntity> FileNameArray { get; set; } = new List<DeleteFileEntity>();
    }
}

namespace Kingdee.BOS.Mobile.Metadata.ControlDataEntity
{
    // An uploaded file: FileName is its name in the temp upload folder, OldName the user's file name.
    public partial class FiledUploadEntity
    {
        public string FileName { get; set; }
        public string OldName { get; set; }
        public string FileId { get; set; }
    }

    public partial class DeleteFileEntity
    {
        public string FileID { get; set; }
    }
}

namespace Kingdee.BOS.Mobile.PlugIn.ControlModel
{
    // A list over an entry entity; the rows ticked are its selection (0-based).
    public partial class MobileListViewControl : Control
    {
        private int[] _selected = new int[0];

        public int[] GetSelectedRows() { return _selected; }

        public void SetSelectRows(int[] rows)
        {
            _selected = rows ?? new int[0];
            Record("Selected", null, string.Join(",", _selected));
        }

        public void IsShowCheckBox(bool show) { Record("Property", "ShowCheckBox", show); }
    }
}

namespace Kingdee.BOS.Mobile.ServiceHelper
{
    // Fields that must be filled come from the store's table "FieldMustInput" (rows: FormId, Key).
    public static partial class MobileServiceHelper
    {
        private static bool MustInput(IMobileView view, string key)
        {
            List<Dictionary<string, object>> rows;
            return Kingdee.BOS.ServiceHelper.PlatformStore.Tables.TryGetValue("FieldMustInput", out rows)
                && rows.Exists(r => string.Equals(Convert.ToString(r["FormId"]), view.OpenParameter.FormId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Convert.ToString(r["Key"]), key, StringComparison.OrdinalIgnoreCase));
        }

        // Tells whether the field must be filled; with setStyle, marks the label the rule names as required.
        public static bool IsFieldMustInput(IMobileView view, string key, bool setStyle, Kingdee.BOS.JSON.JSONObject rule = null)
        {
            var must = MustInput(view, key);
            if (must && setStyle) view.SetControlCustomProperty(rule != null && rule.ContainsKey("key") ? Convert.ToString(rule["key"]) : key, "mustInput", true);
            return must;
        }

        // Shows the tip and answers true when a field that must be filled is empty.
        public static bool IsShowFieldMustInptTips(IMobileView view, string key, string labelKey)
        {
            if (!MustInput(view, key) || !string.IsNullOrWhiteSpace(Convert.ToString(view.Model.GetValue(key)))) return false;
            view.ShowErrMessage("必录项不能为空：" + key, labelKey);
            return true;
        }

        public static bool IsNewClient() { return MobileFormHost.NewClient; }
    }
}
