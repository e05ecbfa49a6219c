// Stand-in for the host platform the plug-ins run on (not that platform): the workflow serializer, process lines, the interactive-event check and the plug-in helpers the task screens call.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Models.Template.Config;
using Kingdee.BOS.WorkflowMember;
using Newtonsoft.Json;

namespace Kingdee.BOS.Workflow.Models.ApprovalAssignment
{
    public partial class WorkflowSerializer
    {
        public static WorkflowSerializer Default { get; } = new WorkflowSerializer();

        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Kingdee.BOS.Core.DynamicForm.FormHost.JsonSettings);
        }

        public T Deserialize<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text, Kingdee.BOS.Core.DynamicForm.FormHost.JsonSettings);
        }
    }
}

namespace Kingdee.BOS.Workflow.Elements
{
    public partial class Process
    {
        public List<Activity> Activities { get; set; } = new List<Activity>();
        public List<Line> Lines { get; set; } = new List<Line>();
    }

    public static partial class WFDynamicFormConst
    {
        public const string ChartFlowWay = "WF_ChartFlowWay";
        public const string CHART_FORMID = "WF_ProcessChart";
    }

    public partial class Line
    {
        public int? SourceId { get; set; }
        public int? TargetId { get; set; }
    }

    // The action events of a node as the task screens read them (a node holds them as a list).
    public partial class ActionEventCollection : IEnumerable<ActionEvent>
    {
        private readonly List<ActionEvent> _items;

        public ActionEventCollection(List<ActionEvent> items)
        {
            _items = items;
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public static implicit operator ActionEventCollection(List<ActionEvent> items)
        {
            return items == null ? null : new ActionEventCollection(items);
        }

        public IEnumerator<ActionEvent> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}

namespace Kingdee.BOS.ApprovalFlow.Elements
{
    public partial class FinalApprovalActivity : Activity
    {
    }
}

namespace Kingdee.BOS.Workflow.ActionEvents
{
    // One line of a node's participants ("User:100", "Post:2", "Role:R1"), with the members it names.
    public partial class ActionParticipant
    {
        public string SchemeType { get; set; }
        public string SchemeName { get; set; }
        public List<IMember> Members { get; set; } = new List<IMember>();
    }
}

namespace Kingdee.BOS.Workflow.Extends
{
    public static partial class WorkflowElementExtend
    {
        public static T GetConstValue<T>(InArgument<T> argument)
        {
            return argument == null ? default(T) : argument.GetConstValue<T>();
        }

        // The participants a node lists, e.g. "User:100,Post:2".
        public static T GetConstValue<T>(this string participants)
        {
            var list = new List<ActionParticipant>();
            foreach (var part in (participants ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split(':');
                var kind = pair[0].Trim();
                var id = pair.Length > 1 ? pair[1].Trim() : "";
                IMember member = kind == "Post" ? new PostMemeber { Id = id } : kind == "Role" ? new RoleMember { Id = id }
                    : kind == "Department" ? new DepartmentMemeber { Id = id } : (IMember)new UserMember { Id = id, ParticipantType = "User" };
                list.Add(new ActionParticipant { SchemeType = kind, SchemeName = part.Trim(), Members = new List<IMember> { member } });
            }
            return (T)(object)list;
        }
    }
}

namespace Kingdee.BOS.Workflow.Kernel
{
    public static partial class WorkflowAttributeHelper
    {
        public static bool HasInteractiveActionEvent(Activity activity, ref ActionEvent actionEvent)
        {
            actionEvent = activity == null ? null : activity.ActionEvents.OfType<ApprovalAction>().FirstOrDefault();
            return actionEvent != null;
        }
    }
}

namespace Kingdee.BOS.Workflow.PlugIns
{
    public static partial class WorkflowPlugInHelper
    {
        public static void SetMenuDockRight(IDynamicFormView view, string barItemKey)
        {
            var bar = view.GetMainBarItem(barItemKey);
            if (bar != null)
            {
                bar.SetCustomPropertyValue("dock", "right");
            }
        }

        public static DynamicFormShowParameter GetShowParameterDiscussList(IDynamicFormView view, string procInstId)
        {
            var param = new DynamicFormShowParameter { FormId = "WF_ProcDiscussList", ParentPageId = view.PageId };
            param.CustomParams.Add("procInstId", procInstId);
            param.OpenStyle.ShowType = ShowType.Modal;
            return param;
        }

        public static DynamicFormShowParameter GetShowParameterChartFlowWay(string procInstId)
        {
            var param = new DynamicFormShowParameter { FormId = WFDynamicFormConst.ChartFlowWay, PageId = Guid.NewGuid().ToString() };
            param.CustomParams.Add("procInstId", procInstId);
            param.OpenStyle.ShowType = ShowType.Modal;
            return param;
        }

        public static void ShowWorkflowChartFormByProcInstId(IDynamicFormView view, string procInstId)
        {
            var param = new DynamicFormShowParameter { FormId = WFDynamicFormConst.CHART_FORMID };
            param.CustomParams.Add("procInstId", procInstId);
            param.OpenStyle.ShowType = ShowType.Modal;
            view.ShowForm(param);
        }

        public static string GetLayoutByBillType(Context ctx, FormMetadata formMetadata, string keyValue)
        {
            return null;
        }

        public static void SetDynamicBarItem(MenuControl menu, ElementControlCollection elementControl, BarDataManager billMenu, string preKey)
        {
            SetDynamicBarItem(null, menu, elementControl, billMenu, preKey);
        }

        public static void SetDynamicBarItem(FormMetadata billMetadata, MenuControl menu, ElementControlCollection elementControl, BarDataManager billMenu, string preKey)
        {
            if (menu == null || billMenu == null)
            {
                return;
            }
            menu.SetCustomPropertyValue("DynamicBarItems", preKey);
        }

        public static bool CheckOperationResult(this IDynamicFormView view, IOperationResult result, OperateOption option, Action<FormResult, IInteractionResult, OperateOption> callback)
        {
            if (result == null)
            {
                return true;
            }
            var warnings = result.ValidationErrors.Where(v => v.Level == ErrorLevel.Warning).Select(v => v.Message).ToList();
            if (result.InteractionContext != null || (warnings.Count > 0 && result.ValidationErrors.All(v => v.Level == ErrorLevel.Warning)))
            {
                var question = result.InteractionContext != null ? result.InteractionContext.SimpleMessage : string.Join(Environment.NewLine, warnings);
                view.ShowMessage(question, MessageBoxOptions.YesNo, answer =>
                {
                    if (answer == MessageBoxResult.Yes)
                    {
                        var retry = option == null ? OperateOption.Create() : option.Copy();
                        callback(new FormResult(answer), null, retry);
                    }
                });
                return false;
            }
            if (!result.IsSuccess)
            {
                var errors = result.ValidationErrors.Select(v => v.Message).Concat(result.OperateResult.Where(r => !r.SuccessStatus).Select(r => r.Message));
                view.ShowErrMessage(string.Join(Environment.NewLine, errors), "");
                return false;
            }
            return true;
        }
    }
}




