/*
 * Configures an approval flow's operation-invoking service node on its property form. OnInitialize
 * requires the element's activity to be an InvokeOperationActivity and keeps its first action
 * event. SetValue and GetValue then move the name, description, operation number and async flag
 * between that activity/action pair and the form. After data binding, the operation combo is
 * refilled from the form's operation list minus two process-abort operations, and the define-id
 * column is hidden when no process allows it.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.PlugIns.PlugInHelper;
using System.ComponentModel;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Core.DynamicForm.PlugIn;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    [Description("审批流服务节点属性设置插件")]
    public class ApprovalDesignOperationActivityInfo : ApprovalDesignBaseEdit
    {
        private const string KEY_FNAME = "FName";
        private const string KEY_FDES = "FDes";
        private const string KEY_OperationNumber = "FOperationNumber";
        private const string KEY_IsAsyncOperation = "FIsAsyncOperation";
        public const string KEY_DefineId = "FDefineId";

        protected InvokeOperationActivity _activity;
        private InvokeOperationAction _action;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // Any other activity type throws here, so the later methods use _activity without a
            // null check.
            _activity = _wfElement.Activity as InvokeOperationActivity;
            if (_activity == null)
            {
                throw new WorkflowException("InvokeOperationActivity is null!");
            }

            _action = _activity.ActionEvents[0] as InvokeOperationAction;
        }

        public override void AfterBindData(EventArgs e)
        {
            // 操作列表
            this.UpdateOperationList();

            // 如果业务对象不存在，或者没有自定义ID，隐藏已定义Id列
            if (_wfElement.Process == null || !_wfElement.Process.CanDefineIdVisible)
            {
                this.View.GetControl(KEY_DefineId).Visible = false;
            }
        }

        protected override void SetValue()
        {
            this.SetLocaleValue(KEY_FNAME, _activity.DisplayName);
            this.SetLocaleValue(KEY_FDES, _activity.Description);
            SetConstArgument(KEY_OperationNumber, _action.OperationNumber);
            SetConstArgument(KEY_IsAsyncOperation, _action.IsAsyncOperation);
            this.View.Model.SetValue(KEY_DefineId, _activity.ActivityId);
        }

        protected override void GetValue()
        {
            base.GetValue();
            // Name and description are written to both the activity and its action, so the two
            // carry the same text.
            LocaleValue name = GetLocaleValue(KEY_FNAME);
            _activity.DisplayName = name;
            _action.DisplayName = name;

            LocaleValue des = GetLocaleValue(KEY_FDES);
            _activity.Description = des;
            _action.Description = des;
            _action.OperationNumber = GetConstArgument<InArgument<string>>(KEY_OperationNumber);
            _action.IsAsyncOperation = GetConstArgument<InArgument<bool>>(KEY_IsAsyncOperation);
        }

        private void UpdateOperationList()
        {
            // 获取已选的操作
            ComboFieldEditor operationCombo = this.View.GetControl<ComboFieldEditor>(KEY_OperationNumber);
            // The value currently in the combo is read before its items are replaced, and it is
            // passed to the loader along with the form id.
            string selectItem = ObjectUtils.GetString(this.View.Model.GetValue(KEY_OperationNumber));
            var operations = FormOperationsLoader.BuildOperationEnumList(this.Context, _wfElement.FormId, true, selectItem);
            // 过滤不能实现的操作
            RemoveNotImplementOperation(operations);
            operationCombo.SetComboItems(operations);
        }

        private void RemoveNotImplementOperation(List<EnumItem> operations)
        {
            // A null or empty list returns at once, leaving the items as the loader built them.
            if (operations == null || operations.Count <= 0)
            {
                return;
            }

            // 不能实现的操作列表
            HashSet<string> notImp = new HashSet<string>()
            {
                "AbortProcInst", "AbortWithUnAuditProcInst"
            };

            // 允许选择自己本身
            if (_action != null && _action.OperationNumber != null)
            {
                // The operation already saved on the action stays selectable even if it is one of
                // the two blocked ones: with AbortProcInst saved, only AbortWithUnAuditProcInst is
                // removed.
                string operationNumber = _action.OperationNumber.GetConstValue<string>();
                notImp.Remove(operationNumber);
            }

            operations.RemoveAll(x => notImp.Contains(x.EnumId));
        }
    }
}
