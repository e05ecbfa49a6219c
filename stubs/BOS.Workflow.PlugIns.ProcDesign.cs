// Stand-in for the host platform the plug-ins run on (not that platform): the flow designer's property-page bases and the embedded data-passing page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Model;
using Kingdee.BOS.Workflow.PlugIns.PlugInHelper;
using Newtonsoft.Json;

namespace Kingdee.BOS.Workflow.PlugIns.ProcDesign
{
    // A property page edits a copy of the element from the open parameter: SetValue loads it once the model
    // exists; FBtnOK runs CheckCustomerCondition, then GetValue, and returns the copy; FBtnCancel returns nothing.
    public abstract partial class ProcDesignBaseEdit<T> : AbstractDynamicFormPlugIn where T : ActivityExtend
    {
        public const string ElementKey = "WFElement";

        protected T _wfElement;
        protected FlowDesignContextData _flowDesignContextData;

        protected List<KeyValuePair<string, string>> ConditionContextData { get { return _flowDesignContextData.ConditionContextData; } }
        protected List<KeyValuePair<string, string>> DesignDynamicTextData { get { return _flowDesignContextData.DynamicTextData; } }

        public override void OnInitialize(InitializeEventArgs e)
        {
            var element = View.OpenParameter.GetCustomParameter(ElementKey);
            _wfElement = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(element, FormHost.JsonSettings), FormHost.JsonSettings);
            _flowDesignContextData = _wfElement.DesignContext ?? new FlowDesignContextData();
            if (!string.IsNullOrEmpty(_wfElement.FormId)) FormOperationsLoader.FormOperations[_wfElement.FormId] = _flowDesignContextData.FormOperations;
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            SetValue();
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.Key, "FBtnOK"))
            {
                if (!CheckCustomerCondition()) return;
                try
                {
                    GetValue();
                }
                catch (WorkflowException ex)
                {
                    View.ShowErrMessage(ex.Message);
                    return;
                }
                View.ReturnToParentWindow(_wfElement);
                View.Close();
            }
            else if (StringUtils.EqualsIgnoreCase(e.Key, "FBtnCancel"))
            {
                View.Close();
            }
        }

        protected abstract void SetValue();

        protected abstract void GetValue();

        protected virtual bool CheckCustomerCondition()
        {
            return true;
        }

        protected void SetControlEnabled(string key, bool enabled)
        {
            View.GetControl(key).Enabled = enabled;
        }

        protected void SetConstArgument<TValue>(string key, InArgument<TValue> argument)
        {
            if (argument != null) Model.SetValue(key, argument.GetConstValue<TValue>());
        }

        protected TArg GetConstArgument<TArg>(string key)
        {
            return (TArg)ConstStorageConvert.NewArgument(typeof(TArg), Model.GetValue(key));
        }

        protected void SetConstArgumentForDynamicText(string key, InArgument<string> argument)
        {
            SetConstArgument(key, argument);
        }

        protected TArg GetConstArgumentForDynamicText<TArg>(string key)
        {
            return GetConstArgument<TArg>(key);
        }

        protected void SetLocaleValue(string key, LocaleValue value)
        {
            Model.SetValue(key, value);
        }

        protected LocaleValue GetLocaleValue(string key)
        {
            return DynamicFormModel.LocaleValueOf(null, Model.GetValue(key), Context.UserLocale.LCID);
        }

        private ActionEvent FirstAction
        {
            get { return _wfElement.Activity?.ActionEvents?.FirstOrDefault(); }
        }

        protected void SetParticipantsValue()
        {
            if (FirstAction != null) Model.SetValue("FParticipant", FirstAction.Participants);
        }

        protected void GetParticipantsValue()
        {
            if (FirstAction != null) FirstAction.Participants = Convert.ToString(Model.GetValue("FParticipant"));
        }

        protected void SetMessageParticipantsValue()
        {
            SetParticipantsValue();
        }

        protected void GetMessageParticipantsValue()
        {
            GetParticipantsValue();
        }

        protected bool CheckParticipant()
        {
            if (!string.IsNullOrWhiteSpace(Convert.ToString(Model.GetValue("FParticipant")))) return true;
            View.ShowErrMessage("No participant is set.");
            return false;
        }

        // Every {variable} in the text must be one of the bill's fields offered for dynamic text.
        protected bool CheckDynamicText(string text, string caption)
        {
            foreach (Match match in Regex.Matches(text ?? "", @"\{(\w+)\}"))
            {
                if (!DesignDynamicTextData.Any(d => d.Key == match.Groups[1].Value))
                {
                    View.ShowErrMessage(caption + ": " + match.Value + " is not a field of the bill.");
                    return false;
                }
            }
            return true;
        }
    }

    // The process page (the element's Process).
    public partial class ProcDesignProcessInfo : ProcDesignBaseEdit<ActivityExtend>
    {
        protected override void SetValue() { }

        protected override void GetValue() { }
    }

    // The data-passing page embedded in a node's property page; it holds the node's in/out model.
    public static partial class ProcDesignInOutModelEdit
    {
        public const string FormId = "WF_D_InOutModel";

        public static string ShowInOutModelForm(IDynamicFormView view, string tagetKey, Process process, Activity activity)
        {
            var parameter = new DynamicFormShowParameter { FormId = FormId, PageId = Guid.NewGuid().ToString() };
            parameter.OpenStyle.ShowType = ShowType.InContainer;
            parameter.OpenStyle.TagetKey = tagetKey;
            parameter.CustomComplexParams["InOutModel"] = activity.InOutModel;
            view.ShowForm(parameter);
            return parameter.PageId;
        }

        public static void GetInOutModel(IDynamicFormView view, string pageId, Process process, Activity activity)
        {
            var page = view.GetView(pageId);
            if (page != null) activity.InOutModel = page.OpenParameter.GetCustomParameter("InOutModel") as Dictionary<string, string>;
        }
    }
}

namespace Kingdee.BOS.Workflow.PlugIns.Expression
{
    // The condition page embedded in a node's property page holds its RuleExpression.
    public static partial class ExpressionUtils
    {
        public static void SetExpressionParameter(RuleExpression condition, DynamicFormShowParameter parameter)
        {
            parameter.CustomComplexParams["RuleExpression"] = condition;
        }

        public static RuleExpression GetRuleExpression(IDynamicFormView view, string pageId)
        {
            return view.GetView(pageId)?.OpenParameter.GetCustomParameter("RuleExpression") as RuleExpression;
        }
    }
}
