// Stand-in for the host platform the plug-ins run on (not that platform): the form view and data model seen by plug-ins, open parameters, results.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm
{
    public partial interface IDynamicFormView
    {
        Context Context { get; }
        IDataModel Model { get; }
        DynamicFormOpenParameter OpenParameter { get; }
        IDynamicFormView ParentFormView { get; }
        Dictionary<string, object> Session { get; }
        string PageId { get; }
        LayoutInfo LayoutInfo { get; }
        BusinessInfo BusinessInfo { get; }
        BusinessInfo BillBusinessInfo { get; }
        string UserParameterKey { get; }
        StyleManager StyleManager { get; }
        IDynamicFormView GetView(string pageId);
        Control GetControl(string key);
        T GetControl<T>(string key) where T : Control;
        FieldEditor GetFieldEditor(string key, int row);
        T GetFieldEditor<T>(string key, int row) where T : FieldEditor;
        BarItemControl GetMainBarItem(string key);
        BarItemControl GetBarItem(string entityKey, string key);
        MenuControl GetMainMenu();
        void UpdateView(string key);
        void UpdateView(string key, int row);
        void ShowForm(DynamicFormShowParameter parameter);
        void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> callback);
        void ShowMessage(string message);
        void ShowMessage(string message, MessageBoxType type);
        void ShowMessage(string message, MessageBoxOptions options, Action<MessageBoxResult> callback);
        void ShowErrMessage(string message, string title = "", MessageBoxType type = MessageBoxType.Notice);
        void ShowWarnningMessage(string message);
        void ShowOperateResult(OperateResultCollection results, string formId = "BOS_BatchTips");
        void ShowOperateResult(OperateResultCollection results, Action<FormResult> callback, string formId = "BOS_BatchTips");
        void ShowK3Displayer(object model, Action<FormResult> callback, string formId);
        void AddAction(string actionName, object data);
        void SendDynamicFormAction(IDynamicFormView view);
        void SetFormTitle(LocaleValue title);
        void SetInnerTitle(LocaleValue title);
        void ReturnToParentWindow(object returnData);
        void Close();
    }

    public partial interface IDynamicFormViewService
    {
        void MainBarItemClick(string barItemKey);
    }

    // Sets control states by key for a view.
    public partial class StyleManager
    {
        public IDynamicFormView View { get; set; }
        public void SetEnabled(string key, string styleKey, bool enabled) { View.GetControl(key).Enabled = enabled; }
    }

    // The form's data: header values by key, and rows (with "Seq") per entry entity.
    public partial interface IDataModel
    {
        DynamicObject DataObject { get; }
        object GetValue(string key);
        object GetValue(string key, int row);
        void SetValue(string key, object value);
        void SetValue(string key, object value, int row);
        void SetItemValueByID(string key, object id, int row);
        int GetEntryRowCount(string entityKey);
        int GetEntryCurrentRowIndex(string entityKey);
        void SetEntryCurrentRowIndex(string entityKey, int row);
        void CreateNewEntryRow(string entityKey);
        bool DeleteEntryRow(string entityKey, int row);
        void ClearNoDataRow();
    }

    public partial class DynamicFormOpenParameter
    {
        public string FormId { get; set; }
        public string PageId { get; set; }
        public string ParentPageId { get; set; }
        public Dictionary<string, string> CustomParams { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, object> CustomComplexParams { get; set; } = new Dictionary<string, object>();

        public object GetCustomParameter(string key)
        {
            if (CustomComplexParams.TryGetValue(key, out object complex)) return complex;
            return CustomParams.TryGetValue(key, out string value) ? value : null;
        }
    }

    public partial class DynamicFormShowParameter : DynamicFormOpenParameter
    {
        public OpenStyle OpenStyle { get; set; } = new OpenStyle();
    }

    public partial class OpenStyle
    {
        public ShowType ShowType { get; set; }
        public string TagetKey { get; set; }
    }

    public enum ShowType { Default, Modal, InContainer, Embed, MainNewTabPage, MainNewTabPageModelfUndocked }

    public partial class FormResult
    {
        public FormResult(object returnData) { ReturnData = returnData; }
        public object ReturnData { get; set; }
    }

    public partial interface IOperationResult
    {
        bool IsSuccess { get; set; }
        OperateResultCollection OperateResult { get; }
        List<ValidationErrorInfo> ValidationErrors { get; }
        InteractionContext InteractionContext { get; set; }
        string CustomMessageFormId { get; set; }
        DynamicFormShowParameter CustomMessageFormParameter { get; set; }
        object CustomMessageModel { get; set; }
        void MergeResult(IOperationResult other);
    }

    public partial class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; }
        public OperateResultCollection OperateResult { get; } = new OperateResultCollection();
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
        public InteractionContext InteractionContext { get; set; }
        public string CustomMessageFormId { get; set; }
        public DynamicFormShowParameter CustomMessageFormParameter { get; set; }
        public object CustomMessageModel { get; set; }

        public void MergeResult(IOperationResult other)
        {
            if (other == null) return;
            OperateResult.AddRange(other.OperateResult);
            ValidationErrors.AddRange(other.ValidationErrors);
            InteractionContext = InteractionContext ?? other.InteractionContext;
            IsSuccess = IsSuccess && other.IsSuccess;
        }
    }

    public partial class OperateResult
    {
        public object PKValue { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public MessageType MessageType { get; set; }
        public bool SuccessStatus { get; set; }
    }

    public partial class OperateResultCollection : List<OperateResult> { }

    public enum MessageType { Normal, Warning }

    public enum MessageBoxType { Notice, Advise }
    public enum MessageBoxOptions { OK, YesNo }
    public enum MessageBoxResult { None, OK, Cancel, Yes, No }
}
