/*
 * Fills a grid with the activities from the parent form's shared approver list and returns the one
 * the user picks. OnInitialize reads that list from the parent view's session under
 * "NextModelList" and the activity to leave out from the form parameter "currenctActId".
 * AfterCreateNewData uses both, so it relies on OnInitialize having run first. Each activity id
 * appears once, and the current one is skipped. Clicking the save bar item sends the FActId of the
 * selected row back to the parent window and closes this form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata.ConvertElement.ServiceArgs;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    [System.ComponentModel.Description("选择驳回节点界面插件")]
    public class ApprovalRejectActSelectPlungIn : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// The activity to leave out of the grid, read in OnInitialize.
        /// </summary>
        int m_currenctActId = -1;
        /// <summary>
        /// 审批人
        /// </summary>
        NextPersonModelList m_NextPersonModelList;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            this.m_NextPersonModelList = this.View.ParentFormView.Session["NextModelList"] as NextPersonModelList;
            this.m_currenctActId = Convert.ToInt32(e.Paramter.GetCustomParameter("currenctActId"));
        }
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            int index = 0;
            List<int> lst = new List<int>();
            // Rows already in the grid are filled first, and new rows are added only after them;
            // for example, with 2 existing rows and 3 distinct activities, rows 0 and 1 are reused
            // and a third row is created.
            int count = this.View.Model.GetEntryRowCount("FRejectAct");
            for (int i = 0; i < this.m_NextPersonModelList.ModelList.Count; i++)
            {
                int actid = this.m_NextPersonModelList.ModelList[i].ActivityId;
                if (actid == this.m_currenctActId)
                    continue;

                // Several approvers can share an activity, so only its first occurrence gets a
                // row.
                if (lst.Contains(actid))
                    continue;

                if (index >= count)
                    this.View.Model.CreateNewEntryRow("FRejectAct");
                index++;
                lst.Add(actid);
                // index was already incremented, so index - 1 is the row just reserved.
                this.View.Model.SetValue("FActId", this.m_NextPersonModelList.ModelList[i].ActivityId, index - 1);
                this.View.Model.SetValue("FActName", this.m_NextPersonModelList.ModelList[i].ActivityName, index - 1);
            }
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbSave"))
            {
                int rowIndex = this.View.Model.GetEntryCurrentRowIndex("FRejectAct");
                // A negative index means no row is selected; the error is shown and the form stays
                // open.
                if (rowIndex < 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("请选择你要驳回的级次！", "002523030015865", SubSystemType.KFDBOS));
                    return;
                }
                object selectedActId = this.View.Model.GetValue("FActId", rowIndex);
                this.View.ReturnToParentWindow(selectedActId);
                this.View.Close();
            }
        }

    }
}
