/*
 * Edits one approval-flow message node. OnInitialize takes the current element's activity, and
 * SetValue and GetValue copy its display name and description, plus the MessageAction held in its
 * first ActionEvents entry, to and from the form fields. AfterBindData fills the combo lists for
 * print template type, print template and file type. It defaults an empty type to "1", and either
 * forces "xlsx" for the Excel type "2" or fills an empty file type with "pdf". DataChanged repeats
 * the type-to-file-type rule when the type changes. CheckCustomerCondition validates participants,
 * then the title and content dynamic text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Extends;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    /// <summary>
    /// 审批流消息节点属性设置页面
    /// </summary>
    [Description("审批流消息节点属性设置插件"), HotUpdate]
    public class ApprovalDesignMessageActivityInfo : ApprovalDesignBaseEdit
    {
        /// <summary>
        /// Set only in OnInitialize; every other member dereferences it, so they all depend on
        /// OnInitialize having run first.
        /// </summary>
        private ApprovalMessageActivity m_messageAct = null;

        #region Public Members

        /// <summary>
        /// 初始插件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // If the current activity is not an ApprovalMessageActivity, the cast yields null and
            // initialization throws, so the page cannot be used for other node kinds.
            m_messageAct = _wfElement.Activity as ApprovalMessageActivity;
            if (m_messageAct == null)
            {
                throw new WorkflowException("MessageActivity is null!");
            }
        }

        /// <summary>
        /// 绑定数据
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            // The type list is filled before the value is read, so the stored code has a matching
            // option.
            SetDynamicText();
            InitPrintTemplateType();
            string fPrintTemplateType = ObjectUtils.Object2String(this.Model.GetValue("FPrintTemplateType"));
            // An empty or whitespace type falls back to "1" (print template) and is written back,
            // so a later GetValue stores "1" rather than an empty value; the template list is then
            // loaded for that type.
            fPrintTemplateType = ObjectUtils.IsNullOrEmptyOrWhiteSpace(fPrintTemplateType) ? "1" : fPrintTemplateType;
            this.Model.SetValue("FPrintTemplateType", fPrintTemplateType);
            InitPrintTemplate(fPrintTemplateType);

            // These values ("pdf", "xls", "xlsx") are what GetValue stores in PrintFileType.
            List<EnumItem> fPrintFileTypeItems = new List<EnumItem>() 
            {
                 new EnumItem(){ Value = "pdf", Caption = new LocaleValue("PDF")},
                 new EnumItem(){ Value = "xls", Caption = new LocaleValue("Excel2003")},
                 new EnumItem(){ Value = "xlsx", Caption = new LocaleValue("Excel2007")}
            };

            ComboFieldEditor lookUpEdit = this.View.GetControl<ComboFieldEditor>("FPrintFileType");
            lookUpEdit.SetComboItems(fPrintFileTypeItems);


            // The Excel template type locks the file-type combo and forces "xlsx"; for any other
            // type an existing value is kept and only an empty one becomes "pdf".
            if (fPrintTemplateType == "2")
            {                
                lookUpEdit.Enabled = false;
                this.Model.SetValue("FPrintFileType", "xlsx");
                this.View.UpdateView("FPrintFileType");
            }
            else if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(ObjectUtils.Object2String(this.Model.GetValue("FPrintFileType"))))
            {
                this.Model.SetValue("FPrintFileType", "pdf");
                this.View.UpdateView("FPrintFileType");
            }
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// 获取UI上的属性值
        /// </summary>
        protected override void GetValue()
        {
            base.GetValue();

            m_messageAct.DisplayName = GetLocaleValue("FDisplayName");
            m_messageAct.Description = GetLocaleValue("FDescription");

            // Only the first action event is considered; if it is not a MessageAction, only the
            // activity's name and description are saved, and sender and participants are skipped.
            MessageAction msgForamt = m_messageAct.ActionEvents[0] as MessageAction;
            if (msgForamt == null) return;
            // The action carries the same name and description as the activity.
            msgForamt.DisplayName = m_messageAct.DisplayName;
            msgForamt.Description = m_messageAct.Description;
            msgForamt.IsMailNotice = GetConstArgument<InArgument<bool>>("FCheckEmail");
            msgForamt.IsMailBCC = GetConstArgument<InArgument<bool>>("FCHKBCC");
            msgForamt.IsSMSNotice = GetConstArgument<InArgument<bool>>("FCheckMobile");
            msgForamt.IsXunTongNotice = GetConstArgument<InArgument<bool>>("FCheckXunTong");
            // Title and content use the dynamic-text helpers, matching the WorkflowDynamicText
            // controls prepared in SetDynamicText.
            msgForamt.Title = GetConstArgumentForDynamicText<InArgument<string>>("FTitle");
            msgForamt.Content = GetConstArgumentForDynamicText<InArgument<string>>("FContent");
            msgForamt.JumpNoReceiver = GetConstArgument<InArgument<bool>>("FJumpNoReceiver");
            msgForamt.PrintTemplateType = GetConstArgument<InArgument<string>>("FPrintTemplateType");
            msgForamt.PrintTemplate = GetConstArgument<InArgument<string>>("FPrintTemplate");
            msgForamt.PrintFileType = GetConstArgument<InArgument<string>>("FPrintFileType");

            // Sender and participants are read after the message fields, from their own form
            // fields.
            GetSenderValue();

            GetMessageParticipantsValue();
        }

        /// <summary>
        /// 设置UI上的属性值
        /// </summary>
        protected override void SetValue()
        {
            SetLocaleValue("FDisplayName", m_messageAct.DisplayName);
            SetLocaleValue("FDescription", m_messageAct.Description);

            // Mirrors GetValue field for field; if the first action event is not a MessageAction,
            // only name and description reach the form.
            MessageAction msgFormat = m_messageAct.ActionEvents[0] as MessageAction;
            if (msgFormat == null) return;
            SetConstArgument("FCheckEmail", msgFormat.IsMailNotice);
            SetConstArgument("FCHKBCC", msgFormat.IsMailBCC);
            SetConstArgument("FCheckMobile", msgFormat.IsSMSNotice);
            SetConstArgument("FCheckXunTong", msgFormat.IsXunTongNotice);
            SetConstArgument("FJumpNoReceiver", msgFormat.JumpNoReceiver);
            SetConstArgumentForDynamicText("FTitle", msgFormat.Title);
            SetConstArgumentForDynamicText("FContent", msgFormat.Content);
            SetConstArgument("FPrintTemplateType", msgFormat.PrintTemplateType);
            SetConstArgument("FPrintTemplate", msgFormat.PrintTemplate);
            SetConstArgument("FPrintFileType", msgFormat.PrintFileType);

            // SetSenderValue reads the same first action event as above.
            SetSenderValue();

            SetMessageParticipantsValue();
        }

        /// <summary>
        /// 检查个性化设置 
        /// </summary>
        /// <returns></returns>
        protected override bool CheckCustomerCondition()
        {
            // A null title or content is treated as an empty string before it is checked.
            string title = this.View.Model.GetValue("FTitle") == null ? "" : this.View.Model.GetValue("FTitle").ToString();
            string contents = this.View.Model.GetValue("FContent") == null ? "" : this.View.Model.GetValue("FContent").ToString();
            // Checks run in order (participants, title, content) and the first failure returns
            // false; the loaded resource string names the field passed to CheckDynamicText.
            if (!this.CheckParticipant())
                return false;
            if (!this.CheckDynamicText(title, ResManager.LoadKDString("标题", "002523030015937", SubSystemType.WF)))
                return false;
            if (!this.CheckDynamicText(contents, ResManager.LoadKDString("内容", "002523030015940", SubSystemType.WF)))
                return false;
            return true;
        }
        #endregion

        /// <summary>
        /// UI面板中的数据发生变化时更新数据库中的值
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // Only a change of print template type is handled, with the key compared
            // case-insensitively.
            if (e.Field.Key.Equals("FPrintTemplateType", StringComparison.OrdinalIgnoreCase))
            {                
                ComboFieldEditor lookUpEdit = this.View.GetControl<ComboFieldEditor>("FPrintFileType");
                // Unlike AfterBindData, switching back away from "2" only re-enables the combo;
                // the forced "xlsx" stays selected until the user changes it.
                if (e.NewValue.Equals("2"))
                {
                    lookUpEdit.Enabled = false;
                    this.Model.SetValue("FPrintFileType", "xlsx");                   
                }
                else
                {
                    lookUpEdit.Enabled = true;
                }

                // The template list is rebuilt for the new type, so options from the other type
                // disappear.
                InitPrintTemplate(e.NewValue.ToString());
            }
        }

        #region Private Function
        
        private void GetSenderValue()
        {
            MessageAction msgForamt = m_messageAct.ActionEvents[0] as MessageAction;            
            // An FSender value of "0" maps to ADMIN and any other value to LAST_APPROVERL; a new
            // InArgument replaces whatever sender was stored before.
            string value = this.View.Model.GetValue("FSender").ToString();
            MessageSenderType sener = value == "0" ? MessageSenderType.ADMIN : MessageSenderType.LAST_APPROVERL;            
            msgForamt.Sender = new InArgument<MessageSenderType>();
            msgForamt.Sender.SetConstValue<MessageSenderType>(sener);
        }

        private void SetSenderValue()
        {
            MessageAction msgForamt = m_messageAct.ActionEvents[0] as MessageAction;
            if (msgForamt.Sender != null)
            {
                // The matching flag field (FSenderAdmin or FSenderLast) and FSender are set from
                // the stored constant; a null sender or any other enum value leaves the fields
                // unchanged.
                switch (msgForamt.Sender.GetConstValue<MessageSenderType>())
                {
                    case MessageSenderType.ADMIN:
                        this.Model.SetValue("FSenderAdmin", true);
                        this.Model.SetValue("FSender", (int)MessageSenderType.ADMIN);                        
                        break;
                    case MessageSenderType.LAST_APPROVERL:
                        this.Model.SetValue("FSenderLast", true);
                        this.Model.SetValue("FSender", (int)MessageSenderType.LAST_APPROVERL);
                        break;
                    default:
                        break;
                }
            }
        }
        #endregion

        #region 打印机初始化
        /// <summary>
        /// The codes "1" and "2" are the ones tested in AfterBindData, DataChanged and
        /// InitPrintTemplate.
        /// </summary>
        private void InitPrintTemplateType()
        {
            //套打，或者Excel模板打印方式
            List<EnumItem> fPrintTemplateTypes = new List<EnumItem>() 
            {
                 new EnumItem(){ Value = "1", Caption = new LocaleValue(ResManager.LoadKDString("套打模板", "002406030044515", SubSystemType.WF))},
                 new EnumItem(){ Value = "2", Caption = new LocaleValue(ResManager.LoadKDString("Excel模板", "002406030044516", SubSystemType.WF))},
            };

            ComboFieldEditor cfe = this.View.GetControl<ComboFieldEditor>("FPrintTemplateType");            
            cfe.SetComboItems(fPrintTemplateTypes); 
        }

        private void InitPrintTemplate(string typeId)
        {           
            // 获取列表项数据
            List<EnumItem> fPrintTemplateModels = new List<EnumItem>();
            // Any other type code, such as an empty one, leaves the list empty and clears the
            // combo's options.
            switch (typeId)
            {
                case "1":
                    fPrintTemplateModels = GetPrintTemplates();
                    break;
                case "2":
                    fPrintTemplateModels = GetPermissionExcelTemplates();
                    break;
            }
           
            // 在控件上设置        
            ComboFieldEditor cfe = this.View.GetControl<ComboFieldEditor>("FPrintTemplate");            
            cfe.SetComboItems(fPrintTemplateModels); 
        }

        private List<EnumItem> GetPrintTemplates()
        {
            // Single quotes are doubled because the form id is embedded in the filter text, for
            // example O'X becomes O''X; templates with no locale or with the user's LCID are kept.
            string formId = (_wfElement.FormId ?? "").Replace("'", "''");
            OQLFilter filter = OQLFilter.CreateHeadEntityFilter(
                String.Format("FBASEOBJECTID='{0}' AND (FPRINTLOCALEID IS NULL OR FPRINTLOCALEID={1}) ", formId, Context.UserLocale.LCID));

            var dynamicObjects = BusinessDataServiceHelper.Load(Context, "BOS_PrintTemplate", null, filter);

            // The leading blank item lets the user select no template.
            List<EnumItem> items = new List<EnumItem>()
            {
                 new EnumItem(){ Value = "", Caption = new LocaleValue("")}
            };

            foreach (var item in dynamicObjects)
            {
                EnumItem enumItem = new EnumItem();
                // The record ID becomes the stored value and NAME the caption.
                enumItem.Value = item["ID"].ToString();
                enumItem.Caption = new LocaleValue(item["NAME"].ToString());
                items.Add(enumItem);
            }

            return items;
        }

        private List<EnumItem> GetPermissionExcelTemplates()
        {
            string fBillFormId = _wfElement.FormId;
            Context fBaseContext = Context;
            // The bill form id is passed as a parameter, and rows come back sorted by name.
            string fSql = "select FID,FNAME,FCREATEID from T_BOS_EXCELPRINT WHERE FBILLFORMID=@FBILLFORMID order by FNAME asc";
            SqlParam fParam = new SqlParam("@FBILLFORMID", KDDbType.String, fBillFormId);
            DynamicObjectCollection fExcelPrints = DBServiceHelper.ExecuteDynamicObject(fBaseContext, fSql, null, null, System.Data.CommandType.Text, fParam);
            DynamicObjectCollection fExcelPrintsCollection = null;
            // With no rows the collection stays null and the list holds only the blank item.
            if (fExcelPrints != null && fExcelPrints.Count > 0)
            {
                var fExcelPrintTemplateSetting = Kingdee.BOS.ServiceHelper.ExcelPrint.ExcelPrintServiceHelper.GetExcelPrintTemplateSetting(fBaseContext, fBillFormId, fBaseContext.UserId);
                // Without a setting, or when note permission is not validated, every row is
                // offered.
                if (fExcelPrintTemplateSetting == null || !fExcelPrintTemplateSetting.ValidateNotePermission) //未维护权限
                {
                    fExcelPrintsCollection = fExcelPrints;
                }
                else
                {
                    // A new collection with the same item type collects the rows that pass the
                    // permission check.
                    fExcelPrintsCollection = new DynamicObjectCollection(fExcelPrints.DynamicCollectionItemPropertyType, null);
                    foreach (var item in fExcelPrints)
                    {
                        // A missing or unparsable creator id becomes 0; templates created by the
                        // current user are always kept, and others only when NoteTemplateEnable
                        // accepts their FID.
                        long fExcelCreateId = ObjectUtils.Object2Int64(item["FCREATEID"], 0);
                        //过滤掉单据模版
                        if (fExcelCreateId != fBaseContext.UserId)
                        {
                            if (fExcelPrintTemplateSetting.NoteTemplateEnable(ObjectUtils.Object2String(item["FID"])))
                            {
                                fExcelPrintsCollection.Add(item);
                            }
                        }
                        else
                        {
                            fExcelPrintsCollection.Add(item);
                        }
                    }
                } 
            }

            // As with print templates, a blank first item allows no selection.
            List<EnumItem> items = new List<EnumItem>()
            {
                 new EnumItem(){ Value = "", Caption = new LocaleValue("")}
            };

            if (fExcelPrintsCollection != null)
            {
                foreach (var item in fExcelPrintsCollection)
                {
                    EnumItem enumItem = new EnumItem();
                    enumItem.Value = item["FID"].ToString();
                    enumItem.Caption = new LocaleValue(item["FNAME"].ToString());
                    items.Add(enumItem);
                }
            }

            return items;
        }

        #endregion

        #region 单据体，消息标题，内容，动态变量设置
        private void SetDynamicText()
        {
            // Title and content share the same DesignDynamicTextData from the base page.
            var contentTitle = this.View.GetControl<WorkflowDynamicText>("FTitle");
            contentTitle.SetPropertyData(DesignDynamicTextData);
            var contentBody = this.View.GetControl<WorkflowDynamicText>("FContent");
            contentBody.SetPropertyData(DesignDynamicTextData);
        }
        #endregion


        /// <summary>
        /// Adds nothing beyond the base handling.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
        }
    }
}
