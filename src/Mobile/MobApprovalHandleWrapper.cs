/*
 * Runs one mobile approval of a workflow assignment. It lazily loads the approval item, the
 * assignment and a next-step helper for the assignment id, gathers the chosen action, post,
 * opinion and next handlers into one reused ApprovalArg, and submits that argument through
 * MobileWFProvider. The DoApproval overloads that take a view run the whole loop: build the
 * argument, check whether next handlers or a post are still missing, validate a bill save if the
 * step needs one, approve, then send the result to an error box, a warning confirmation or an
 * interaction form, each of which can resubmit and come back into ApprovalProcessing. Handlers
 * first proposed for each action result are kept in _dictOriginalUserIds, so InitNextHandleWrapper
 * should run before CreateApprovalArg, whose target fallback reads that cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Contracts.FileServer;
using Kingdee.BOS.Contracts.Log;
using Kingdee.BOS.Contracts.ServiceFacade.KSQL;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.FormAttech;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Log;
using Kingdee.BOS.Mobile;
using Kingdee.BOS.Mobile.ServiceHelper;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.DataEntity.Serialization;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Mobile;
using Kingdee.BOS.Workflow.Models.Template.Config;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.PlugIns.Mobile;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.Workflow.Service;
using Kingdee.BOS.Workflow.WorkflowCommon;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.Mobile
{
	/// <summary>
	/// Holds per-assignment state with cached loads and one shared ApprovalArg, so an instance is
	/// tied to the single assignment id it was built with.
	/// </summary>
	public class MobApprovalHandleWrapper
	{
		/// <summary>
		/// Starts with an empty ApprovalArg that every CreateApprovalArg call fills in place, so
		/// values set on it persist across attempts.
		/// </summary>
		public MobApprovalHandleWrapper(Context ctx, string assignId)
		{
			this._ctx = ctx;
			this._assignId = assignId;
			this._approvalArg = new ApprovalArg();
		}
		/// <summary>
		/// The view goes to MobileWFProvider and to bill submit verification; the other constructor
		/// leaves _view null for both.
		/// </summary>
		public MobApprovalHandleWrapper(Context ctx, string assignId, IDynamicFormView view) : this(ctx, assignId)
		{
			this._view = view;
		}
		public Context Ctx
		{
			get
			{
				return this._ctx;
			}
		}
		public string AssignId
		{
			get
			{
				return this._assignId;
			}
		}
		/// <summary>
		/// Opens the approval item for the current user on first read and caches the id; later
		/// reads return the cached value even when it is null.
		/// </summary>
		public string ApprovalItemId
		{
			get
			{
				if (!this._approvalItemIdLoaded)
				{
					return this.GetApprovalItemId();
				}
				return this._approvalItemId;
			}
		}
		private string GetApprovalItemId()
		{
			this._approvalItemId = AssignmentServiceHelper.OpenApprovalItem(this.Ctx, this.Ctx.UserId, this.AssignId, false);
			this._approvalItemIdLoaded = true;
			return this._approvalItemId;
		}
		/// <summary>
		/// Loads the item by ApprovalItemId, which may itself run the open call first, so the first
		/// read can make two service calls.
		/// </summary>
		public ApprovalItem ApprovalItem
		{
			get
			{
				if (!this._approvalItemLoaded)
				{
					return this.GetApprovalItem();
				}
				return this._approvalItem;
			}
		}
		private ApprovalItem GetApprovalItem()
		{
			this._approvalItem = AssignmentServiceHelper.GetApprovalItemById(this.Ctx, this.ApprovalItemId);
			this._approvalItemLoaded = true;
			return this._approvalItem;
		}
		/// <summary>
		/// Loaded by assignment id alone, independent of the approval item; a null result is cached
		/// too, because the loaded flag is set either way.
		/// </summary>
		public ApprovalAssign ApprovalAssign
		{
			get
			{
				if (!this._approvalAssignLoaded)
				{
					return this.GetApprovalAssign();
				}
				return this._approvalAssign;
			}
		}
		private ApprovalAssign GetApprovalAssign()
		{
			this._approvalAssign = AssignmentServiceHelper.GetApprovalAssignByAssignId(this.Ctx, this.AssignId);
			this._approvalAssignLoaded = true;
			return this._approvalAssign;
		}
		/// <summary>
		/// Cached by non-null reference. Building it also decides NextHandlerControl, so that flag
		/// stays false until this property has been read at least once.
		/// </summary>
		public MobNextHandleWrapper NextHandle
		{
			get
			{
				if (this._nextHandle != null)
				{
					return this._nextHandle;
				}
				return this.GetNextHandle();
			}
		}
		private MobNextHandleWrapper GetNextHandle()
		{
			this._nextHandle = new MobNextHandleWrapper(this.AssignId, this.Ctx, this.ApprovalAssign);
			if (this._nextHandle.ActivityCanSpecifyNext)
			{
				// The system parameter is read only when the current activity lets the approver
				// name next handlers; otherwise _nextHandlerControl keeps its default false.
				object paramter = SystemParameterServiceHelper.GetParamter(this.Ctx, 0L, 0L, "WF_SystemParameter", "NextHandlerControl", 0L);
				this._nextHandlerControl = Convert.ToBoolean(paramter);
			}
			return this._nextHandle;
		}
		public List<EnumItem> ForwardApprovalItems
		{
			get
			{
				if (!this._forwardApprovalItemsLoaded)
				{
					return this.GetApprovalForwardItems();
				}
				return this._forwardApprovalItems;
			}
		}
		/// <summary>
		/// Lists only WorkflowForward actions, numbered by their position among those actions.
		/// Example: actions [Agree, ForwardA, Reject, ForwardB] give Seq 0 for ForwardA and Seq 1
		/// for ForwardB. When the assignment or its actions are missing it returns null without
		/// setting the loaded flag, so each later read queries again.
		/// </summary>
		private List<EnumItem> GetApprovalForwardItems()
		{
			if (this.ApprovalAssign == null || this.ApprovalAssign.ApprovalAction == null || this.ApprovalAssign.ApprovalAction.Count < 1)
			{
				return null;
			}
			List<AssignResult> forwardActions = this.ApprovalAssign.ApprovalAction.Where((AssignResult a) => a.ApprovalType == AssignResultApprovalType.WorkflowForward).ToList<AssignResult>();
			this._forwardApprovalItems = forwardActions.Select((AssignResult approvalItem, int i) => new EnumItem
			{
				Seq = i,
				Caption = approvalItem.Name,
				Value = approvalItem.Id
			}).ToList<EnumItem>();
			this._forwardApprovalItemsLoaded = true;
			return this._forwardApprovalItems;
		}
		/// <summary>
		/// Cached by a null check rather than a flag: an empty result is cached, but a null result
		/// from missing actions is rebuilt on every read.
		/// </summary>
		public List<EnumItem> ApprovalItems
		{
			get
			{
				return this._approvalItems ?? this.GetApprovalItems();
			}
		}
		private List<EnumItem> GetApprovalItems()
		{
			if (this.ApprovalAssign == null || this.ApprovalAssign.ApprovalAction == null || this.ApprovalAssign.ApprovalAction.Count < 1)
			{
				return null;
			}
			List<AssignResult> approvalActions = this.ApprovalAssign.ApprovalAction.ToList<AssignResult>();
			// Every action, in assignment order, becomes an item whose Seq is its index, caption
			// the action name and value the action id.
			this._approvalItems = approvalActions.Select((AssignResult approvalItem, int i) => new EnumItem
				{
					Seq = i,
					Caption = approvalItem.Name,
					Value = approvalItem.Id
				}).ToList<EnumItem>();
			return this._approvalItems;
		}
		/// <summary>
		/// Created once per wrapper; approval, interaction flags and post lookups all go through
		/// this one provider instance.
		/// </summary>
		public MobileWFProvider WfProvider
		{
			get
			{
				if (this._wfProvider != null)
				{
					return this._wfProvider;
				}
				this._wfProvider = new MobileWFProvider(this.Ctx, this._view);
				return this._wfProvider;
			}
		}
		public List<EnumItem> PostList
		{
			get
			{
				if (this._postListLoad)
				{
					return this._postList;
				}
				this._postList = this.GetPostList();
				return this._postList;
			}
		}
		/// <summary>
		/// Sets the loaded flag after the static lookup, which never returns null, so
		/// SubmitValidate can read PostList.Count without a null check.
		/// </summary>
		private List<EnumItem> GetPostList()
		{
			this._postList = MobApprovalHandleWrapper.GetPostList(this.AssignId, this.WfProvider);
			this._postListLoad = true;
			return this._postList;
		}
		/// <summary>
		/// Maps each (post id, name) pair to an item whose EnumId and Value are the id as text.
		/// Example: (1001, "Sales") yields EnumId and Value "1001". A null or empty list from the
		/// provider yields an empty list, not null.
		/// </summary>
		private static List<EnumItem> GetPostList(string assignId, MobileWFProvider wfProvider)
		{
			List<EnumItem> postItems = new List<EnumItem>();
			List<KeyValuePair<int, string>> postInfoList = wfProvider.GetPostInfoList(assignId);
			if (postInfoList != null && postInfoList.Count > 0)
			{
				postItems = (from post in postInfoList
				select new EnumItem(new DynamicObject(EnumItem.EnumItemType))
				{
					EnumId = post.Key.ToString(),
					Value = post.Key.ToString(),
					Caption = new LocaleValue(post.Value)
				}).ToList<EnumItem>();
			}
			return postItems;
		}
		/// <summary>
		/// Whether the current activity's process defines a post relation, cached in a nullable so
		/// the check runs only once.
		/// </summary>
		public bool HasReportLine
		{
			get
			{
				if (this._hasReportLine != null)
				{
					return this._hasReportLine.Value;
				}
				this._hasReportLine = MobileWFProvider.HasPostRelation(this.NextHandle.ActivityDefine, this.NextHandle.ProcessDefine);
				return this._hasReportLine.Value;
			}
		}
		public bool IsShowApprovalPostSelect
		{
			get
			{
				if (this._isShowApprovalPostSelect != null)
				{
					return this._isShowApprovalPostSelect.Value;
				}
				this._isShowApprovalPostSelect = WorkflowParticipantServiceHelper.IsShowApprovalPostSelect(this._ctx, this.AssignId);
				return this._isShowApprovalPostSelect.Value;
			}
		}
		/// <summary>
		/// Shown only when there are at least two posts to choose from, a report line exists and
		/// the assignment allows post selection; with a single post there is nothing to pick. The
		/// combined result is cached after the first read.
		/// </summary>
		public bool PostVisible
		{
			get
			{
				if (this._postVisible != null)
				{
					return this._postVisible.Value;
				}
				this._postVisible = this.PostList != null && this.PostList.Count > 1 && this.HasReportLine && this.IsShowApprovalPostSelect;
				return this._postVisible.Value;
			}
		}
		/// <summary>
		/// Meaningful only after NextHandle has been built, because GetNextHandle is the only place
		/// that sets the backing field.
		/// </summary>
		public bool NextHandlerControl
		{
			get
			{
				return this._nextHandlerControl;
			}
		}
		/// <summary>
		/// When false, CreateApprovalArg drops the next handlers it computed and SubmitValidate can
		/// demand NeedHandle; the next-handler form's close callback sets it to true.
		/// </summary>
		public bool IsSetNextHandler
		{
			get
			{
				return this._isSetNextHandler;
			}
			set
			{
				this._isSetNextHandler = value;
			}
		}
		/// <summary>
		/// Finds the chosen action on the approval item ignoring case, then primes the next-step
		/// helper with the assignment variable set to that action id plus custom data for the
		/// reject flag and the assignment. Original handlers are captured afterwards even when no
		/// action matches. The last parameter overwrites IsSetNextHandler, so a call with the
		/// default resets an earlier choice.
		/// </summary>
		public void InitNextHandleWrapper(string actionResult, int post, bool isSetNextHandler = false)
		{
			Dictionary<string, object> variables = new Dictionary<string, object>();
			AssignResult assignResult = this.ApprovalItem.Actions.FirstOrDefault((AssignResult p) => p.Id.EqualsIgnoreCase(actionResult));
			if (assignResult != null)
			{
				variables.Add(this.ApprovalAssign.VariableName, assignResult.Id);
				IDictionary<string, object> customData = new Dictionary<string, object>();
				customData.Add("KeyIsActionResultReject", assignResult.ApprovalType == AssignResultApprovalType.Reject);
				customData.Add("KeyApprovalAssign", this.ApprovalAssign);
				// A reject-return activity of zero or less counts as none and is left out of the
				// custom data.
				if (assignResult.ApprovalType == AssignResultApprovalType.WorkflowForward && this.ApprovalAssign.RejectReturnAct > 0)
				{
					customData.Add("KeyRejectReturnAct", this.ApprovalAssign.RejectReturnAct);
				}
				this.NextHandle.SetNextHandler(actionResult, variables, post, customData);
			}
			this.InitOriginalUserIds(actionResult);
			this._isSetNextHandler = isSetNextHandler;
		}
		/// <summary>
		/// Snapshots, once per action result, the user ids first proposed for each next activity,
		/// keyed by activity id. A null specify list leaves nothing cached, so a later call tries
		/// again. Activity ids in ModelList must be distinct, because Dictionary.Add throws on a
		/// duplicate key.
		/// </summary>
		private void InitOriginalUserIds(string result)
		{
			Dictionary<int, List<string>> originalUserIds;
			if (this._dictOriginalUserIds.TryGetValue(result, out originalUserIds))
			{
				return;
			}
			originalUserIds = new Dictionary<int, List<string>>();
			NextPersonModelList specifyNextList = this.NextHandle.GetSpecifyNextList(result, true);
			if (specifyNextList == null)
			{
				return;
			}
			foreach (NextPersonModel nextPersonModel in specifyNextList.ModelList)
			{
				List<string> userIds = (from userMember in nextPersonModel.UserList
				select userMember.Id).ToList<string>();
				originalUserIds.Add(nextPersonModel.ActivityId, userIds);
			}
			// For the consent result, jump activities add their handlers too, but an activity
			// already taken from the specify list keeps its first entry.
			if (result == EnumStatus.ApprovalAssignResult.Consent.ToString() && this.NextHandle.JumpActivityModelList != null && this.NextHandle.JumpActivityModelList.ModelList != null)
			{
				foreach (NextPersonModel jumpModel in this.NextHandle.JumpActivityModelList.ModelList)
				{
					if (!originalUserIds.Keys.Contains(jumpModel.ActivityId))
					{
						List<string> jumpUserIds = (from userMember in jumpModel.UserList
						select userMember.Id).ToList<string>();
						originalUserIds.Add(jumpModel.ActivityId, jumpUserIds);
					}
				}
			}
			this._dictOriginalUserIds.Add(result, originalUserIds);
		}
		/// <summary>
		/// Fills the shared ApprovalArg in place and returns that same instance. Disposition and
		/// post are overwritten only when given, so a null disposition or a post of zero keeps the
		/// value from an earlier call. Next handlers come from the helper but are discarded unless
		/// the user has set them, and the branches below then choose the target activity.
		/// </summary>
		public ApprovalArg CreateApprovalArg(string actionResult, int postId, string disposition = null, bool rejectReturn = false)
		{
			this._approvalArg.AssignId = this.AssignId;
			this._approvalArg.ActionResult = actionResult;
			if (disposition != null)
			{
				this._approvalArg.Disposition = disposition;
			}
			if (postId > 0)
			{
				this._approvalArg.PostId = postId;
			}
			this._approvalArg.DicNext = this.NextHandle.GetConsentNextHandler(actionResult, false);
			if (!this.IsSetNextHandler)
			{
				this._approvalArg.DicNext = null;
			}
			this._approvalArg.RejectReturn = rejectReturn;
			// Reject is compared case-sensitively with the enum name. Example: a reject activity
			// with id 5 makes Target 5, and if handlers are kept, DicNext[5] becomes the selected
			// users when any were picked, otherwise the activity's default handlers.
			if (actionResult == EnumStatus.ApprovalAssignResult.Reject.ToString() && this.NextHandle.RejectActivityModel != null)
			{
				this._approvalArg.Target = this.NextHandle.RejectActivityModel.ActivityId;
				if (this._approvalArg.DicNext != null)
				{
					if (this.NextHandle.RejectActivityModel.SelectUserList != null && this.NextHandle.RejectActivityModel.SelectUserList.Count > 0)
					{
						this._approvalArg.DicNext[this._approvalArg.Target] = this.NextHandle.RejectActivityModel.SelectUserList;
					}
					else
					{
						this._approvalArg.DicNext[this._approvalArg.Target] = this.NextHandle.RejectActivityModel.ActHandlerList;
					}
				}
			}
			else if (this._approvalArg.DicNext != null && this._approvalArg.DicNext.Count > 0)
			{
				// Keeps an earlier Target, such as one from SetApprovalArgTarget, when it is among
				// the handler keys; otherwise it takes the first key the dictionary enumerates.
				// Example: keys {7, 9} with Target 3 give Target 7.
				if (!this._approvalArg.DicNext.ContainsKey(this._approvalArg.Target))
				{
					this._approvalArg.Target = this._approvalArg.DicNext.First<KeyValuePair<int, IList<UserMember>>>().Key;
				}
			}
			else if (this._dictOriginalUserIds.ContainsKey(actionResult))
			{
				// With no handlers set, the snapshot from InitOriginalUserIds supplies the valid
				// activity ids; if no snapshot exists for this result, Target stays as it was.
				Dictionary<int, List<string>> originalUserIds = this._dictOriginalUserIds[actionResult];
				if (originalUserIds != null && originalUserIds.Count > 0 && !originalUserIds.ContainsKey(this._approvalArg.Target))
				{
					this._approvalArg.Target = originalUserIds.First<KeyValuePair<int, List<string>>>().Key;
				}
			}
			return this._approvalArg;
		}
		/// <summary>
		/// Same steps as the overload above, plus the mobile e-signature bytes, which are replaced
		/// only when non-null, just as the disposition is.
		/// </summary>
		public ApprovalArg CreateApprovalArg(string actionResult, int postId, string disposition = null, byte[] mobileEsignature = null, bool rejectReturn = false)
		{
			this._approvalArg.AssignId = this.AssignId;
			this._approvalArg.ActionResult = actionResult;
			if (disposition != null)
			{
				this._approvalArg.Disposition = disposition;
			}
			if (mobileEsignature != null)
			{
				this._approvalArg.MobileEsignature = mobileEsignature;
			}
			if (postId > 0)
			{
				this._approvalArg.PostId = postId;
			}
			this._approvalArg.DicNext = this.NextHandle.GetConsentNextHandler(actionResult, false);
			if (!this.IsSetNextHandler)
			{
				this._approvalArg.DicNext = null;
			}
			this._approvalArg.RejectReturn = rejectReturn;
			if (actionResult == EnumStatus.ApprovalAssignResult.Reject.ToString() && this.NextHandle.RejectActivityModel != null)
			{
				this._approvalArg.Target = this.NextHandle.RejectActivityModel.ActivityId;
				if (this._approvalArg.DicNext != null)
				{
					if (this.NextHandle.RejectActivityModel.SelectUserList != null && this.NextHandle.RejectActivityModel.SelectUserList.Count > 0)
					{
						this._approvalArg.DicNext[this._approvalArg.Target] = this.NextHandle.RejectActivityModel.SelectUserList;
					}
					else
					{
						this._approvalArg.DicNext[this._approvalArg.Target] = this.NextHandle.RejectActivityModel.ActHandlerList;
					}
				}
			}
			else if (this._approvalArg.DicNext != null && this._approvalArg.DicNext.Count > 0)
			{
				if (!this._approvalArg.DicNext.ContainsKey(this._approvalArg.Target))
				{
					this._approvalArg.Target = this._approvalArg.DicNext.First<KeyValuePair<int, IList<UserMember>>>().Key;
				}
			}
			else if (this._dictOriginalUserIds.ContainsKey(actionResult))
			{
				Dictionary<int, List<string>> originalUserIds = this._dictOriginalUserIds[actionResult];
				if (originalUserIds != null && originalUserIds.Count > 0 && !originalUserIds.ContainsKey(this._approvalArg.Target))
				{
					this._approvalArg.Target = originalUserIds.First<KeyValuePair<int, List<string>>>().Key;
				}
			}
			return this._approvalArg;
		}
		/// <summary>
		/// Builds the argument, gives it a fresh OperateOption so options from an earlier attempt
		/// are not carried over, and clears the provider's interaction flags before submitting.
		/// </summary>
		public ApprovalResultModel DoApproval(string actionResult, int postId, string disposition, bool rejectReturn)
		{
			this.CreateApprovalArg(actionResult, postId, disposition, rejectReturn);
			this._approvalArg.Option = OperateOption.Create();
			this.WfProvider.ResetInteractionFlag();
			return this.Submit(actionResult, null);
		}
		public ApprovalResultModel DoApproval(string actionResult, int postId, string disposition, byte[] mobileEsignature, bool rejectReturn)
		{
			this.CreateApprovalArg(actionResult, postId, disposition, mobileEsignature, rejectReturn);
			this._approvalArg.Option = OperateOption.Create();
			this.WfProvider.ResetInteractionFlag();
			return this.Submit(actionResult, null);
		}
		/// <summary>
		/// A failed save check is returned as is. A NeedHandle or NeedPost result has no
		/// OperationResult, so it falls through to the static DoApproval, which repeats the same
		/// checks and returns that status. The assignment is unlocked after every call that reaches
		/// that point.
		/// </summary>
		private ApprovalResultModel Submit(string actionResult, OperateOption option = null)
		{
			if (option != null)
			{
				this._approvalArg.Option = option;
			}
			// NextHandle is evaluated before _nextHandlerControl in this argument list, so the
			// control flag is already loaded when it is passed.
			ApprovalResultModel approvalResultModel = this.SubmitValidate(actionResult, this._approvalArg, this.ApprovalAssign, this.NextHandle, this.WfProvider, this._nextHandlerControl, this.IsSetNextHandler, this.PostList);
			if (approvalResultModel != null && approvalResultModel.OperationResult != null && !approvalResultModel.OperationResult.IsSuccess)
			{
				return approvalResultModel;
			}
			ApprovalResultModel result = MobApprovalHandleWrapper.DoApproval(actionResult, this._approvalArg, this.ApprovalAssign, this.NextHandle, this.WfProvider, this._nextHandlerControl, this.IsSetNextHandler, this.PostList);
			this.UnlockAssignmentsByAdmin();
			return result;
		}
		/// <summary>
		/// Next steps count as automatic when the action is blank or the helper has no activities
		/// that need handlers; only then may handlers be left unchosen while handler control is on.
		/// Example: control on, nothing set and two next activities give NeedHandle. A non-empty
		/// post list with no post chosen gives NeedPost. CancelSubmitSave skips the save check and
		/// returns a model with no OperationResult.
		/// </summary>
		private ApprovalResultModel SubmitValidate(string actionResult, ApprovalArg approvalArg, ApprovalAssign approvalAssign, MobNextHandleWrapper nextHandle, MobileWFProvider wfProvider, bool nextHandlerControl, bool isSetNextHandler, List<EnumItem> postList)
		{
			ApprovalResultModel approvalResultModel = new ApprovalResultModel();
			NextPersonModelList specifyNextList = nextHandle.GetSpecifyNextList(actionResult, true);
			bool isNextStepsAutoPass = string.IsNullOrWhiteSpace(actionResult) || specifyNextList == null || specifyNextList.ModelList == null || specifyNextList.ModelList.Count == 0;
			if (nextHandlerControl && !isSetNextHandler && !isNextStepsAutoPass)
			{
				approvalResultModel.ApprovalStatus = MobileApprovalStatus.NeedHandle;
				return approvalResultModel;
			}
			if (approvalAssign != null && postList.Count > 0 && approvalArg.PostId <= 0)
			{
				approvalResultModel.ApprovalStatus = MobileApprovalStatus.NeedPost;
				return approvalResultModel;
			}
			if (this.CancelSubmitSave)
			{
				return approvalResultModel;
			}
			// A failed save check is marked IsSubmitSave, so a retry resubmits through Submit
			// instead of calling approval directly.
			approvalResultModel.OperationResult = this.SubmitSaveValidate(actionResult, approvalArg, approvalAssign, nextHandle);
			if (approvalResultModel.OperationResult != null && !approvalResultModel.OperationResult.IsSuccess)
			{
				approvalResultModel.IsSubmitSave = true;
				MobApprovalHandleWrapper.SetApprovalStatus(wfProvider, approvalResultModel);
			}
			return approvalResultModel;
		}
		/// <summary>
		/// Returns success when any input is missing or when the step does not save the bill.
		/// Manual operation activities use their own save setting; other activities decide from the
		/// action events for this result.
		/// </summary>
		private IOperationResult SubmitSaveValidate(string actionResult, ApprovalArg approvalArg, ApprovalAssign approvalAssign, MobNextHandleWrapper nextHandle)
		{
			IOperationResult operationResult = new OperationResult();
			operationResult.IsSuccess = true;
			if (actionResult == null || approvalArg == null || approvalAssign == null || nextHandle == null)
			{
				return operationResult;
			}
			ActionEventCollection actionEvents = nextHandle.ActivityDefine.ActionEvents;
			bool isSubmitSave;
			if (nextHandle.ActivityDefine is ManualOperationActivity)
			{
				isSubmitSave = nextHandle.ActivityCanSave;
			}
			else
			{
				isSubmitSave = MobileWFProvider.IsSubmitSave(actionEvents, actionResult);
			}
			if (isSubmitSave)
			{
				return MobileWFProvider.BillSubmitVerification(this._view, approvalArg.Option, approvalAssign, this._elementControl, approvalAssign.ObjectTypeId);
			}
			return operationResult;
		}
		/// <summary>
		/// Repeats the handler and post checks so that callers which skip SubmitValidate, such as
		/// RedoApproval, still get NeedHandle or NeedPost. When the user set no handlers, the
		/// helper's consent handlers for this result still travel in the WF_NextActHandler option
		/// variable, while DicNext on the argument stays null.
		/// </summary>
		private static ApprovalResultModel DoApproval(string actionResult, ApprovalArg approvalArg, ApprovalAssign approvalAssign, MobNextHandleWrapper nextHandle, MobileWFProvider wfProvider, bool nextHandlerControl, bool isSetNextHandler, List<EnumItem> postList)
		{
			ApprovalResultModel approvalResultModel = new ApprovalResultModel();
			NextPersonModelList specifyNextList = nextHandle.GetSpecifyNextList(actionResult, true);
			bool isNextStepsAutoPass = string.IsNullOrWhiteSpace(actionResult) || specifyNextList == null || specifyNextList.ModelList == null || specifyNextList.ModelList.Count == 0;
			if (nextHandlerControl && !isSetNextHandler && !isNextStepsAutoPass)
			{
				approvalResultModel.ApprovalStatus = MobileApprovalStatus.NeedHandle;
				return approvalResultModel;
			}
			if (approvalAssign != null && postList.Count > 0 && approvalArg.PostId <= 0)
			{
				approvalResultModel.ApprovalStatus = MobileApprovalStatus.NeedPost;
				return approvalResultModel;
			}
			if (approvalArg.Option == null)
			{
				approvalArg.Option = OperateOption.Create();
			}
			Dictionary<int, IList<UserMember>> nextActHandlers = approvalArg.DicNext;
			if (nextActHandlers == null)
			{
				nextActHandlers = nextHandle.GetConsentNextHandler(actionResult, false);
			}
			approvalArg.Option.SetVariableValue("WF_NextActHandler", nextActHandlers);
			// A failure is sorted into Interaction or Failed; a success leaves ApprovalStatus at
			// the model's default.
			approvalResultModel.OperationResult = wfProvider.Approval(approvalArg);
			if (!approvalResultModel.OperationResult.IsSuccess)
			{
				MobApprovalHandleWrapper.SetApprovalStatus(wfProvider, approvalResultModel);
			}
			return approvalResultModel;
		}
		/// <summary>
		/// An interaction context means the operation is waiting for a user answer, so it takes
		/// precedence over failure. Otherwise IsWarning is set when any validation error has
		/// warning level, and that decides whether ShowApprovalError asks Yes or No.
		/// </summary>
		private static void SetApprovalStatus(MobileWFProvider wfProvider, ApprovalResultModel result)
		{
			if (result.OperationResult.InteractionContext != null)
			{
				result.ApprovalStatus = MobileApprovalStatus.Interaction;
				return;
			}
			result.ApprovalStatus = MobileApprovalStatus.Failed;
			result.IsWarning = !MobApprovalHandleWrapper.ValidationOperationResult(result.OperationResult);
		}
		/// <summary>
		/// Reruns approval with the current argument after the user has answered a warning;
		/// ignoreWarning is written into the option before the call.
		/// </summary>
		public ApprovalResultModel RedoApproval(string actionResult, bool ignoreWarning)
		{
			ApprovalResultModel result = this.RedoApproval(actionResult, this._approvalArg, this.ApprovalAssign, this.NextHandle, this.WfProvider, this._nextHandlerControl, this.IsSetNextHandler, this.PostList, ignoreWarning);
			this.UnlockAssignmentsByAdmin();
			return result;
		}
		/// <summary>
		/// Skips the save check and goes straight to the static DoApproval, reusing the existing
		/// Option with the ignore-warning setting added.
		/// </summary>
		private ApprovalResultModel RedoApproval(string actionResult, ApprovalArg approvalArg, ApprovalAssign approvalAssign, MobNextHandleWrapper nextHandle, MobileWFProvider wfProvider, bool nextHandlerControl, bool isSetNextHandler, List<EnumItem> postList, bool ignoreWarning)
		{
			if (approvalArg.Option == null)
			{
				approvalArg.Option = OperateOption.Create();
			}
			MobApprovalHandleWrapper.WriteAssignLog(approvalArg.AssignId, "RedoApproval ignoreWarning：" + ignoreWarning);
			approvalArg.Option.SetIgnoreWarning(ignoreWarning);
			ApprovalResultModel result = MobApprovalHandleWrapper.DoApproval(actionResult, approvalArg, approvalAssign, nextHandle, wfProvider, nextHandlerControl, isSetNextHandler, postList);
			this.UnlockAssignmentsByAdmin();
			return result;
		}
		/// <summary>
		/// Copies each validation error into the OperateResult collection as a warning or normal
		/// message, depending on its level, and adds it only when the collection's Contains check
		/// does not find it. Returns false if any error has warning level, though every error is
		/// still copied. Example: one error and one warning give two entries and false.
		/// </summary>
		private static bool ValidationOperationResult(IOperationResult result)
		{
			bool noWarning = true;
			OperateResultCollection operateResult = result.OperateResult;
			foreach (ValidationErrorInfo validationErrorInfo in result.ValidationErrors)
			{
				if (validationErrorInfo.Level == ErrorLevel.Warning)
				{
					noWarning = false;
				}
				OperateResult errorResult = new OperateResult
				{
					PKValue = validationErrorInfo.BillPKID,
					RowIndex = validationErrorInfo.RowIndex,
					Name = validationErrorInfo.Title,
					SuccessStatus = false,
					Message = validationErrorInfo.Message,
					MessageType = ((validationErrorInfo.Level == ErrorLevel.Warning) ? MessageType.Warning : MessageType.Normal)
				};
				if (!operateResult.Contains(errorResult))
				{
					operateResult.Add(errorResult);
				}
			}
			return noWarning;
		}
		/// <summary>
		/// Logs the start, runs the approval, then hands the result to ApprovalProcessing, which
		/// drives prompts, interaction forms and retries and finally invokes the callback.
		/// </summary>
		public void DoApproval(string actionResult, int postId, string disposition, bool rejectReturn, IMobileView view, Action<ApprovalResultModel, bool> callBack = null)
		{
			// The log line is the action result followed by the localized word for start; a null
			// action result becomes an empty string.
			string message = string.Format("{0} {1}", actionResult ?? string.Empty, ResManager.LoadKDString("开始", "00214199030035605", SubSystemType.BOS, new object[0]));
			MobApprovalHandleWrapper.WriteAssignLog(this.AssignId, message);
			ApprovalResultModel approvalResult = this.DoApproval(actionResult, postId, disposition, rejectReturn);
			this.ApprovalProcessing(this._ctx, approvalResult, actionResult, this._approvalArg, this.ApprovalAssign, this.NextHandle, this.WfProvider, this.NextHandlerControl, this.IsSetNextHandler, this.PostList, view, callBack);
		}
		public void DoApproval(string actionResult, int postId, string disposition, byte[] mobileEsignature, bool rejectReturn, IMobileView view, Action<ApprovalResultModel, bool> callBack = null)
		{
			string message = string.Format("{0} {1}", actionResult ?? string.Empty, ResManager.LoadKDString("开始", "00214199030035605", SubSystemType.BOS, new object[0]));
			MobApprovalHandleWrapper.WriteAssignLog(this.AssignId, message);
			ApprovalResultModel approvalResult = this.DoApproval(actionResult, postId, disposition, mobileEsignature, rejectReturn);
			this.ApprovalProcessing(this._ctx, approvalResult, actionResult, this._approvalArg, this.ApprovalAssign, this.NextHandle, this.WfProvider, this.NextHandlerControl, this.IsSetNextHandler, this.PostList, view, callBack);
		}
		/// <summary>
		/// Central dispatcher that every retry path calls again with its new result. NeedHandle and
		/// NeedPost show an advisory message. Interaction and ActionResultInteractionForm go to
		/// ShowInteractionForm, which returns here later. Failed shows the error box, where a Yes
		/// answer redoes the approval. A null result calls back with processed false.
		/// </summary>
		private void ApprovalProcessing(Context context, ApprovalResultModel approvalResult, string actionResult, ApprovalArg approvalArg, ApprovalAssign approvalAssign, MobNextHandleWrapper nextHandle, MobileWFProvider wfProvider, bool nextHandlerControl, bool isSetNextHandler, List<EnumItem> postList, IMobileView view, Action<ApprovalResultModel, bool> callBack = null)
		{
			string assignId = (approvalArg == null) ? string.Empty : approvalArg.AssignId;
			if (approvalResult == null)
			{
				string message = string.Format("{0} approvalResult is null", actionResult ?? string.Empty);
				MobApprovalHandleWrapper.WriteAssignLog(assignId, message);
				MobApprovalHandleWrapper.CallBack(null, false, callBack);
				return;
			}
			string errorMessage = string.Empty;
			switch (approvalResult.ApprovalStatus)
			{
			case MobileApprovalStatus.ActionResultInteractionForm:
				this.ShowInteractionForm(context, approvalResult, actionResult, approvalArg, approvalAssign, nextHandle, wfProvider, nextHandlerControl, isSetNextHandler, postList, view, callBack);
				return;
			case MobileApprovalStatus.NeedHandle:
				errorMessage = ResManager.LoadKDString("下一步处理人为空，请手工指定！", "002406030026590", SubSystemType.BOS, new object[0]);
				break;
			case MobileApprovalStatus.NeedPost:
				errorMessage = ResManager.LoadKDString("请您选择岗位。", "002523000001719", SubSystemType.BOS, new object[0]);
				break;
			case MobileApprovalStatus.Interaction:
				this.ShowInteractionForm(context, approvalResult, actionResult, approvalArg, approvalAssign, nextHandle, wfProvider, nextHandlerControl, isSetNextHandler, postList, view, callBack);
				return;
			case MobileApprovalStatus.Failed:
				// The message box does not block: this method goes on to call back with processed
				// true right away, and a later Yes starts another round that reports through the
				// same callback.
				MobApprovalHandleWrapper.ShowApprovalError(assignId, approvalResult, view, delegate(MessageBoxResult msgResult)
				{
					this.RedoApprovalByMsgResult(context, actionResult, approvalResult, approvalArg, approvalAssign, nextHandle, wfProvider, nextHandlerControl, isSetNextHandler, postList, view, callBack, msgResult == MessageBoxResult.Yes);
				});
				break;
			}
			if (!errorMessage.IsNullOrEmptyOrWhiteSpace())
			{
				// NeedHandle and NeedPost results carry no OperationResult, so this check lets
				// their messages through.
				if (approvalResult.OperationResult == null || !approvalResult.OperationResult.IsSuccess)
				{
					string message = string.Format("{0} message", errorMessage ?? string.Empty);
					MobApprovalHandleWrapper.WriteAssignLog(assignId, message);
					view.ShowErrMessage(errorMessage, "", MessageBoxType.Advise);
				}
			}
			MobApprovalHandleWrapper.CallBack(approvalResult, true, callBack);
		}
		/// <summary>
		/// Logs why an interaction could not be shown: either the first null link in the chain from
		/// result to interaction option, or the interaction form id with its flag keys. Any
		/// exception is logged as an error and swallowed, so logging cannot break the approval
		/// flow.
		/// </summary>
		private static void InteractionNoSupportMobileLog(ApprovalResultModel approvalResult, string assignId)
		{
			try
			{
				if (approvalResult == null || approvalResult.OperationResult == null || approvalResult.OperationResult.InteractionContext == null || approvalResult.OperationResult.InteractionContext.Option == null)
				{
					string message = string.Format("NoSupportMobile {0} is null ", (approvalResult == null) ? "approvalResult" : ((approvalResult.OperationResult == null) ? "OperationResult" : ((approvalResult.OperationResult.InteractionContext == null) ? "InteractionContext" : ((approvalResult.OperationResult.InteractionContext.Option == null) ? string.Format("interactionFormId:{0} OperateOption", approvalResult.OperationResult.InteractionContext.InteractionFormId ?? string.Empty) : "Not"))));
					MobApprovalHandleWrapper.WriteAssignLog(assignId, message);
				}
				else
				{
					string interactionFormId = approvalResult.OperationResult.InteractionContext.InteractionFormId ?? string.Empty;
					Dictionary<string, RespondDataContext> interactionFlag = approvalResult.OperationResult.InteractionContext.Option.GetInteractionFlag();
					string message;
					if (interactionFlag != null && interactionFlag.Count > 0 && interactionFlag.Keys.Count > 0)
					{
						string flagKeys = string.Join(",\r\n", interactionFlag.Keys);
						message = string.Format("NoSupportMobile interactionFormId:{0} Flag Keys: {1}", interactionFormId, flagKeys);
					}
					else
					{
						message = string.Format("NoSupportMobile interactionFormId:{0} is null or Count 0", interactionFormId);
					}
					MobApprovalHandleWrapper.WriteAssignLog(assignId, message);
				}
			}
			catch (Exception ex)
			{
				string message = string.Format("InteractionNoSupportMobileLog: {0}", ex.Message);
				Logger.Error("BOS MOBILE", message, ex);
			}
		}
		/// <summary>
		/// No clears the provider's interaction flags so the next attempt starts clean. Yes
		/// resubmits through Submit when the failure came from the bill save check, using an option
		/// that ignores save warnings; otherwise it reruns the approval with warnings ignored.
		/// Either result comes back into ApprovalProcessing.
		/// </summary>
		private void RedoApprovalByMsgResult(Context context, string actionResult, ApprovalResultModel approvalResult, ApprovalArg approvalArg, ApprovalAssign approvalAssign, MobNextHandleWrapper nextHandle, MobileWFProvider wfProvider, bool nextHandlerControl, bool isSetNextHandler, List<EnumItem> postList, IMobileView view, Action<ApprovalResultModel, bool> callBack, bool isOK)
		{
			string assignId = (approvalArg != null) ? (approvalArg.AssignId ?? string.Empty) : string.Empty;
			string message = string.Format("isOK: {0}", isOK);
			MobApprovalHandleWrapper.WriteAssignLog(assignId, message);
			if (!isOK)
			{
				wfProvider.ResetInteractionFlag();
				return;
			}
			ApprovalResultModel result;
			if (approvalResult.IsSubmitSave)
			{
				OperateOption operateOption = MobApprovalHandleWrapper.GetOperateOption(approvalArg, true);
				result = this.Submit(actionResult, operateOption);
			}
			else
			{
				result = this.RedoApproval(actionResult, approvalArg, approvalAssign, nextHandle, wfProvider, nextHandlerControl, isSetNextHandler, postList, true);
			}
			this.ApprovalProcessing(context, result, actionResult, approvalArg, approvalAssign, nextHandle, wfProvider, nextHandlerControl, isSetNextHandler, postList, view, callBack);
		}
		/// <summary>
		/// Reuses the argument's Option when there is one. Only whether isIgnore has a value
		/// matters, not the value itself: on first use it sets IgnoreSaveWarning to true and resets
		/// the general ignore-warning flag to false, and once the variable exists, later calls
		/// leave the option unchanged. Example: passing false from ShowInteractionForm still sets
		/// IgnoreSaveWarning.
		/// </summary>
		private static OperateOption GetOperateOption(ApprovalArg approvalArg, bool? isIgnore = null)
		{
			OperateOption operateOption;
			if (approvalArg == null || approvalArg.Option == null)
			{
				operateOption = OperateOption.Create();
			}
			else
			{
				operateOption = approvalArg.Option;
			}
			if (isIgnore != null && !operateOption.ContainsVariable("IgnoreSaveWarning"))
			{
				operateOption.SetVariableValue("IgnoreSaveWarning", true);
				operateOption.SetIgnoreWarning(false);
			}
			return operateOption;
		}
		/// <summary>
		/// Needs an assignment id, a view and an interaction context; without them it logs the gap
		/// and calls back with processed false. Otherwise it stores the operation result in the
		/// view's concurrent session, shows the interaction, and on an OK answer replays the
		/// operation. When the replay says to continue, it resubmits or redoes the approval with
		/// the current ignore-warning setting, attaches the form result as ReturnData and comes
		/// back into ApprovalProcessing.
		/// </summary>
		private void ShowInteractionForm(Context context, ApprovalResultModel approvalResult, string actionResult, ApprovalArg approvalArg, ApprovalAssign approvalAssign, MobNextHandleWrapper nextHandle, MobileWFProvider wfProvider, bool nextHandlerControl, bool isSetNextHandler, List<EnumItem> postList, IMobileView view, Action<ApprovalResultModel, bool> callBack)
		{
			string assignId = (approvalArg == null) ? string.Empty : approvalArg.AssignId;
			if (approvalArg == null || approvalArg.AssignId == null || view == null || approvalResult == null || approvalResult.OperationResult == null || approvalResult.OperationResult.InteractionContext == null)
			{
				InteractionNoSupportMobileLog(approvalResult, assignId);
				MobApprovalHandleWrapper.CallBack(approvalResult, false, callBack);
				return;
			}
			MobApprovalHandleWrapper.WriteAssignLog(assignId, "ShowInteractionForm do MobInteractionHelper.ShowForm");
			view.ConcurrentSession["_MobileOperationResult_"] = approvalResult.OperationResult;
			InteractionUtil.DoInteraction(view, approvalResult.OperationResult, approvalResult.OperationResult.InteractionContext.Option, delegate(FormResult formResult, IInteractionResult interresult, OperateOption op)
			{
				// A null form result or a cancelled interaction form ends the flow here without
				// calling the callback.
				if (formResult == null)
				{
					return;
				}
				InteractionFormResult interactionFormResult = formResult as InteractionFormResult;
				if (interactionFormResult != null && !interactionFormResult.IsOK)
				{
					return;
				}
				InteractionUtil.RedoOperation(formResult, approvalResult.OperationResult, approvalArg.Option, delegate(FormResult nFormResult, IInteractionResult nResult, OperateOption nOperation)
				{
					if (!WorkflowPlugInHelper.InteractionIsContinue(nFormResult))
					{
						return;
					}
					bool ignoreWarning = approvalArg != null && approvalArg.Option != null && approvalArg.Option.GetIgnoreWarning();
					ApprovalResultModel approvalResultModel;
					if (approvalResult.IsSubmitSave)
					{
						OperateOption operateOption = MobApprovalHandleWrapper.GetOperateOption(approvalArg, ignoreWarning);
						approvalResultModel = this.Submit(actionResult, operateOption);
					}
					else
					{
						approvalResultModel = this.RedoApproval(actionResult, approvalArg, approvalAssign, nextHandle, wfProvider, nextHandlerControl, isSetNextHandler, postList, ignoreWarning);
					}
					approvalResultModel.ReturnData = nFormResult;
					this.ApprovalProcessing(context, approvalResultModel, actionResult, approvalArg, approvalAssign, nextHandle, wfProvider, nextHandlerControl, isSetNextHandler, postList, view, callBack);
				});
			});
		}
		/// <summary>
		/// A null callback is allowed and simply ignored.
		/// </summary>
		private static void CallBack(ApprovalResultModel ApprovalResult, bool processed, Action<ApprovalResultModel, bool> callBack)
		{
			if (callBack == null)
			{
				return;
			}
			callBack(ApprovalResult, processed);
		}
		/// <summary>
		/// Builds the message from the operate results joined by semicolons; for warnings, the
		/// validation messages joined by HTML line breaks replace it when non-empty. With nothing
		/// to display, the fixed unsupported-interaction text is shown instead. Warnings ask Yes or
		/// No and pass on the answer; plain errors show a message with no callback, so no redo
		/// follows. Missing inputs are only logged.
		/// </summary>
		private static void ShowApprovalError(string assginId, ApprovalResultModel ApprovalResult, IMobileView view, Action<MessageBoxResult> callBack)
		{
			if (ApprovalResult == null || ApprovalResult.OperationResult == null || view == null)
			{
				string logMessage = string.Empty;
				if (ApprovalResult == null)
				{
					logMessage += "ShowApprovalError ApprovalResult is null";
				}
				else if (ApprovalResult.OperationResult == null)
				{
					logMessage += "ShowApprovalError OperationResult is null";
				}
				if (view == null)
				{
					logMessage += "ShowApprovalError view is null";
				}
				MobApprovalHandleWrapper.WriteAssignLog(assginId, logMessage);
				return;
			}
			string message = string.Empty;
			if (ApprovalResult.OperationResult.OperateResult != null && ApprovalResult.OperationResult.OperateResult.Count > 0)
			{
				message = string.Join(";", from t in ApprovalResult.OperationResult.OperateResult
				select t.Message);
			}
			if (ApprovalResult.IsWarning)
			{
				string validationMessage = string.Join("<br/>", (from info in ApprovalResult.OperationResult.ValidationErrors
				select info.Message).ToArray<string>());
				if (!validationMessage.IsNullOrEmpty())
				{
					message = validationMessage;
				}
			}
			if (message.IsNullOrEmptyOrWhiteSpace())
			{
				MobApprovalHandleWrapper.WriteAssignLog(assginId, "ShowApprovalError message is null");
				view.ShowErrMessage(MobApprovalHandleWrapper.NoSupportMobileMsg, "", MessageBoxType.Advise);
				return;
			}
			if (ApprovalResult.IsWarning)
			{
				MobApprovalHandleWrapper.WriteAssignLog(assginId, message);
				string warnMsg = MobApprovalHandleWrapper.GetWarnMsg(message);
				view.ShowMessage(warnMsg, MessageBoxOptions.YesNo, delegate(MessageBoxResult msgResult)
				{
					if (callBack != null)
					{
						callBack(msgResult);
					}
				}, "", MessageBoxType.Advise);
				return;
			}
			MobApprovalHandleWrapper.WriteAssignLog(assginId, message);
			view.ShowErrMessage(message, "", MessageBoxType.Advise);
		}
		/// <summary>
		/// Appends a confirmation question on a new line; if formatting throws, the plain message
		/// is returned.
		/// </summary>
		private static string GetWarnMsg(string message)
		{
			try
			{
				return string.Format("{0}\r\n确认继续？", message);
			}
			catch (Exception ex)
			{
				Logger.Error("BOS MOBILE", ex.Message, ex);
			}
			return message;
		}
		/// <summary>
		/// Stops with the helper's warning when this action cannot specify handlers. Primes the
		/// helper only if the user has not yet chosen handlers, so earlier picks survive reopening
		/// the form. The form receives the candidate list; for backward rejects it also gets the
		/// currently selected list. It also gets the countersign activity ids as a comma-separated
		/// list and the base64 original handlers, which are empty when none were captured.
		/// </summary>
		public void SetNextHandler(string actionResult, int postId, IMobileView view)
		{
			string warnMsg;
			if (!this.NextHandle.CanSpecifyNext(actionResult, out warnMsg))
			{
				view.ShowErrMessage(warnMsg, "", MessageBoxType.Advise);
				return;
			}
			if (!this.IsSetNextHandler)
			{
				this.InitNextHandleWrapper(actionResult, postId, false);
			}
			NextPersonModelList specifyNextList = this.NextHandle.GetSpecifyNextList(actionResult, false);
			string data = WorkflowSerializer.Default.Serialize(specifyNextList);
			string selectedData = null;
			if (this.NextHandle.IsBackwardReject(actionResult))
			{
				NextPersonModelList selectedNextList = this.NextHandle.GetSpecifyNextList(actionResult, true);
				selectedData = WorkflowSerializer.Default.Serialize(selectedNextList);
			}
			MobileShowParameter mobileShowParameter = new MobileShowParameter
			{
				FormId = "MOB_WFNextHandler"
			};
			mobileShowParameter.CustomParams.Add("ActionResult", actionResult);
			mobileShowParameter.CustomParams.Add("NextPersonModel", data);
			mobileShowParameter.CustomParams.Add("SelectedNextPersonModel", selectedData);
			string countersignActivityIds = string.Join<int>(",", this.NextHandle.NextCountersignActivityIds);
			mobileShowParameter.CustomParams.Add("CountersignActivityIds", countersignActivityIds);
			string originalUserIds = string.Empty;
			if (this._dictOriginalUserIds.ContainsKey(actionResult))
			{
				originalUserIds = SerializatonUtil.SerializeToBase64(this._dictOriginalUserIds[actionResult]);
			}
			mobileShowParameter.CustomParams.Add("OriginalUserIds", originalUserIds);
			mobileShowParameter.CustomParams.Add("CanAddParticipant", this.ApprovalAssign.CanAddParticipant.ToString());
			mobileShowParameter.CustomParams.Add("NextHandlerControl", this._nextHandlerControl.ToString());
			this.SetOtherParam(actionResult, mobileShowParameter);
			// Any close of the form, a cancel included, marks the handlers as set.
			view.ShowForm(mobileShowParameter, delegate(FormResult result)
			{
				this.IsSetNextHandler = true;
			});
		}
		/// <summary>
		/// Adds form parameters that depend on the action. Reject passes whether reject is allowed,
		/// the reject policy as its integer value and the serialized reject activity. Consent
		/// passes CanJump and, when jump activities exist, replaces the NextPersonModel parameter
		/// with the serialized jump list; the current jump choice goes in JumpAct.
		/// </summary>
		private void SetOtherParam(string actionResult, MobileShowParameter param)
		{
			if (actionResult.EqualsIgnoreCase("Reject"))
			{
				param.CustomParams.Add("canReject", this.NextHandle.ActivityCanReject.ToString());
				param.CustomParams.Add("RejectPolicy", ((int)this.NextHandle.RejectActivityModel.RejectPolicy).ToString());
				string backAct = WorkflowSerializer.Default.Serialize(this.NextHandle.RejectActivityModel);
				param.CustomParams.Add("backAct", backAct);
				return;
			}
			if (actionResult.EqualsIgnoreCase("Consent"))
			{
				string jumpAct = string.Empty;
				bool isJumpActivityList = this.NextHandle.JumpActivityModelList != null && this.NextHandle.JumpActivityModelList.ModelList.Count != 0;
				param.CustomParams.Add("CanJump", isJumpActivityList.ToString());
				if (isJumpActivityList)
				{
					jumpAct = WorkflowSerializer.Default.Serialize(this.NextHandle.JumpActivityModelList);
					if (this.NextHandle.JumpActivityModel != null)
					{
						string resultAct = WorkflowSerializer.Default.Serialize(this.NextHandle.JumpActivityModel);
						param.CustomParams.Add("JumpAct", resultAct);
					}
				}
				if (!string.IsNullOrWhiteSpace(jumpAct))
				{
					param.CustomParams["NextPersonModel"] = jumpAct;
				}
			}
		}
		/// <summary>
		/// Blank assignment ids are skipped; otherwise this one assignment is released through the
		/// admin unlock service.
		/// </summary>
		private void UnlockAssignmentsByAdmin()
		{
			if (!string.IsNullOrWhiteSpace(this.AssignId))
			{
				AssignmentServiceHelper.UnlockAssignmentsByAdmin(this.Ctx, new List<string>
				{
					this.AssignId
				});
			}
		}
		/// <summary>
		/// Defaults to Agree when the item, its actions or an action with a matching id (compared
		/// case-sensitively) is missing. A WorkflowForward action is reported as Agree when the
		/// caller passes a start activity that is an ApprovalStartActivity, or when the action's
		/// operation key is Submit in any case. Without checkStartActivity, forward stays forward.
		/// </summary>
		public AssignResultApprovalType GetAssignResultType(string actionResult, Activity checkStartActivity = null)
		{
			AssignResultApprovalType assignResultApprovalType = AssignResultApprovalType.Agree;
			if (this.ApprovalItem == null || this.ApprovalItem.Actions == null)
			{
				return assignResultApprovalType;
			}
			AssignResult assignResult = this.ApprovalItem.Actions.FirstOrDefault((AssignResult i) => i.Id == actionResult);
			assignResultApprovalType = ((assignResult != null) ? assignResult.ApprovalType : AssignResultApprovalType.Agree);
			if (assignResultApprovalType != AssignResultApprovalType.WorkflowForward || checkStartActivity == null)
			{
				return assignResultApprovalType;
			}
			if (checkStartActivity is ApprovalStartActivity || (assignResult != null && string.Equals(assignResult.OperationKey, "Submit", StringComparison.OrdinalIgnoreCase)))
			{
				assignResultApprovalType = AssignResultApprovalType.Agree;
			}
			return assignResultApprovalType;
		}
		/// <summary>
		/// Applies the same rules as the overload above, but to a caller-supplied approval item
		/// instead of the cached one.
		/// </summary>
		public AssignResultApprovalType GetAssignResultType(ApprovalItem approvalItem, string actionResult, Activity checkStartActivity = null)
		{
			AssignResultApprovalType assignResultApprovalType = AssignResultApprovalType.Agree;
			if (approvalItem == null || approvalItem.Actions == null)
			{
				return assignResultApprovalType;
			}
			AssignResult assignResult = approvalItem.Actions.FirstOrDefault((AssignResult i) => i.Id == actionResult);
			assignResultApprovalType = ((assignResult != null) ? assignResult.ApprovalType : AssignResultApprovalType.Agree);
			if (assignResultApprovalType != AssignResultApprovalType.WorkflowForward || checkStartActivity == null)
			{
				return assignResultApprovalType;
			}
			if (checkStartActivity is ApprovalStartActivity || (assignResult != null && string.Equals(assignResult.OperationKey, "Submit", StringComparison.OrdinalIgnoreCase)))
			{
				assignResultApprovalType = AssignResultApprovalType.Agree;
			}
			return assignResultApprovalType;
		}
		/// <summary>
		/// Applies the choice returned by the form. For reject, the handler text is comma-separated
		/// hex bytes, e.g. "0A,FF" gives bytes 10 and 255, which are deserialized into the reject
		/// activity model; a part that is not valid hex makes Convert.ToInt32 throw. When jump
		/// activities exist, the text is one serialized model stored as JumpActivityModel.
		/// Otherwise it is a serialized list stored as this action's specified handlers.
		/// </summary>
		public void SetHandler(string actionResult, string handler)
		{
			if (actionResult.EqualsIgnoreCase("Reject"))
			{
				string[] hexParts = handler.Split(new char[]
				{
					','
				});
				byte[] data = hexParts.Select((string x) => (byte)Convert.ToInt32(x, 16)).ToArray<byte>();
				this.NextHandle.RejectActivityModel = SerializationHelper.DeserializeObject<NextPersonModel>(data);
				return;
			}
			bool isJumpActivityList = this.NextHandle.JumpActivityModelList != null && this.NextHandle.JumpActivityModelList.ModelList != null && this.NextHandle.JumpActivityModelList.ModelList.Count != 0;
			if (isJumpActivityList)
			{
				this.NextHandle.JumpActivityModel = WorkflowSerializer.Default.Deserialize<NextPersonModel>(handler);
				return;
			}
			NextPersonModelList selectedUser = WorkflowSerializer.Default.Deserialize<NextPersonModelList>(handler);
			this.NextHandle.SetSpecifyNextList(actionResult, selectedUser);
		}
		/// <summary>
		/// Returns the cached list itself when one exists, so changes made by a caller also change
		/// the snapshot; otherwise it returns a new empty list.
		/// </summary>
		public List<string> GetOriginalActivityUserIds(string actionResult, int activityId)
		{
			List<string> result = new List<string>();
			if (this._dictOriginalUserIds.ContainsKey(actionResult) && this._dictOriginalUserIds[actionResult].ContainsKey(activityId))
			{
				result = this._dictOriginalUserIds[actionResult][activityId];
			}
			return result;
		}
		/// <summary>
		/// True for the literal Reject result in any case, or for any assignment action with
		/// exactly this id whose type is Reject.
		/// </summary>
		public bool IsReject(string actionResult)
		{
			return this.IsApprovalflowReject(actionResult) || this.IsWorkflowReject(actionResult);
		}
		public bool IsWorkflowReject(string actionResult)
		{
			return this.ApprovalAssign != null && this.ApprovalAssign.ApprovalAction != null && this.ApprovalAssign.ApprovalAction.Any((AssignResult a) => a.Id == actionResult && a.ApprovalType == AssignResultApprovalType.Reject);
		}
		public bool IsApprovalflowReject(string actionResult)
		{
			return !string.IsNullOrWhiteSpace(actionResult) && actionResult.EqualsIgnoreCase("Reject");
		}
		/// <summary>
		/// For consent, a non-empty jump list replaces the normal candidate list, matching what
		/// SetOtherParam sends to the form; other results return the helper's list unchanged.
		/// </summary>
		public NextPersonModelList GetNextPersonModelList(string actionResult)
		{
			NextPersonModelList specifyNextList = this.NextHandle.GetSpecifyNextList(actionResult, false);
			if (!actionResult.EqualsIgnoreCase("Consent"))
			{
				return specifyNextList;
			}
			if (this.NextHandle.JumpActivityModelList != null && this.NextHandle.JumpActivityModelList.ModelList != null && this.NextHandle.JumpActivityModelList.ModelList.Count > 0)
			{
				specifyNextList = this.NextHandle.JumpActivityModelList;
			}
			return specifyNextList;
		}
		/// <summary>
		/// Groups participant definitions by user id across all actual participant entries, without
		/// repeating a definition for the same user. Example: user U found under definition A,
		/// under B and again under A maps to [A, B].
		/// </summary>
		public Dictionary<string, List<IMember>> GetUserParticipantType(NextPersonModel nextPersonModel)
		{
			Dictionary<string, List<IMember>> userParticipantTypes = new Dictionary<string, List<IMember>>();
			foreach (ActualParticipants actualParticipants in nextPersonModel.ActualParticipantsList)
			{
				foreach (UserMember userMember in actualParticipants.ActualUserMember)
				{
					List<IMember> participantTypes;
					if (!userParticipantTypes.TryGetValue(userMember.Id, out participantTypes))
					{
						participantTypes = new List<IMember>();
						userParticipantTypes.Add(userMember.Id, participantTypes);
					}
					if (!participantTypes.Contains(actualParticipants.ParticipantsDefinition))
					{
						participantTypes.Add(actualParticipants.ParticipantsDefinition);
					}
				}
			}
			return userParticipantTypes;
		}
		/// <summary>
		/// Writes an info entry under the mobile log category; a null id or message is logged as an
		/// empty string.
		/// </summary>
		public static void WriteAssignLog(string assignId, string message)
		{
			Logger.Info("BOS MOBILE", string.Format("WriteAssignLog assignId:{0},\r\n info:{1}", assignId ?? string.Empty, message ?? string.Empty));
		}
		/// <summary>
		/// A Target set here survives CreateApprovalArg when it is one of the available next
		/// activities; otherwise that method replaces it.
		/// </summary>
		public void SetApprovalArgTarget(int target)
		{
			if (this._approvalArg == null)
			{
				return;
			}
			this._approvalArg.Target = target;
		}
		private readonly Context _ctx;
		private IDynamicFormView _view;
		private readonly string _assignId;
		private bool _approvalItemIdLoaded;
		private string _approvalItemId;
		private bool _approvalItemLoaded;
		private ApprovalItem _approvalItem;
		private bool _approvalAssignLoaded;
		private ApprovalAssign _approvalAssign;
		private MobNextHandleWrapper _nextHandle;
		private bool _forwardApprovalItemsLoaded;
		private List<EnumItem> _forwardApprovalItems;
		private List<EnumItem> _approvalItems;
		private MobileWFProvider _wfProvider;
		private bool _postListLoad;
		private List<EnumItem> _postList;
		private bool? _hasReportLine;
		private bool? _isShowApprovalPostSelect;
		private bool? _postVisible;
		/// <summary>
		/// Set only in GetNextHandle from the system parameter; when true, approvals that still
		/// need handlers are stopped with NeedHandle.
		/// </summary>
		private bool _nextHandlerControl;
		private bool _isSetNextHandler;
		/// <summary>
		/// One argument object reused across all attempts, so values such as Target, PostId and
		/// Disposition carry over until they are overwritten.
		/// </summary>
		private readonly ApprovalArg _approvalArg;
		private ElementControlCollection _elementControl;
		/// <summary>
		/// Public switch that, when true, skips the bill save check in SubmitValidate.
		/// </summary>
		public bool CancelSubmitSave;
		/// <summary>
		/// Maps action result to activity id to the user ids first proposed for that activity;
		/// filled by InitOriginalUserIds and read by CreateApprovalArg, SetNextHandler and
		/// GetOriginalActivityUserIds.
		/// </summary>
		private readonly Dictionary<string, Dictionary<int, List<string>>> _dictOriginalUserIds = new Dictionary<string, Dictionary<int, List<string>>>();
		/// <summary>
		/// Localized text shown when a failed approval has no message of its own to display.
		/// </summary>
		private static readonly string NoSupportMobileMsg = ResManager.LoadKDString("存在移动端不支持的交互处理，请到PC端处理。", "002406030028103", SubSystemType.BOS, new object[0]);
		private static readonly string CreMobSpecialApproveFormId = "CRE_MobSpecialApprove";
	}
}
