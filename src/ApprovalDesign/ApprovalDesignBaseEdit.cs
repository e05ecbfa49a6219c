/*
 * Serves as the base for approval-activity property pages. On initialize it embeds two
 * condition-expression subforms and a parameter-passing subform in panels and keeps their page
 * ids. GetValue reads the pre-condition, post-condition and in/out model back from those same
 * pages into the activity, so OnInitialize must run first. It also keeps the repeat-send checkbox
 * consistent with the notification channels. That checkbox is enabled only when at least one
 * channel is checked and all checked channels share the same send time and minute. Disabling it
 * clears the flag and zeroes the repeat interval fields.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Model;
using Kingdee.BOS.Workflow.PlugIns.Expression;
using Kingdee.BOS.Workflow.PlugIns.ProcDesign;
using Newtonsoft.Json;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    /// <summary>
    /// 属性设置插件操作基类
    /// </summary>
    [Description("属性设置插件操作基类（不要在表单中注册）")]
    public abstract class ApprovalDesignBaseEdit : ProcDesignBaseEdit<ActivityExtend>
    {
        /// <summary>
        /// 入条件的页面ID
        /// </summary>
        private string _preConditionPageId;

        /// <summary>
        /// 出条件的页面ID
        /// </summary>
        private string _postConditionPageId;

        /// <summary>
        /// 数据传递的页面ID
        /// </summary>
        private string _inOutModelPageId;

        /// <summary>
        /// The three page ids captured here are the only handles GetValue has for reading the
        /// edited values back.
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // 属性设置之入条件设置之条件表达式
            _preConditionPageId = ShowExpressionForm(_wfElement.Activity.PreCondition, "FPreConditionPanel");
            // 属性设置之出条件设置之条件表达式
            _postConditionPageId = ShowExpressionForm(_wfElement.Activity.PostCondition, "FPostConditionPanel");
            // 属性设置之数据贯通设置之表单传参
            _inOutModelPageId = ProcDesignInOutModelEdit.ShowInOutModelForm(View, "FPanelInOutModel", _wfElement.Process, _wfElement.Activity);
        }

        protected override void GetValue()
        {
            // Overwrites the activity's conditions with whatever the embedded subforms currently
            // hold.
            var activity = _wfElement.Activity;
            // 属性设置之入条件设置之条件表达式
            activity.PreCondition = ExpressionUtils.GetRuleExpression(View, _preConditionPageId);
            // 属性设置之出条件设置之条件表达式
            activity.PostCondition = ExpressionUtils.GetRuleExpression(View, _postConditionPageId);
            // 属性设置之数据贯通设置之表单传参
            ProcDesignInOutModelEdit.GetInOutModel(View, _inOutModelPageId, _wfElement.Process, activity);
        }

        /// <summary>
        /// 显示条件表达式页面
        /// </summary>
        /// <param name="condition">表达式</param>
        /// <param name="tagetKey">目标容器Key</param>
        /// <returns>子页面ID</returns>
        private string ShowExpressionForm(RuleExpression condition, string tagetKey)
        {
            var formParameter = new DynamicFormShowParameter();
            formParameter.FormId = WFDynamicFormConst.ConditionalExpression;
            // A fresh GUID per call gives the pre- and post-condition subforms distinct page ids,
            // so each can be read back separately.
            formParameter.PageId = Guid.NewGuid().ToString();
            formParameter.OpenStyle.ShowType = ShowType.InContainer;
            formParameter.OpenStyle.TagetKey = tagetKey;
            // The tree data and parent page id are passed as JSON strings, while the form id is
            // passed as is.
            formParameter.CustomParams.Add("TreeDataSource", JsonConvert.SerializeObject(ConditionContextData));
            formParameter.CustomParams.Add("ParentPageId", JsonConvert.SerializeObject(View.PageId));
            formParameter.CustomParams.Add("FFormId", _wfElement.FormId);
            // Loads the existing condition into the parameter so the subform opens showing it.
            ExpressionUtils.SetExpressionParameter(condition, formParameter);
            View.ShowForm(formParameter);
            // The caller stores this id to read the expression back later.
            return formParameter.PageId;
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // Toggling the repeat-send box enables or disables its interval fields, while any
            // change to a channel checkbox or its send time or minute re-evaluates whether repeat
            // send is allowed at all.
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FCheckRepeatSend"))
            {
                bool isChecked = ObjectUtils.Object2Bool(Model.GetValue("FCheckRepeatSend"), false);
                SetRepeatNoticeInfo(isChecked);
            }
            else if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FCheckEmail")
                || StringUtils.EqualsIgnoreCase(e.Field.Key, "FCheckMobile")
                || StringUtils.EqualsIgnoreCase(e.Field.Key, "FCheckXunTong")
                || StringUtils.EqualsIgnoreCase(e.Field.Key, "FSendMailTime")
                || StringUtils.EqualsIgnoreCase(e.Field.Key, "FSendMailMinute")
                || StringUtils.EqualsIgnoreCase(e.Field.Key, "FSendSMSTime")
                || StringUtils.EqualsIgnoreCase(e.Field.Key, "FSendSMSMinute")
                || StringUtils.EqualsIgnoreCase(e.Field.Key, "FSendXunTongTime")
                || StringUtils.EqualsIgnoreCase(e.Field.Key, "FSendXunTongMinute"))
            {
                SetCheckRepeatSendEnable();
            }
        }

        public void SetRepeatNoticeInfo(bool isEnabled)
        {
            // Returns without changes when either control is missing from the layout, so pages
            // without these fields are left alone.
            if (View.LayoutInfo.GetControlAppearance("FREPEATNOTICEMINUTE") == null
                || View.LayoutInfo.GetControlAppearance("FREPEATNOTICEMAX") == null)
            {
                return;
            }
            SetControlEnabled("FREPEATNOTICEMINUTE", isEnabled);
            SetControlEnabled("FREPEATNOTICEMAX", isEnabled);
            // When disabled, both values are reset to 0 so that no hidden interval settings
            // remain.
            if (!isEnabled)
            {
                this.View.Model.SetValue("FREPEATNOTICEMINUTE", 0);
                this.View.Model.SetValue("FREPEATNOTICEMAX", 0);
            }
        }

        /// <summary>
        /// 设置防重复发送复选框是否可用
        /// </summary>
        public void SetCheckRepeatSendEnable()
        {
            // Returns without changes when the layout has no repeat-send box.
            if (View.LayoutInfo.GetControlAppearance("FCheckRepeatSend") == null)
            {
                return;
            }
            // This stays false when no channel is checked.
            var enable = false;
            bool emailIsChecked = ObjectUtils.Object2Bool(Model.GetValue("FCheckEmail"), false);
            bool smsIsChecked = ObjectUtils.Object2Bool(Model.GetValue("FCheckMobile"), false);
            bool xunTongIsChecked = ObjectUtils.Object2Bool(Model.GetValue("FCheckXunTong"), false);
            if (emailIsChecked || smsIsChecked || xunTongIsChecked)
            {
                var timeGroup = new System.Collections.Generic.List<int>();
                var minuteGroup = new System.Collections.Generic.List<int>();
                if (emailIsChecked)
                {
                    // Empty or unconvertible values count as 0 because of the default argument.
                    timeGroup.Add(ObjectUtils.Object2Int(Model.GetValue("FSendMailTime"), 0));
                    minuteGroup.Add(ObjectUtils.Object2Int(Model.GetValue("FSendMailMinute"), 0));
                }
                if (smsIsChecked)
                {
                    timeGroup.Add(ObjectUtils.Object2Int(Model.GetValue("FSendSMSTime"), 0));
                    minuteGroup.Add(ObjectUtils.Object2Int(Model.GetValue("FSendSMSMinute"), 0));
                }
                if (xunTongIsChecked)
                {
                    timeGroup.Add(ObjectUtils.Object2Int(Model.GetValue("FSendXunTongTime"), 0));
                    minuteGroup.Add(ObjectUtils.Object2Int(Model.GetValue("FSendXunTongMinute"), 0));
                }
                // Each list holds one entry per checked channel. For example, email at 9/30 and
                // SMS at 9/30 give one distinct time and one distinct minute, so the box is
                // enabled. SMS at 10/30 instead gives two distinct times, so it is disabled. A
                // single checked channel always enables it.
                enable = timeGroup.Distinct().Count() == 1 && minuteGroup.Distinct().Count() == 1;
            }
            SetControlEnabled("FCheckRepeatSend", enable);
            if (!enable)
            {
                // Unchecking the box and calling SetRepeatNoticeInfo(false) also disables and
                // zeroes the interval fields.
                this.Model.SetValue("FCheckRepeatSend", false);
                SetRepeatNoticeInfo(false);
            }
        }
    }
}
