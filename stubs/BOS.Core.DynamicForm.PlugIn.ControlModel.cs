// Stand-in for the host platform the plug-ins run on (not that platform): the controls a view hands out; each state change is recorded on the view.
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    public partial class Control
    {
        private bool _enabled = true;
        private bool _visible = true;

        public string Key { get; set; }
        // The view that holds the control (null for a control nobody placed on a view).
        public DynamicFormView Owner { get; set; }
        // Row of a field editor in an entry entity (0 for header controls).
        public int Row { get; set; }

        protected void Record(string kind, string text, object value)
        {
            Owner?.Record(kind, Key, Row > 0 ? "row " + Row + (text == null ? "" : " " + text) : text, value);
        }

        public bool Enabled { get { return _enabled; } set { _enabled = value; Record("Enabled", null, value); } }
        public bool Visible { get { return _visible; } set { _visible = value; Record("Visible", null, value); } }

        public ControlAppearance ControlAppearance { get { return Owner?.LayoutInfo?.GetControlAppearance(Key) ?? new ControlAppearance { Key = Key }; } }

        public void SetCustomPropertyValue(string name, object value) { Record("Property", name, value); }
        public void SetLeft(int left) { Record("Property", "Left", left); }
        public void SetFocus() { Record("Focus", null, null); }
        public void InvokeControlMethod(string method, params object[] args) { Record("Action", method, args); }
    }

    public partial class BarItemControl : Control
    {
        private string _text;
        public string Text { get { return _text; } set { _text = value; Record("Property", "Text", value); } }
    }

    // The form's main menu; clicking an item fires the form's bar item click.
    public partial class MenuControl : Control
    {
        public void ItemClick(string barItemKey) { Record("Click", barItemKey, null); Owner?.ClickBarItem(barItemKey); }
    }

    public partial class SplitContainer : Control
    {
        public void HideFirstPanel(bool hide) { Record("Property", "HideFirstPanel", hide); }
        public void SetSplitButtonVisible(bool visible) { Record("Property", "SplitButtonVisible", visible); }
    }

    // A panel; controls added to it join the view's layout.
    public partial class Container : Control
    {
        public void AddControls(LayoutInfo layout)
        {
            foreach (var appearance in layout.Appearances) Owner?.LayoutInfo.Add(appearance);
            Record("AddControls", null, string.Join(", ", layout.Appearances.Select(a => a.Key)));
        }
    }

    public partial class FieldEditor : Control { }

    public partial class ComboFieldEditor : FieldEditor
    {
        public List<EnumItem> ComboItems { get; private set; } = new List<EnumItem>();

        public void SetComboItems(List<EnumItem> items)
        {
            ComboItems = items ?? new List<EnumItem>();
            Record("ComboItems", null, string.Join(", ", ComboItems.Select(i => i.Value + "=" + i.Caption)));
        }
    }

    public partial class TabControl : Control
    {
        public bool FireSelChanged { get; private set; }
        public void SetFireSelChanged(bool fire) { FireSelChanged = fire; Record("Property", "FireSelChanged", fire); }
    }
}
