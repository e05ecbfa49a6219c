// Stand-in for the host platform the plug-ins run on (not that platform): form metadata (business info, layout, fields, operations, enum items).
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public partial class EnumItem
    {
        public static DynamicObjectType EnumItemType { get; } = new DynamicObjectType("EnumItem");

        public EnumItem() : this(new DynamicObject(EnumItemType)) { }
        public EnumItem(DynamicObject dataEntity) { DataEntity = dataEntity; }

        public DynamicObject DataEntity { get; set; }
        public string EnumId { get; set; }
        public string Value { get; set; }
        public LocaleValue Caption { get; set; }
        public int Seq { get; set; }
    }

    public partial class EnumObject
    {
        public List<EnumItem> Items { get; set; } = new List<EnumItem>();
    }

    public partial class OQLFilter
    {
        public string Filter { get; set; }
        public static OQLFilter CreateHeadEntityFilter(string filter) { return new OQLFilter { Filter = filter }; }
    }

    // The controls a form's layout holds (from the form JSON's Controls and entity fields).
    public partial class LayoutInfo
    {
        public List<ControlAppearance> Appearances { get; } = new List<ControlAppearance>();

        public FormAppearance FormAppearance { get; set; } = new FormAppearance();

        public void Add(ControlAppearance appearance) { Appearances.Add(appearance); }
        public bool ContainsKey(string key) { return GetControlAppearance(key) != null; }
        public FormAppearance GetFormAppearance() { return FormAppearance; }

        public ControlAppearance GetControlAppearance(string key)
        {
            return Appearances.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }

    public partial class BusinessInfo
    {
        private DynamicObjectType _type;
        public Form Form { get; set; } = new Form();
        public Field BillNoField { get; set; }
        public Field BillTypeField { get; set; }
        public Form GetForm() { return Form; }
        public Field GetBillNoField() { return BillNoField; }
        public Field GetBillTypeField() { return BillTypeField; }
        public DynamicObjectType GetDynamicObjectType() { return _type ?? (_type = new DynamicObjectType(Form.Id)); }
    }

    public partial class FormMetadata
    {
        public LocaleValue Name { get; set; }
        public BusinessInfo BusinessInfo { get; set; } = new BusinessInfo();
        public LayoutInfo LayoutInfo { get; set; } = new LayoutInfo();
        public LayoutInfo GetLayoutInfo() { return LayoutInfo; }
    }

    public enum OperationStatus { EDIT, VIEW }

    public static partial class FormConst
    {
        public const string MainPageId = "MainPageId";
        public const string FORMTYPE_BILL = "FORMTYPE_BILL";
        public const string BOS_FLUIDFORMSETTINGS_ID = "BOS_FLUIDFORMSETTINGS_ID";
    }

    public static partial class FormIdConst
    {
        public const string BOS_MainConsoleSutra = "BOS_MainConsoleSutra";
    }

    // Which layouts a form has (for one bill type).
    public partial class FluidFormArgs
    {
        public FluidFormArgs(string formId, int billTypeIndex = 0) { FormId = formId; }
        public string FormId { get; set; }
    }

    public partial class FluidSetingFormData
    {
        public string FormId { get; set; }
        public string FormLayoutId { get; set; }
        public string FormListId { get; set; }
        public string BizType { get; set; }

        public FluidSettingArgs GetArgument(bool isDefault) { return new FluidSettingArgs { FormId = FormId }; }
    }

    public partial class FluidSettingArgs
    {
        public string FormId { get; set; }
        public FluidSettingApplyTo ApplyTo { get; set; }
    }

    public enum FluidSettingApplyTo { Default, WorkFlow }
}

namespace Kingdee.BOS.Core.Metadata.ControlElement
{
    public partial class ControlAppearance
    {
        public string Key { get; set; }
        public LocaleValue Caption { get; set; }
        public string Container { get; set; }
        public LocaleValue Top { get; set; } = new LocaleValue();
        public LocaleValue Left { get; set; } = new LocaleValue();
        public LocaleValue Width { get; set; } = new LocaleValue();
        public LocaleValue Height { get; set; } = new LocaleValue();
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public partial class Form
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; }
        public List<FormOperation> FormOperations { get; set; } = new List<FormOperation>();
    }

    public partial class FormAppearance
    {
        public BarDataManager Menu { get; set; } = new BarDataManager();
    }

    public partial class FormOperation
    {
        public const int Operation_CancelAssign = 50;
        public object Parmeter { get; set; }
        public int OperationId { get; set; }
        public string Operation { get; set; }
        public LocaleValue OperationName { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public partial class Field
    {
        public Field() { }
        public Field(string key) { Key = key; PropertyName = key; }
        public string Key { get; set; }
        public string PropertyName { get; set; }
    }

    public partial class RadioField : Field
    {
        public RadioField(string key) : base(key) { }
        public string EnumValue { get; set; }
        public string ControlFieldKey { get; set; }
        public int FireUpdateEvent { get; set; }
    }

    public partial class FieldAppearance : ControlAppearance
    {
        public Field Field { get; set; }
    }

    public partial class RadioFieldAppearance : FieldAppearance { }
}

namespace Kingdee.BOS.Core.Metadata.BarElement
{
    public partial class BarDataManager { }
}

namespace Kingdee.BOS.Core.Metadata.StatusElement
{
    public partial class StatusConvertItem
    {
        public string ConvertStatusKey { get; set; }
    }
}

namespace Kingdee.BOS.Core.CommonFilter
{
    public partial class ListRegularFilterParameter
    {
        public string Filter { get; set; }
    }
}
