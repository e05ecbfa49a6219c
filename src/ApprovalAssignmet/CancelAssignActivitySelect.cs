/*
 * A selection dialog that receives a list of activity names from its caller through the
 * "ActivityNames" custom parameter. On load it fills the FActivities entry grid with one row per
 * name. When the confirm button is clicked or a row is double-clicked, it sends the current row's
 * FActivityName back to the parent window and closes. If the parameter is absent or is not a
 * List<string>, the view closes during initialization.
 */
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    /// <summary>
    /// 取消委托代理环节选择插件
    /// </summary>
    [HotUpdate]
    public class CancelAssignActivitySelect : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Names supplied by the caller, where grid row i holds activityNames[i].
        /// </summary>
        private List<string> activityNames;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The `as` cast yields null both when the parameter is absent and when it is of
            // another type, so either case closes the dialog.
            activityNames = e.Paramter.GetCustomParameter("ActivityNames") as List<string>;
            if (activityNames == null)
            {
                this.View.Close();
            }
        }

        public override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            SetPostList();
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Uppercasing lets the button keys match whatever case the layout uses.
            string key = e.BarItemKey.ToUpper();
            switch (key)
            {
                case "TBBTNSURE":
                    SetReturnData();
                    break;
                case "TBBTNCANCEL":
                    View.Close();
                    break;
            }
        }

        public override void EntityRowDoubleClick(EntityRowClickEventArgs e)
        {
            SetReturnData();
        }

        /// <summary>
        /// 设置返回值
        /// </summary>
        private void SetReturnData()
        {
            // A negative index means no row is current, so an error is shown and nothing is
            // returned to the parent.
            int selectindex = this.View.Model.GetEntryCurrentRowIndex("FActivities");
            if (selectindex < 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择要撤销的环节！", "002523030015893", SubSystemType.WF));
                return;
            }
            string name = this.View.Model.GetValue("FActivityName", selectindex).ToString();
            // The name is handed to the parent before the close below.
            this.View.ReturnToParentWindow(name);
            // 数据赋值之后 关闭表单页面
            this.View.Close();
        }

        /// <summary>
        /// 设置环节选择表单列表
        /// </summary>
        private void SetPostList()
        {
            this.View.Model.ClearNoDataRow();
            int count = this.View.Model.GetEntryRowCount("FActivities");
            // Rows are deleted from last to first so that each removal leaves the indexes of the
            // rows still to be deleted unchanged.
            for (int i = count - 1; i >= 0; i--)
            {
                this.View.Model.DeleteEntryRow("FActivities", i);
            }

            for (int i = 0; i < activityNames.Count; i++)
            {
                var name = activityNames[i];
                // The grid was emptied above, so each appended row gets index i, which
                // SetItemValueByID then targets; for example, names ["A","B"] fill rows 0 and 1.
                this.View.Model.CreateNewEntryRow("FActivities");
                this.View.Model.SetItemValueByID("FActivityName", name, i);
            }
            // Refreshes the grid so the rebuilt rows are displayed.
            this.View.UpdateView("FActivities");
        }

    }
}
