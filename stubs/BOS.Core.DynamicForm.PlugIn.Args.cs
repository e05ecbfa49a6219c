// Stand-in for the host platform the plug-ins run on (not that platform): the arguments of form plug-in events.
using System;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public partial class InitializeEventArgs : EventArgs
    {
        public InitializeEventArgs(DynamicFormOpenParameter paramter) { Paramter = paramter; }
        public DynamicFormOpenParameter Paramter { get; set; }
    }

    public partial class SetLayoutInfoArgs : EventArgs
    {
        public SetLayoutInfoArgs(LayoutInfo layoutInfo) { LayoutInfo = layoutInfo; }
        public LayoutInfo LayoutInfo { get; set; }
    }

    public partial class CreateControlEventArgs : EventArgs
    {
        public CreateControlEventArgs(ControlAppearance controlAppearance, JSONObject control) { ControlAppearance = controlAppearance; Control = control; }
        public ControlAppearance ControlAppearance { get; set; }
        public JSONObject Control { get; set; }
    }

    public partial class BeforeUpdateValueEventArgs : EventArgs
    {
        public string Key { get; set; }
        public object Value { get; set; }
        public int Row { get; set; }
        public bool Cancel { get; set; }
    }

    public partial class DataChangedEventArgs : EventArgs
    {
        public Field Field { get; set; }
        public object NewValue { get; set; }
        public object OldValue { get; set; }
        public int Row { get; set; }
    }

    public partial class ButtonClickEventArgs : EventArgs
    {
        public ButtonClickEventArgs(string key, string operationKey) { Key = key; OperationKey = operationKey; }
        public string Key { get; set; }
        public string OperationKey { get; set; }
        public bool Cancel { get; set; }
    }

    public partial class AfterButtonClickEventArgs : EventArgs
    {
        public AfterButtonClickEventArgs(string key, string operationKey) { Key = key; OperationKey = operationKey; }
        public string Key { get; set; }
        public string OperationKey { get; set; }
    }

    public partial class BarItemClickEventArgs : EventArgs
    {
        public BarItemClickEventArgs(string barItemKey) { BarItemKey = barItemKey; }
        public string BarItemKey { get; set; }
        public bool Cancel { get; set; }
    }

    public partial class AfterBarItemClickEventArgs : EventArgs
    {
        public AfterBarItemClickEventArgs(string barItemKey) { BarItemKey = barItemKey; }
        public string BarItemKey { get; set; }
    }

    public partial class BeforeF7SelectEventArgs : EventArgs
    {
        public string FieldKey { get; set; }
        public int Row { get; set; }
        public bool Cancel { get; set; }
        public ListRegularFilterParameter ListFilterParameter { get; set; } = new ListRegularFilterParameter();
    }

    public partial class AfterF7SelectEventArgs : EventArgs { }

    public partial class TabItemSelectedChangeEventArgs : EventArgs
    {
        public string Key { get; set; }
        public string TabKey { get; set; }
    }

    public partial class AfterDoOperationEventArgs : EventArgs
    {
        public FormOperation Operation { get; set; }
    }

    public partial class EntityRowClickEventArgs : EventArgs
    {
        public string Key { get; set; }
        public int Row { get; set; }
    }
}
