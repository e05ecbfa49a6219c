/*
 * Routes an assignment's next-handler operations to one of two process engines, chosen once in the
 * constructor from the process type the assignment service reports for the assignment id.
 * ApprovalFlow assignments get only the approval-flow wrapper and all other types get only the
 * workflow wrapper, so each member branches on _prcType and uses only the wrapper that was built.
 * Callers pass the approval result as a string. Approval-flow paths parse it into
 * ApprovalAssignResult, and workflow paths use it as a key into SpecifyNextDealWithList. The
 * chosen reject target is cached here and also pushed to the active wrapper, so later handler
 * queries start from the same choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.BillVersion;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Permission.PlugIn;
using Kingdee.BOS.Core.Permission.PlugIn.Args;
using Kingdee.BOS.Core.MultiLanguage;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Core.Report.PlugIn.Args;
using Kingdee.BOS.Core.SimpleStringTemplate;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Orm.Metadata.EntityElement;
using Kingdee.BOS.BusinessEntity;
using Kingdee.BOS.Orm.DataModel;
using Kingdee.BOS.Orm.Metadata.QueryElement;
using Kingdee.BOS.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Log.DataEntity;
using Kingdee.BOS.FileServer.ProxyService;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using static Kingdee.BOS.Workflow.Models.ApprovalAssignment.NextPersonModel;
using Kingdee.BOS.Workflow.Models.Assignment;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.ApprovalFlow.ServiceHelper;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Core.DynamicForm;
using NextHandleWrapper = Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet.NextHandleWrapper;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.Mobile
{
    /// <summary>
    /// 移动门户审批流处理接口包装
    /// </summary>
    public class MobNextHandleWrapper
    {
        Context _context;
        string _assignId;
        /// <summary>
        /// The WorkFlow default is always overwritten by the service lookup in the constructor, and
        /// the final value decides which of the two wrapper fields below is non-null.
        /// </summary>
        ProcessType _prcType = ProcessType.WorkFlow;
        
        /// <summary>
        /// Built only when the process type is not ApprovalFlow; it stays null for approval-flow
        /// assignments.
        /// </summary>
        AssignNextHandleWrapper _wfNextHandleWrapper;

        /// <summary>
        /// Built only for ApprovalFlow assignments; it stays null for every other process type.
        /// </summary>
        NextHandleWrapper _afNextHandleWrapper;

        public bool ActivityCanSave
        {
            get
            {
                // Only approval flow can report true; for workflow assignments the null check
                // yields false instead of a NullReferenceException.
                return _afNextHandleWrapper != null && _afNextHandleWrapper.ActivityCanSave;
            }
        }

        public Process ProcessDefine
        {
            get
            {
                // Same delegation pattern as most members below: whichever wrapper the constructor
                // built answers.
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    return _afNextHandleWrapper.ProcessDefine;
                }
                return _wfNextHandleWrapper.ProcessDefine;
            }
        }

        public Activity ActivityDefine { 
            get
            {
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    return _afNextHandleWrapper.ActivityDefine;
                }
                return _wfNextHandleWrapper.ActivityDefine;
            }
        }
        public MobNextHandleWrapper(string assignId, Context ctx, Kingdee.BOS.Workflow.Assignment.ApprovalAssign assign) {
            _context = ctx;
            _assignId = assignId;
            // The type is resolved from assignId and ctx alone; the assign argument is handed
            // unchanged to whichever wrapper is created.
            _prcType = AssignmentServiceHelper.GetProcessTypeByAssginId(_context, assignId);
            if (_prcType == ProcessType.ApprovalFlow)
            {
                _afNextHandleWrapper = new NextHandleWrapper(_assignId, _context, assign);
            }
            else
            {
                _wfNextHandleWrapper = new AssignNextHandleWrapper(_assignId, _context, assign);
            }
        }

        /// <summary>
        /// 本单据配置是否允许指定下一步处理人
        /// </summary>
        public bool CanSpecifyNextHandle
        {
            get
            {
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    // For approval flow, the activity's own CanSpecifyNext setting wins whenever
                    // the definition is an ApprovalActivity; the wrapper's value is used only when
                    // the cast gives null.
                    ApprovalActivity act = _afNextHandleWrapper.ActivityDefine as ApprovalActivity;
                    if (act != null)
                    {
                        return act.CanSpecifyNext;
                    }
                    return _afNextHandleWrapper.CanSpecifyNextHandle;
                }
                return _wfNextHandleWrapper.CanSpecifyNextHandle;
            }
        }

        /// <summary>
        /// 当前审批节点是否支持指定下一步处理人
        /// </summary>
        public bool ActivityCanSpecifyNext
        {
            get
            {
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    return _afNextHandleWrapper.ActivityCanSpecifyNext;
                }
                return _wfNextHandleWrapper.ActivityCanSpecifyNext; ;
            }
        }

        /// <summary>
        /// 本次是否允许进行指定下一步处理人
        /// </summary>
        /// <param name="result"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool CanSpecifyNext(string result, out string msg) {
            msg = "";
            bool b = true;
            // The final argument is true, so only the workflow handler's NextPersonModelsList
            // counts. Approval flow returns the same list whatever that flag is.
            NextPersonModelList npList = GetSpecifyNextList(result, true);
            // The result is true unless the list for this result is null or has no models. For
            // example, an approval-flow Consent whose SpecifyNextList holds zero models returns
            // false with the localized message.
            if (npList == null || npList.ModelList == null || npList.ModelList.Count == 0)
            {
                b = false;
                msg = ResManager.LoadKDString("找不到可以指定的审批节点，不能指定下一步处理人！", "002523030015922", SubSystemType.WF);
            }
            return b;
        }

        /// <summary>
        /// 当前审批节点本次是否支持驳回操作
        /// </summary>
        public bool ActivityCanReject
        {
            get
            {
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    return _afNextHandleWrapper.ActivityCanReject;
                }
                return _wfNextHandleWrapper.ActivityCanReject;
            }
        }
        /// <summary>
        /// 本次是否允许驳回
        /// </summary>
        public bool CanReject
        {
            get
            {
                // Approval flow prefers the ApprovalActivity's CanReject setting and falls back to
                // the wrapper's ActivityCanReject when the cast fails.
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    ApprovalActivity act = _afNextHandleWrapper.ActivityDefine as ApprovalActivity;
                    if (act != null)
                    {
                        return act.CanReject;
                    }
                    return _afNextHandleWrapper.ActivityCanReject;
                }
                else
                { 
                    // Workflow assignments always report false here, even when ActivityCanReject
                    // would be true.
                    return false;
                }

            }
        }
        
        /// <summary>
        /// 会签后续审批节点Id列表
        /// </summary>
        /// <returns></returns>
        public List<int> NextCountersignActivityIds
        {
            get { 
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    return _afNextHandleWrapper.NextCountersignActivityIds;
                }
                return _wfNextHandleWrapper.NextCountersignActivityIds;
            }
        }

        public NextPersonModel JumpActivityModel
        {
            get
            {
                // Jump targets exist only for approval flow. For workflow the getter gives null,
                // and the setter below discards the value.
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    return _afNextHandleWrapper.JumpActivityModel;
                }
                return null;
            }
            set { 
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    _afNextHandleWrapper.JumpActivityModel = value;
                }
            }
        }

        public NextPersonModelList JumpActivityModelList
        {
            get                {
                // Same approval-flow-only rule as JumpActivityModel: null for workflow, and writes
                // are dropped.
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    return _afNextHandleWrapper.JumpActivityModelList;
                }
                return null;
            }
            set { 
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    _afNextHandleWrapper.JumpActivityModelList = value;
                }
            }
        }

        /// <summary>
        /// Cache for the reject target. Once it is non-null the getter no longer consults the
        /// wrapper, and the setter keeps the cache and the active wrapper in step.
        /// </summary>
        private NextPersonModel _rejectActivityModel;
        public NextPersonModel RejectActivityModel
        {
            get
            {
                if (_rejectActivityModel == null)
                {
                    if (_prcType == ProcessType.ApprovalFlow)
                    {
                        ApprovalActivity act = _afNextHandleWrapper.ActivityDefine as ApprovalActivity;
                        if (act == null || act.IsRejectStartNode)//发起节点的情况
                        {
                            // When the definition is not an ApprovalActivity or rejects to the
                            // start node, the reject-list model whose ActivityId is 1 is written
                            // into the wrapper before being read back. If no model has that id,
                            // the wrapper keeps its own choice.
                            var firstModel = _afNextHandleWrapper.RejectPersonModelList.ModelList.FirstOrDefault(t => t.ActivityId == 1);
                            if (firstModel != null)
                            {
                                _afNextHandleWrapper.RejectActivityModel = firstModel;
                            }
                        }
                        // A null result is not cached, so the next read repeats the whole lookup.
                        _rejectActivityModel = _afNextHandleWrapper.RejectActivityModel;
                    }
                    else 
                    { 
                        _rejectActivityModel = _wfNextHandleWrapper.RejectActivityModel;
                    }
                }
                return _rejectActivityModel;
            }
            set
            {
                // Writing through both the cache and the wrapper means GetConsentNextHandler and
                // GetHandlerString both see the caller's choice.
                _rejectActivityModel = value;
                if (_prcType == ProcessType.ApprovalFlow)
                {
                    _afNextHandleWrapper.RejectActivityModel = value;
                }
                else
                {
                    _wfNextHandleWrapper.RejectActivityModel = value;
                }
            }

        }

        public NextPersonModelList GetSpecifyNextList(string result, bool onlySelectedModel = true)
        {
            // For approval flow, onlySelectedModel has no effect: Consent maps to SpecifyNextList
            // and Reject to RejectPersonModelList.
            if (_prcType == ProcessType.ApprovalFlow)
            {
                // Enum.Parse throws if result is not a name of ApprovalAssignResult, so
                // approval-flow callers must pass "Consent", "Reject" or another member name
                // exactly. Any member other than Consent or Reject falls through and yields null.
                ApprovalAssignResult apResult = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), result);
                if (apResult == ApprovalAssignResult.Consent)
                {
                    return _afNextHandleWrapper.SpecifyNextList;
                }
                else if (apResult == ApprovalAssignResult.Reject)
                {
                    return _afNextHandleWrapper.RejectPersonModelList;
                }
            }
            else {
                ActivityNextDealWith nextHander;

                // A result with no entry in SpecifyNextDealWithList gives null rather than an
                // exception. When the entry exists, the flag picks NextPersonModelsList (true) or
                // AvailableNextPersonModels (false).
                if (_wfNextHandleWrapper.SpecifyNextDealWithList.TryGetValue(result, out nextHander))
                {
                    if (onlySelectedModel)
                    {
                        return nextHander.NextPersonModelsList;
                    }
                    return nextHander.AvailableNextPersonModels;
                }
            }
            return null;
        }

        /// <summary>
        /// Mirrors GetSpecifyNextList, so the same result string writes to the slot the getter
        /// reads. Unknown workflow keys and approval-flow results other than Consent or Reject are
        /// ignored, and an unparsable approval-flow string throws.
        /// </summary>
        public void SetSpecifyNextList(string result, NextPersonModelList specifyNextList)
        {
            if (_prcType == ProcessType.ApprovalFlow)
            {
                ApprovalAssignResult apResult = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), result);
                if (apResult == ApprovalAssignResult.Consent)
                {
                    _afNextHandleWrapper.SpecifyNextList = specifyNextList;
                }
                else if (apResult == ApprovalAssignResult.Reject)
                {
                    _afNextHandleWrapper.RejectPersonModelList = specifyNextList;
                }
            }
            else
            {
                ActivityNextDealWith nextHander;

                if (_wfNextHandleWrapper.SpecifyNextDealWithList.TryGetValue(result, out nextHander))
                {
                    nextHander.SetNextPersonModels(specifyNextList);
                }
            }
        }
        /// <summary>
        /// Builds a display string of bracketed step names followed by the names of their handlers,
        /// ending each step with a semicolon; it returns an empty string when no list exists for
        /// the result.
        /// </summary>
        public string GetHandlerString(string result) {
            NextPersonModelList npList = GetSpecifyNextList(result);
            string handlerString = "";
            if (npList == null)
            {
                return handlerString;
            }
            // The comparison is exact and case-sensitive. For "Reject", the fetched list only acts
            // as a null guard: just RejectActivityModel is rendered, and it uses ActHandlerList
            // rather than SelectUserList.
            if (result == "Reject")
            {
                NextPersonModel rejectModel = RejectActivityModel;
                if (rejectModel != null)
                {
                    handlerString = DoGetHandlerString(rejectModel.ActivityName, rejectModel.ActHandlerList);
                }
            }
            else {
                // Each call receives the text built so far and appends its own segment, so steps
                // appear in ModelList order.
                foreach (NextPersonModel npModel in npList.ModelList)
                {
                    handlerString = DoGetHandlerString(npModel.ActivityName, npModel.SelectUserList, handlerString);
                }
            }
            return handlerString;
        }
        /// <summary>
        /// Users are deduplicated by Id, and the first Name seen is kept. For example, users
        /// (1,Ann), (2,Bob), (1,Ann) with activity Review and an empty handler give
        /// "[Review]Ann,Bob;". With no users, handler comes back unchanged, so empty steps add
        /// nothing.
        /// </summary>
        private static string DoGetHandlerString(string activityName, IList<UserMember> userList, string handler = "") {
            Dictionary<string, string> handlerDic = new Dictionary<string, string>();
            string stepHanders = "";
            foreach (var handlerTmp in userList)
            {
                if (!handlerDic.ContainsKey(handlerTmp.Id))
                {
                    stepHanders = string.Format("{0}{1},", stepHanders, handlerTmp.Name);
                    handlerDic.Add(handlerTmp.Id, handlerTmp.Id);
                }
            }
            // Each name is written with a trailing comma, so only the final comma is removed here.
            stepHanders = stepHanders.TrimEnd(',');
            if (!string.IsNullOrWhiteSpace(stepHanders))
            {
                handler = string.Format("{0}[{1}]{2};", handler, activityName, stepHanders);
            }
            return handler;
        }
            
        /// <summary>
        /// 获取一步处理的处理人
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public Dictionary<int, IList<UserMember>> GetConsentNextHandler(string result, bool getEmptyList = false) {
            // Approval flow needs result to be an exact ApprovalAssignResult member name,
            // otherwise Enum.Parse throws. Workflow passes the raw string straight through.
            if (_prcType == ProcessType.ApprovalFlow)
            {
                ApprovalAssignResult apResult = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), result);
                if (apResult == ApprovalAssignResult.Consent)
                {
                    return _afNextHandleWrapper.GetConsentNextHandler(getEmptyList);
                }
                else if(apResult == ApprovalAssignResult.Reject)
                {
                    // Reading the property may run its lazy lookup first. The model is then pushed
                    // to the wrapper so GetRejectNextHandler works from the same target the user
                    // saw.
                    if (this.RejectActivityModel != null)
                    {
                        _afNextHandleWrapper.RejectActivityModel = RejectActivityModel;
                    }
                    // The getEmptyList flag is not forwarded on the reject path.
                    return _afNextHandleWrapper.GetRejectNextHandler();
                }
                // Approval-flow results other than Consent and Reject have no next handlers here.
                return null;
            }
            // Every non-approval-flow type reaches the workflow wrapper here, with both result and
            // getEmptyList unchanged.
            return _wfNextHandleWrapper.GetConsentNextHandler(result, getEmptyList);
        }


        public void SetNextHandler(string result, IDictionary<string, object> variables, int postId, IDictionary<string, object> customerVariables = null)
        {
            if (_prcType == ProcessType.ApprovalFlow)
            {
                // customerVariables are forwarded only to the workflow wrapper. Approval flow
                // ignores them and throws if result is not a member name.
                ApprovalAssignResult apResult = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), result);
                _afNextHandleWrapper.SetNextHandler(apResult, variables, postId);
            }
            else
            {
                _wfNextHandleWrapper.SetNextHandler(result, variables, postId, customerVariables);
            }
        }

        /// <summary>
        /// 工作流是否远程跳转
        /// </summary>
        /// <param name="assignResultId"></param>
        /// <returns></returns>
        public bool IsBackwardReject(string assignResultId) {
            bool b = false;
            // Only WorkFlow assignments are asked. Approval flow and any other process type report
            // false.
            if (_prcType == ProcessType.WorkFlow)
            {
                b = _wfNextHandleWrapper.IsBackwardReject(assignResultId);
            }
            return b;
        }
    }
}
