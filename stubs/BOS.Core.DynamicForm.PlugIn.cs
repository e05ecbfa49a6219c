// Stand-in for the host platform the plug-ins run on (not that platform): the base class of form plug-ins (the host fires its events).
using System;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract partial class AbstractDynamicFormPlugIn
    {
        public IDynamicFormView View { get; set; }
        public IDataModel Model { get { return View?.Model; } }
        public Context Context { get { return View?.Context; } }

        public virtual void OnInitialize(InitializeEventArgs e) { }
        public virtual void OnSetLayoutInfo(SetLayoutInfoArgs e) { }
        public virtual void AfterCreateNewData(EventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }
        public virtual void AfterBindData(EventArgs e) { }
        public virtual void BeforeUpdateValue(BeforeUpdateValueEventArgs e) { }
        public virtual void DataChanged(DataChangedEventArgs e) { }
        public virtual void ButtonClick(ButtonClickEventArgs e) { }
        public virtual void AfterButtonClick(AfterButtonClickEventArgs e) { }
        public virtual void BarItemClick(BarItemClickEventArgs e) { }
        public virtual void AfterBarItemClick(AfterBarItemClickEventArgs e) { }
        public virtual void EntryBarItemClick(BarItemClickEventArgs e) { }
        public virtual void BeforeF7Select(BeforeF7SelectEventArgs e) { }
        public virtual void AfterF7Select(AfterF7SelectEventArgs e) { }
        public virtual void TabItemSelectedChange(TabItemSelectedChangeEventArgs e) { }
        public virtual void AfterDoOperation(AfterDoOperationEventArgs e) { }
        public virtual void EntityRowDoubleClick(EntityRowClickEventArgs e) { }
    }

    // A plug-in that adds to the client description of each control as the form is built.
    public abstract partial class AbstractDynamicWebFormBuilderPlugIn : AbstractDynamicFormPlugIn
    {
        public virtual void CreateControl(CreateControlEventArgs e)
        {
            (View as DynamicFormView)?.Record("CreateControl", e.ControlAppearance.Key, null, e.Control);
        }
    }
}
