/*
 * Builds, for one approval assignment, the steps a user can send the work to next: the following
 * steps on approval, steps further along that can be jumped to, and earlier steps that can be
 * rejected back to. The constructor does every lookup: it reads the activity instance and
 * definition for the assignment, asks the workflow service for the next state, walks the process
 * lines for jump targets, and loads the back-activity list for rejections, turning each step into
 * a NextPersonModel. Callers may then pick models or users, and SetNextHandler asks the workflow
 * service for the actual participants of each model and fills its user lists. The
 * GetConsentNextHandler, GetRejectNextHandler and GetRejectPolicyNextHandler methods turn the
 * chosen models into maps from activity id to users. The three activity dictionaries filled during
 * construction are read again by SetNextHandler, so construction must finish before it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Extends.Elements;
using Kingdee.BOS.Workflow.Kernel;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.Models.ServiceArgs;
using Kingdee.BOS.Workflow.PlugIns.PlugInHelper;
using Kingdee.BOS.Workflow.ServiceHelper;
using NextPersonModel = Kingdee.BOS.Workflow.Models.ApprovalAssignment.NextPersonModel;
using KEApprovalAction = Kingdee.BOS.Workflow.ActionEvents.ApprovalAction;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    /// <summary>
    /// 下一步处理人包装类
    /// </summary>
    internal class NextHandleWrapper
    {
        /// <summary>
        /// Backing field for RejectActivityModel; it stays null until a caller sets it or the
        /// getter fills it from the reject list.
        /// </summary>
        private NextPersonModel m_rejectModel;

        #region Properity
        /// <summary>
        /// 上下文
        /// </summary>
        public Context Ctx { get; private set; }

        /// <summary>
        /// 审批单据ID
        /// </summary>
        public string AssignId { get; private set; }

        /// <summary>
        /// 当前流程定义
        /// </summary>
        public Process ProcessDefine { get; private set; }

        /// <summary>
        /// 当前环节
        /// </summary>
        public Activity ActivityDefine { get; private set; }

        /// <summary>
        /// 当前环节ID
        /// </summary>
        public int ActivityID
        {
            // Throws instead of returning a default id, so a caller never works with an id for a
            // step whose definition could not be read for this assignment.
            get
            {
                if (ActivityDefine == null)
                {
                    throw new WorkflowException(ResManager.LoadKDString("节点定义为空！", "002523030015898", SubSystemType.CWEWF));
                }
                return ActivityDefine.ActivityId;
            }
        }

        /// <summary>
        /// 当前环节能否驳回
        /// </summary>
        public bool ActivityCanReject
        {
            get
            {
                // Only approval and manual-operation steps carry a reject flag; any other activity
                // type, and a null definition (the type test fails on null), gives false.
                if (ActivityDefine is ApprovalActivity)
                {
                    return ((ApprovalActivity)ActivityDefine).CanReject;
                }
                else if (ActivityDefine is ManualOperationActivity)
                {
                    return ((ManualOperationActivity)ActivityDefine).CanReject;
                }
                return false;
            }
        }

        /// <summary>
        /// Only manual-operation steps have a save flag; approval steps and every other type give
        /// false.
        /// </summary>
        public bool ActivityCanSave
        {
            get
            {
                if (ActivityDefine is ManualOperationActivity)
                {
                    return ((ManualOperationActivity)ActivityDefine).CanSave;
                }
                return false;
            }
        }

        /// <summary>
        /// 当前环节能否指定后继环节
        /// </summary>
        public bool ActivityCanSpecifyNext
        {
            get
            {
                // Same type dispatch as ActivityCanReject, reading the specify-next flag instead.
                if (ActivityDefine is ApprovalActivity)
                {
                    return ((ApprovalActivity)ActivityDefine).CanSpecifyNext;
                }
                else if (ActivityDefine is ManualOperationActivity)
                {
                    return ((ManualOperationActivity)ActivityDefine).CanSpecifyNext;
                }
                return false;
            }
        }

        /// <summary>
        /// 活动实例
        /// </summary>
        public string ActivityInstanceID { get; private set; }

        /// <summary>
        /// 下一步处理人模型列表
        /// </summary>
        public NextPersonModelList SpecifyNextList { get; set; }

        /// <summary>
        /// 驳回下一步的处理人模型列表
        /// </summary>
        public NextPersonModel RejectActivityModel
        {
            get
            {
                // Lazy default: the first read picks the first reject model, in the order
                // InitRejectActList added them. If that list is empty the field stays null and the
                // lookup repeats on the next read.
                if (m_rejectModel == null)
                {
                    m_rejectModel = RejectPersonModelList.ModelList.FirstOrDefault();
                }

                return m_rejectModel;
            }
            set
            {
                m_rejectModel = value;
            }
        }

        /// <summary>
        /// 驳回记录的模型列表
        /// </summary>
        public NextPersonModelList RejectPersonModelList { get; set; }

        /// <summary>
        /// 跳转环节的模型
        /// </summary>
        public NextPersonModel JumpActivityModel { get; set; }

        /// <summary>
        /// 跳转环节的模型
        /// </summary>
        public NextPersonModelList JumpActivityModelList { get; set; }

        /// <summary>
        /// 是否条件分支流程
        /// </summary>
        public bool IsBranchflow { get; private set; }


        /// <summary>
        /// 会签环节的Id列表
        /// </summary>
        public List<int> NextCountersignActivityIds { get; private set; }

        /// <summary>
        /// 会签环节及其上级环节的Id列表
        /// </summary>
        public List<int> RejectCountersignActivityIds { get; private set; }
        #endregion

        /// <summary>
        /// 初始化下一步处理人包装类
        /// </summary>
        /// <param name="assignId">审批单据ID</param>
        /// <param name="ctx">上下文</param>
        public NextHandleWrapper(string assignId, Context ctx)
            : this(assignId, ctx, null)
        {            
        }

        /// <summary>
        /// Activity definitions keyed by activity id: the next steps found by GetNextAct, the jump
        /// targets found by GetCanJumpActivities, and the steps from the back-activity list.
        /// SetNextHandler uses them to find the definition behind each model.
        /// </summary>
        Dictionary<int, Activity> _dictNextActivitys = new Dictionary<int, Activity>();
        Dictionary<int, Activity> _dictJumpActivitys = new Dictionary<int, Activity>();
        Dictionary<int, Activity> _dictRejectactivitys = new Dictionary<int, Activity>();

        bool _canSpecifyNextHandle = true;
        /// <summary>
        /// 初始化下一步处理人包装类
        /// </summary>
        /// <param name="assignId">审批单据ID</param>
        /// <param name="ctx">上下文</param>
        /// <param name="assign">审批对象,可以为null</param>
        public NextHandleWrapper(string assignId, Context ctx, ApprovalAssign assign)
        {
            // AssignId and Ctx are set first because InitParameter reads both, and the two
            // countersign lists must exist before it runs, since building the models appends to
            // them.
            AssignId = assignId;
            Ctx = ctx;
            NextCountersignActivityIds = new List<int>();
            RejectCountersignActivityIds = new List<int>();
            InitParameter(assign);           
        }

        /// <summary>
        /// 是够可以下一步
        /// </summary>
        public bool CanSpecifyNextHandle
        {
            get
            {
                return _canSpecifyNextHandle;
            }
        }

        private void InitParameter(ApprovalAssign assign)
        {
            // The instance id and definition are read before the lists are built: GetNextAct
            // queries the next state by ActivityInstanceID and starts the jump search from
            // ActivityDefine.
            ActivityInstanceID = AssignmentServiceHelper.GetActInstIdByAssignId(Ctx, AssignId);
            ActivityDefine = AssignmentServiceHelper.GetActDefineByAssignId(Ctx, AssignId, out bool isBranchflow);
            IsBranchflow = isBranchflow;
            
            // Next steps are built before reject steps; GetNextAct also sets ProcessDefine, which
            // the jump search reads.
            InitSpecifyNextList(assign);
            InitRejectActList();
        }

        /// <summary>
        /// 初始化下一步环节
        /// </summary>
        /// <param name="assign">审批对象</param>
        private void InitSpecifyNextList(ApprovalAssign assign)
        {
            // GetNextAct returns the next steps and replaces the jump dictionary through the ref
            // argument. A step whose model comes back null stays in _dictNextActivitys but is not
            // added to SpecifyNextList.
            this._dictNextActivitys = GetNextAct(assign, ref this._dictJumpActivitys);
            SpecifyNextList = new NextPersonModelList();
            NextPersonModel model;
            foreach (Activity act in _dictNextActivitys.Values)
            {
                model = NewNextPersonModel(act);
                if (model != null)
                {
                    SpecifyNextList.ModelList.Add(model);
                }
            }
            NextPersonModel jumpModel;
            JumpActivityModelList = new NextPersonModelList();
            // Jump models are built the same way, so a jump target without an approval action is
            // also left out of JumpActivityModelList.
            foreach (var item in _dictJumpActivitys)
            {
                jumpModel = NewNextPersonModel(item.Value);
                if (jumpModel != null)
                {
                    JumpActivityModelList.ModelList.Add(jumpModel);
                }
            }
        }

        /// <summary>
        /// 获取一步环节
        /// </summary>
        /// <param name="assign">返回跳转环节</param>
        /// <returns></returns>
        private Dictionary<int, Activity> GetNextAct(ApprovalAssign assign, ref Dictionary<int, Activity> dctJumpActivitys)
        {
            Dictionary<int, Activity> dictNextActivitys = new Dictionary<int, Activity>();
            
            // The next state is queried for the current activity instance, with extra variables
            // that tell the service about a pending reject-return step and the current post.
            GetNextStateArgs args = new GetNextStateArgs(ActivityInstanceID, null);
            IDictionary<string, object> eps = new Dictionary<string, object>();
            args.SetCustomerVariables(eps);
            // The reject-return step is passed only when it is a positive id; zero or a negative
            // value adds nothing.
            if (assign != null && assign.RejectReturnAct > 0)
            {
                eps.Add("KeyRejectReturnAct", assign.RejectReturnAct);
            }

            List<KeyValuePair<int, string>> posts;
            // Only the key of the first valid post is passed, even when the assignment has several
            // valid posts.
            if (assign != null && !string.IsNullOrWhiteSpace(assign.AssignId))
            {
                posts = ParticipantHelper.GetValidPosts(Ctx, assign.AssignId);
                if (posts != null && posts.Count > 0)
                {
                    eps.Add("KeyPreCurrentPostId", posts[0].Key);
                }
            }
            GetNextStateResult result = BOSWorkflowServiceHelper.GetNextState(Ctx, args);

            // ProcessDefine is set here as a side effect, and GetCanJumpActivities relies on it
            // being set before it runs.
            ProcessDefine = result.Process;
            List<Activity> actList = result.NextActivities;
            // With no next activities the result is empty and the jump dictionary is left as the
            // caller passed it.
            if (actList == null || actList.Count == 0)
            {
                return dictNextActivitys;
            }

            foreach (Activity act in actList)
            {
                // Only approval and manual-operation steps are kept; other activity types in the
                // result are dropped, and a repeated id keeps the last activity seen.
                if (act is ApprovalActivity || act is ManualOperationActivity)
                {
                    dictNextActivitys[act.ActivityId] = act;
                }
            }

            // Jump targets are searched only when exactly one interactive next step remains; with
            // zero or several, the jump dictionary is not touched.
            if (dictNextActivitys.Count != 1)
            {
                return dictNextActivitys;
            }
            else
            {
                Activity act = dictNextActivitys.ElementAt(0).Value;
                MapStateResult status = MapStateResult.None;
                result.NextActivitieStatus.TryGetValue(act.ActivityId, out status);
                // The jump search runs only when the service reports the single next step's graph
                // status as Converged. For example, next steps {5} with status Converged start a
                // search from the current step's outgoing line.
                if (status == MapStateResult.Converged) //图形状态为会聚
                {
                    List<int> activityIdsStock = new List<int>();
                    // The search starts from the current step, not from the next step, and the
                    // list records every target visited so far.
                    List<Activity> lstJumpToList = GetCanJumpActivities(ActivityDefine, ref activityIdsStock);
                    dctJumpActivitys.Clear();
                    foreach (Activity item in lstJumpToList)
                    {
                        dctJumpActivitys[item.ActivityId] = item;
                    }
                }

                return dictNextActivitys;
            }
        }

        /// <summary>
        /// 递归获取可跳转到环节
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="activityIdsStock"></param>
        /// <returns></returns>
        private List<Activity> GetCanJumpActivities(Activity activity, ref List<int> activityIdsStock)
        {
            List<Activity> result = new List<Activity>();
            List<int> outTargetIds = new List<int>();
            // Walks a straight chain of steps. The chain goes on only while each step has exactly
            // one outgoing line, the target is new, exists, is neither final, a non-jumpable
            // approval step nor a manual step, and has at most one incoming line. Example:
            // A→B→C→D, where B and C are jumpable approval steps with one incoming line and D is
            // final; from A the result is B, C, D, keeping those with an interactive action event.
            foreach (Line link in ProcessDefine.Lines)
            {
                if (link.SourceId == activity.ActivityId && link.TargetId.HasValue)
                {
                    outTargetIds.Add(Convert.ToInt32(link.TargetId));
                }
            }

            // 有N个出连线，不支持跳过环节，因为无法确定跳转到连线的目标环节
            if (outTargetIds.Count != 1)
            {
                return result;
            }

            var targetId = outTargetIds[0];
            // The same visited list is passed down through the recursion, so a cycle in the lines
            // ends the search instead of recursing forever.
            if (activityIdsStock.Contains(targetId))
            {
                // 防止死循环
                return result;
            }
            activityIdsStock.Add(targetId);

            // A line whose target id matches no activity in the definition ends the search with
            // what has been found so far.
            Activity targetAct = ProcessDefine.Activities.FirstOrDefault(t => t.ActivityId == targetId);
            if (targetAct == null)
            {
                return result;
            }

            ActionEvent actionEvent = null;
            // The target is added before the stop checks below, so the step that ends the chain
            // can itself be a jump target when it has an interactive action event.
            if (WorkflowAttributeHelper.HasInteractiveActionEvent(targetAct, ref actionEvent))
            {
                result.Add(targetAct);
            }

            // 碰到结束节点，不再往后寻找
            if(targetAct is FinalApprovalActivity)
            {
                return result;
            }
            else if(targetAct is ApprovalActivity)
            {
                // 目标环节，不可跳转
                if(!((ApprovalActivity)targetAct).CanJump)
                {
                    // 如果是审批环节但是不允许跳转，则不再往后寻找
                    return result;
                }
            }
            else if(targetAct is ManualOperationActivity)
            {
                // 如果是人工操作环节，则不允许跳转，则不再往后寻找
                return result;
            }

            // 判断该环节是否唯一的进入连线
            // 有N个出连线，不支持跳过环节，因为无法确定跳转到连线的目标环节，
            // 目标环节的进入连线可能会有图形条件，环节会聚特性等影响
            List<int> inSourceIds = new List<int>();
            // Incoming lines are counted on the target; a line with no source id is not counted.
            foreach (Line link in ProcessDefine.Lines)
            {
                if (link.TargetId == targetAct.ActivityId)
                {
                    if (link.SourceId.HasValue)
                    {
                        inSourceIds.Add(Convert.ToInt32(link.SourceId));
                    }
                }
            }

            // A target with several incoming lines stays in the result but the search does not go
            // past it.
            if (inSourceIds.Count > 1)
            {
                return result;
            }

            // Results come out in chain order, nearest step first, since each level adds its own
            // target before appending the deeper ones.
            List<Activity> lstTargetNext = GetCanJumpActivities(targetAct, ref activityIdsStock);
            result.AddRange(lstTargetNext);

            return result;
        }


        /// <summary>
        /// 初始化下一步处理人模型
        /// </summary>
        /// <param name="act"></param>
        /// <returns></returns>
        private NextPersonModel NewNextPersonModel(Activity act)
        {
            NextPersonModel model = new NextPersonModel();
            model.ActivityId = act.ActivityId;
            model.ActivityName = act.DisplayName;
            // The countersign id is recorded before the null check, from the first action event
            // only.
            SetCountersignActivityId(act, this.NextCountersignActivityIds);

            // The predicate only matches KEApprovalAction, so the cast cannot fail; a step without
            // one gives a null model and is not offered as a next step.
            KEApprovalAction defaultParticipant = (KEApprovalAction)act.ActionEvents.FirstOrDefault(p => p is KEApprovalAction);
            if (defaultParticipant == null)
                return null;

            // Only the first constant participant sets the scheme type; with no participants the
            // model keeps its default scheme type.
            ActionParticipant[] arrParticipant = defaultParticipant.Participants.GetConstValue<IEnumerable<ActionParticipant>>().ToArray();
            if (arrParticipant.Length > 0)
            {
                model.ApprovalParticipantSchemeType = arrParticipant[0].SchemeType;
            }
            InitModelPolicy(model, defaultParticipant);
            return model;
        }

        /// <summary>
        /// 获取可配置参与者的节点的默认的参与者策略
        /// </summary>
        /// <param name="model"></param>
        /// <param name="approvalAction"></param>
        private void InitModelPolicy(NextPersonModel model, KEApprovalAction approvalAction)
        {
        }

        /// <summary>
        /// 获取参与者类型的文字描述
        /// </summary>
        /// <param name="member"></param>
        /// <returns></returns>
        private string ParticipantTypeStr(IMember member)
        {
            // The first matching member type decides the label; a member of any other type gives
            // an empty string.
            if (member is UserMember)
            {
                return ResManager.LoadKDString("用户", "002523030015901", SubSystemType.CWEWF);
            }
            else if (member is DepartmentMemeber)
            {
                return ResManager.LoadKDString("部门", "002523030015904", SubSystemType.CWEWF);
            }
            else if (member is PostMemeber)
            {
                return ResManager.LoadKDString("岗位", "002523030015907", SubSystemType.CWEWF);
            }
            else if (member is RoleMember)
            {
                return ResManager.LoadKDString("角色", "002523030015910", SubSystemType.CWEWF);
            }
            else if (member is StaffMember)
            {
                return ResManager.LoadKDString("职员", "002523030015913", SubSystemType.CWEWF);
            }
            else if (member is ReportLineMemeber)
            {
                return ResManager.LoadKDString("汇报关系", "002523030015916", SubSystemType.CWEWF);
            }
            else if (member is VariableMember)
            {
                return ResManager.LoadKDString("流程变量", "002523030015919", SubSystemType.CWEWF);
            }

            return "";
        }

        /// <summary>
        /// 初始化驳回节点列表
        /// </summary>
        private void InitRejectActList()
        {
            RejectPersonModelList = new NextPersonModelList();
            // The back-activity list for the current instance supplies, for each earlier step, its
            // definition, its instance id and the users recorded on it.
            List<RejectActModel> actInstList = ProcManageServiceHelper.GetBackActInstList(Ctx, ActivityInstanceID);
            NextPersonModel model;
            foreach (RejectActModel item in actInstList)
            {
                // Dictionary.Add throws ArgumentException if two entries in the list share an
                // activity id.
                _dictRejectactivitys.Add(item.ActivityId, item.ActivityDefine);
                SetCountersignActivityId(item.ActivityDefine, this.RejectCountersignActivityIds);
                model = new NextPersonModel();
                // ActHandlerList keeps the users recorded on that step; GetRejectNextHandler falls
                // back to it when nothing is selected.
                model.ActHandlerList = item.UserList;
                model.ActivityId = item.ActivityId;
                model.ActivityInst = item.ActInstId;
                model.ActivityName = item.ActivityDefine.DisplayName;
                // A step without an approval action is still recorded in the reject activity
                // dictionary, but it is not offered as a reject target in the model list.
                KEApprovalAction defaultParticipant = (KEApprovalAction)item.ActivityDefine.ActionEvents.FirstOrDefault(p => p is KEApprovalAction);
                if (defaultParticipant != null)
                {
                    ActionParticipant[] arrParticipant = defaultParticipant.Participants.GetConstValue<IEnumerable<ActionParticipant>>().ToArray();
                    if (arrParticipant.Length > 0)
                    {
                        model.ApprovalParticipantSchemeType = arrParticipant[0].SchemeType;
                    }
                    InitModelPolicy(model, defaultParticipant);

                    // 如果是发起节点则默认驳回到制单人
                    if (item.ActivityId == 1)
                    {
                        model.UserList = item.UserList;
                        model.SelectUserList = item.UserList;
                    }
                    RejectPersonModelList.ModelList.Add(model);
                }               
            }
        }


        /// <summary>
        /// 尝试将会签环节加入到指定的列表中
        /// </summary>
        /// <param name="act">尝试加入会签环节的环节实例</param>
        /// <param name="activityIds">会签环节列表</param>
        private void SetCountersignActivityId(Activity act, List<int> activityIds)
        {
            // Only the first action event and only its first vote rule are read; the step id is
            // appended when that rule is a countersign. Ids are appended without a duplicate
            // check.
            if (act is ApprovalActivity || act is ManualOperationActivity)
            {
                KEApprovalAction approval = act.ActionEvents[0] as KEApprovalAction;
                if (approval != null && approval.VoteRule != null)
                {
                    IEnumerable<VoteRule> voteRules = approval.VoteRule.GetConstValue<IEnumerable<VoteRule>>();
                    if (voteRules != null && voteRules.Count() > 0)
                    {
                        VoteRule voteRule = voteRules.ElementAt(0);
                        if (voteRule.IsCountersign)
                        {
                            activityIds.Add(act.ActivityId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 能否指定下一步骤
        /// </summary>
        /// <param name="msg">提示信息</param>
        /// <returns>真假值</returns>
        public bool CanSpecifyNext(out string msg)
        {
            // Returns false with a localized message only when no next step model was built; the
            // message is empty when the result is true.
            msg = "";
            bool result = true;
            if (SpecifyNextList.ModelList.Count == 0)
            {
                result = false;
                msg = ResManager.LoadKDString("找不到可以指定的审批节点，不能指定下一步处理人！", "002523030015922", SubSystemType.CWEWF);
            }

            return result;
        }

        /// <summary>
        /// 能否驳回
        /// </summary>
        /// <param name="msg">提示信息</param>
        /// <returns>真假值</returns>
        public bool CanReject(out string msg)
        {
            // Same check on the reject models; a list emptied by filtering out steps without an
            // approval action also yields false.
            msg = "";
            bool result = true;
            if (RejectPersonModelList.ModelList.Count == 0)
            {
                result = false;
                msg = ResManager.LoadKDString("当前节点为第一个审批节点，没有可驳回的节点！", "002523030015925", SubSystemType.CWEWF);
            }

            return result;
        }

        /// <summary>
        /// 获取指定的处理人员
        /// </summary>
        /// <param name="getEmptyList">是否获取下一步处理人员列表为空的环节</param>
        /// <returns>处理人员字典</returns>
        public Dictionary<int, IList<UserMember>> GetConsentNextHandler(bool getEmptyList = false)
        {
            Dictionary<int, IList<UserMember>> dctNextHandler = new Dictionary<int, IList<UserMember>>();
            List<NextPersonModel> persionModelList = new List<NextPersonModel>();
            // A chosen jump model replaces the next steps: when JumpActivityModel is set,
            // SpecifyNextList is ignored.
            if(this.JumpActivityModel != null)
            {
                persionModelList.Add(this.JumpActivityModel);
            }
            else if(this.SpecifyNextList != null)
            {
                persionModelList.AddRange(this.SpecifyNextList.ModelList);

            }
           

            foreach (NextPersonModel model in persionModelList)
            {
                // By default only models with selected users are returned. Example: model 5 with
                // [u1] and model 6 with nothing gives {5: [u1]}; with getEmptyList true it gives
                // {5: [u1], 6: its empty or null list}.
                if (getEmptyList || !ListUtils.IsEmpty(model.SelectUserList))
                {
                    dctNextHandler.Add(model.ActivityId, model.SelectUserList);
                }
            }

            return dctNextHandler;
        }

        /// <summary>
        /// 获取驳回指定的处理人员
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, IList<UserMember>> GetRejectNextHandler()
        {
            Dictionary<int, IList<UserMember>> dctNextHandler = new Dictionary<int, IList<UserMember>>();
            // Reading RejectActivityModel may trigger its lazy default. The result has at most one
            // entry.
            if (this.RejectActivityModel != null)
            {
                // For RejectTo, the selected users are used when present, otherwise the users
                // recorded on the step. For any other policy the step is included only when users
                // are selected.
                if (this.RejectActivityModel.RejectPolicy == RejectPolicy.RejectTo)
                {
                    if (ListUtils.IsEmpty(this.RejectActivityModel.SelectUserList))
                    {
                        dctNextHandler.Add(this.RejectActivityModel.ActivityId, this.RejectActivityModel.ActHandlerList);
                    }
                    else
                    {
                        dctNextHandler.Add(this.RejectActivityModel.ActivityId, this.RejectActivityModel.SelectUserList);
                    }
                }
                else if (!ListUtils.IsEmpty(this.RejectActivityModel.SelectUserList))
                {
                    dctNextHandler.Add(this.RejectActivityModel.ActivityId, this.RejectActivityModel.SelectUserList);
                }
            }
            return dctNextHandler;
        }

        /// <summary>
        /// 驳回驳回弹出界面上的参与者策略
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, IList<UserMember>> GetRejectPolicyNextHandler()
        {
            Dictionary<int, IList<UserMember>> dctNextHandler = new Dictionary<int, IList<UserMember>>();
            if (this.RejectActivityModel != null)
            {
                // Unlike GetRejectNextHandler, recorded handlers win over the selection here
                // whenever the policy is RejectTo and they are not empty.
                if (this.RejectActivityModel.RejectPolicy == RejectPolicy.RejectTo
                    && !ListUtils.IsEmpty(this.RejectActivityModel.ActHandlerList))
                {
                    dctNextHandler.Add(this.RejectActivityModel.ActivityId, this.RejectActivityModel.ActHandlerList);
                }
                else if (!ListUtils.IsEmpty(this.RejectActivityModel.SelectUserList))
                {
                    dctNextHandler.Add(this.RejectActivityModel.ActivityId, this.RejectActivityModel.SelectUserList);
                }
            }
            return dctNextHandler;
        }

        /// <summary>
        /// 通过审批结果设置处理人
        /// 包括 IDictionary&lt;string, object&gt; variables
        /// </summary>
        /// <param name="approvalResult">审批结果</param>
        /// <param name="variables">流程上下文</param>
        public void SetNextHandler(ApprovalAssignResult approvalResult, System.Collections.Generic.IDictionary<string, object> variables, int postId, IDictionary<string, object> customerVariables = null)
        {
            //使用dctActivity表示两种情况下（同意/驳回）的环节列表
            //使用lstPerson表示两种情况下（同意/驳回）的设置人界面得到的模型
            Dictionary<int, Activity> dctActivity = new Dictionary<int, Activity>();
            List<NextPersonModel> lstPerson = new List<NextPersonModel>();
            // For any result other than Consent or Reject both collections stay empty, so no
            // participants are resolved and the jump pass is skipped.
            if (approvalResult == ApprovalAssignResult.Consent)
            {
                dctActivity = _dictNextActivitys;
                lstPerson = this.SpecifyNextList.ModelList;
            }
            else if (approvalResult == ApprovalAssignResult.Reject)
            {
                dctActivity = _dictRejectactivitys;
                lstPerson = this.RejectPersonModelList.ModelList;
            }

            //将环节转为字典
            Dictionary<int, NextPersonModel> dctPersionModel = lstPerson.ToDictionary(p => p.ActivityId);
            foreach (NextPersonModel item in lstPerson)
            {
                Activity activity;
                if (!dctActivity.TryGetValue(item.ActivityId, out activity))
                {
                    //如果环节为空则默认创建一个审批环节
                    //dctActivity为空的情况是驳回到设置人界面提供的环节而非驳回到流程定义的环节这时候并不会用到activity
                    activity = new ApprovalActivity();
                }

                // Each model is resolved in list order, and every call writes
                // KeyIsActionResultReject into the shared variables dictionary.
                GetPreNextHandler(activity, approvalResult, variables, postId, item, customerVariables);
            }

            if (approvalResult == ApprovalAssignResult.Consent)
            {
                ////选择后继节点时，考虑跳跃后继节点的情况； 选择驳回节点时，不考虑跳跃节点的情况 
                foreach (NextPersonModel item in this.JumpActivityModelList.ModelList)
                {
                    Activity activity;
                    if (!_dictJumpActivitys.TryGetValue(item.ActivityId, out activity))
                    {
                        activity = new ApprovalActivity();
                    }

                    // The jump pass runs after the next-step pass, so a jump step that is also a
                    // next step can copy participants that are already resolved.
                    GetJumpPreNextHandler(dctPersionModel, activity, approvalResult, variables, postId, item);
                }
            }
        }

        /// <summary>
        /// 获取处理人（将生成的处理人绑定到参数item上）
        /// </summary>
        /// <param name="activity">节点</param>
        /// <param name="approvalResult">审批结果</param>
        /// <param name="variables">全局变量</param>
        /// <param name="postId">岗位</param>
        /// <param name="item"></param>
        /// <param name="customerVariables"></param>
        private void GetPreNextHandler(Activity activity, ApprovalAssignResult approvalResult, System.Collections.Generic.IDictionary<string, object> variables, int postId, NextPersonModel item, IDictionary<string, object> customerVariables = null)
        {
            // A null customerVariables is replaced with a new dictionary; otherwise the caller's
            // dictionary is changed in place, like variables on the next line.
            customerVariables = customerVariables ?? new Dictionary<string, object>();
            customerVariables["KeyIsActionResultReject"] = approvalResult == ApprovalAssignResult.Reject ? true : false;
            variables["KeyIsActionResultReject"] = approvalResult == ApprovalAssignResult.Reject ? true : false;
            GetPreNextHandlerArgs args = new GetPreNextHandlerArgs
            {
                ActInstId = ActivityInstanceID,
                Activity = activity,
                NextHandler = GetRejectNextHandler(),
                PostId = postId,
                TargetStateKey = item.ActivityId,
                Variables = variables,
                CustomerVariables = customerVariables
            };

            try
            {
                // Only KDException is caught: it is logged and the model gets an empty participant
                // list, so its user lists become empty. Other exceptions propagate to the caller.
                item.ActualParticipantsList = BOSWorkflowServiceHelper.GetPreNextHandler(Ctx, args);
            }
            catch (KDException ex)
            {
                Logger.Error("NextHandleWrapper", "解析下一步处理人出错", ex);
                item.ActualParticipantsList = new List<ActualParticipants>();
            }

            // Users from every participant entry are flattened into one list; a user listed under
            // two entries appears twice.
            List<UserMember> userList = new List<UserMember>();
            foreach (var actualParticipant in item.ActualParticipantsList)
            {
                userList.AddRange(actualParticipant.ActualUserMember);
            }

            //驳回时查看系统参数设置，决定能否在界面修改。
            //在拿到处理人是同意下一步处理人，否则不同意下一步处理人
            //1.如果系统参数未设置（默认在界面显示出来）
            //2.如果系统参数设置为能，则显示
            if (approvalResult == ApprovalAssignResult.Reject)
            {
                // The system parameter is loaded on each call. FRejectToParticipants true gives
                // BackTo; false, or a value Object2Bool cannot read (default false), gives
                // RejectTo.
                DynamicObject systemParameter = SystemParameterServiceHelper.Load(Ctx, 0, 0, "WF_SystemParameter", 0, true);
                bool isRejectParticipant = ObjectUtils.Object2Bool(systemParameter["FRejectToParticipants"], false);
                if (isRejectParticipant)
                {
                    item.RejectPolicy = RejectPolicy.BackTo;
                }
                else
                {
                    item.RejectPolicy = RejectPolicy.RejectTo;
                }
            }

            // Both lists are overwritten except when rejecting to a step whose definition is a
            // StartActivity. That case keeps the lists already on the model, such as the recorded
            // users InitRejectActList sets for step 1. The placeholder ApprovalActivity never
            // takes this exception.
            if (approvalResult != ApprovalAssignResult.Reject || !(activity is StartActivity))
            {
                item.UserList = userList;
                item.SelectUserList = userList;
            }
        }

        /// <summary>
        /// 获取跳转环节处理人（将生成的处理人绑定到参数item上）
        /// </summary>
        /// <param name="dctNextPersionModel">下一步环节字典</param>
        /// <param name="activity">节点</param>
        /// <param name="approvalResult">审批结果</param>
        /// <param name="variables">全局变量</param>
        /// <param name="postId">岗位</param>
        /// <param name="item"></param>
        private void GetJumpPreNextHandler(Dictionary<int, NextPersonModel> dctNextPersionModel, Activity activity, ApprovalAssignResult approvalResult, System.Collections.Generic.IDictionary<string, object> variables, int postId, NextPersonModel item)
        {
            // A jump step that is not also a next step is resolved through the service, with a
            // fresh customer variable dictionary rather than one passed in by the caller.
            if (!dctNextPersionModel.ContainsKey(item.ActivityId))
            {
                IDictionary<string, object> customerVariables = new Dictionary<string, object>();
                customerVariables.Add("KeyIsActionResultReject", approvalResult == ApprovalAssignResult.Reject ? true : false);
                variables["KeyIsActionResultReject"] = approvalResult == ApprovalAssignResult.Reject ? true : false;
                GetPreNextHandlerArgs args = new GetPreNextHandlerArgs
                {
                    ActInstId = ActivityInstanceID,
                    Activity = activity,
                    NextHandler = GetRejectNextHandler(),
                    PostId = postId,
                    TargetStateKey = item.ActivityId,
                    Variables = variables,
                    CustomerVariables = customerVariables
                };

                try
                {
                    item.ActualParticipantsList = BOSWorkflowServiceHelper.GetPreNextHandler(Ctx, args);
                }
                catch (KDException ex)
                {
                    Logger.Error("NextHandleWrapper", "解析下一步处理人出错", ex);
                    item.ActualParticipantsList = new List<ActualParticipants>();
                }
            }
            else
            {
                // A jump step that is also a next step copies that model's participants into a new
                // list, so the two models do not share one list object.
                List<ActualParticipants> ActualParticipantsList = new List<ActualParticipants>();
                ActualParticipantsList.AddRange(dctNextPersionModel[item.ActivityId].ActualParticipantsList);
                item.ActualParticipantsList = ActualParticipantsList;
            }
           

            // Users are flattened and assigned by the same rules as in GetPreNextHandler.
            List<UserMember> userList = new List<UserMember>();
            foreach (var actualParticipant in item.ActualParticipantsList)
            {
                userList.AddRange(actualParticipant.ActualUserMember);
            }

            //驳回时查看系统参数设置，决定能否在界面修改。
            //在拿到处理人是同意下一步处理人，否则不同意下一步处理人
            //1.如果系统参数未设置（默认在界面显示出来）
            //2.如果系统参数设置为能，则显示
            if (approvalResult == ApprovalAssignResult.Reject)
            {
                DynamicObject systemParameter = SystemParameterServiceHelper.Load(Ctx, 0, 0, "WF_SystemParameter", 0, true);
                bool isRejectParticipant = ObjectUtils.Object2Bool(systemParameter["FRejectToParticipants"], false);
                if (isRejectParticipant)
                {
                    item.RejectPolicy = RejectPolicy.BackTo;
                }
                else
                {
                    item.RejectPolicy = RejectPolicy.RejectTo;
                }
            }

            // As in GetPreNextHandler, the lists are kept only for a reject whose target is a
            // StartActivity.
            if (approvalResult != ApprovalAssignResult.Reject || !(activity is StartActivity))
            {
                item.UserList = userList;
                item.SelectUserList = userList;
            }
        }
    }
}
