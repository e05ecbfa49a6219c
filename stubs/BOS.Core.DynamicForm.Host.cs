// Stand-in for the host platform the plug-ins run on (not that platform): the desktop form host (opens a form, fires its events, records what the view was asked).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Newtonsoft.Json;

namespace Kingdee.BOS.Core.DynamicForm
{
    // Forms/<FormId>.json
    public partial class FormMeta
    {
        public string FormId { get; set; }
        public string Name { get; set; }
        public List<string> PlugIns { get; set; } = new List<string>();
        public List<string> Controls { get; set; } = new List<string>();
        public Dictionary<string, List<string>> Entities { get; set; } = new Dictionary<string, List<string>>();
        // Layout parents of controls that sit inside another (e.g. a panel in a tab page): control key -> container key.
        public Dictionary<string, string> Containers { get; set; } = new Dictionary<string, string>();
        // Fields that keep a text per language (a LocaleValue).
        public List<string> MultiLangFields { get; set; } = new List<string>();

        public string EntityOf(string fieldKey)
        {
            foreach (var entity in Entities)
            {
                if (entity.Value.Any(f => string.Equals(f, fieldKey, StringComparison.OrdinalIgnoreCase))) return entity.Key;
            }
            return null;
        }
    }

    public partial class HostRecord
    {
        public string Kind { get; set; }
        public string Key { get; set; }
        public string Text { get; set; }
        public object Value { get; set; }

        public override string ToString()
        {
            var value = Value == null ? "" : Value is string || Value.GetType().IsPrimitive || Value is Enum ? Value.ToString() : JsonConvert.SerializeObject(Value, FormHost.JsonSettings);
            if (value.Length > 300) value = value.Substring(0, 300) + "...";
            return string.Join(" ", new[] { Kind, Key, Text, value }.Where(s => !string.IsNullOrEmpty(s)));
        }
    }

    // A form the view showed; Callback runs once, with what the child returns.
    public partial class ShownForm
    {
        public string FormId { get; set; }
        public DynamicFormShowParameter Parameter { get; set; }
        public DynamicFormView View { get; set; }
        public Action<FormResult> Callback { get; set; }
        public bool Returned { get; set; }
    }

    public static partial class FormHost
    {
        private static readonly Dictionary<string, Type> PlugInTypes = new Dictionary<string, Type>();

        public static string FormsFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Forms");

        // Every call that reached the platform's server side, as "Helper.Method(args...)".
        public static List<string> Calls { get; } = new List<string>();

        public static JsonSerializerSettings JsonSettings { get; } = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static void Record(string call) { Calls.Add(call); }

        public static FormMeta LoadForm(string formId)
        {
            var path = Path.Combine(FormsFolder, formId + ".json");
            if (!File.Exists(path)) return new FormMeta { FormId = formId, Name = formId };
            var meta = JsonConvert.DeserializeObject<FormMeta>(File.ReadAllText(path));
            meta.FormId = meta.FormId ?? formId;
            return meta;
        }

        // A host with its own kind of view (the mobile host) hands it in, ready but for what every form gets here.
        public static DynamicFormView Open(Context ctx, DynamicFormShowParameter p, DynamicFormView parent = null, DynamicFormView view = null)
        {
            var meta = LoadForm(p.FormId);
            if (string.IsNullOrEmpty(p.PageId)) p.PageId = Guid.NewGuid().ToString();
            view = view ?? new DynamicFormView();
            view.Context = ctx;
            view.Meta = meta;
            view.OpenParameter = p;
            view.PageId = p.PageId;
            view.UserParameterKey = meta.FormId;
            view.ParentFormView = parent;
            view.LayoutInfo = new LayoutInfo();
            view.BusinessInfo = view.BusinessInfo ?? new BusinessInfo { Form = new Form { Id = meta.FormId, Name = new LocaleValue(meta.Name ?? meta.FormId) } };
            view.Model = p is BillShowParameter ? new BillModel(meta) { Context = ctx, BusinessInfo = view.BusinessInfo } : new DynamicFormModel(meta) { Context = ctx };
            foreach (var key in meta.Controls.Concat(meta.Entities.Keys).Concat(meta.Entities.Values.SelectMany(f => f)))
            {
                view.LayoutInfo.Add(new ControlAppearance { Key = key, Container = meta.Containers.TryGetValue(key, out string container) ? container : null });
            }
            if (parent != null) parent.ChildViews[p.PageId] = view;
            foreach (var name in meta.PlugIns)
            {
                var plugIn = (AbstractDynamicFormPlugIn)Activator.CreateInstance(FindType(name));
                plugIn.View = view;
                view.PlugIns.Add(plugIn);
            }
            view.Fire(x => x.OnInitialize(new InitializeEventArgs(p)));
            if (view.IsClosed) return view;
            view.Fire(x => x.OnSetLayoutInfo(new SetLayoutInfoArgs(view.LayoutInfo)));
            foreach (var appearance in view.LayoutInfo.Appearances.ToList())
            {
                view.Fire(x => (x as AbstractDynamicWebFormBuilderPlugIn)?.CreateControl(new CreateControlEventArgs(appearance, new JSONObject())));
            }
            view.Fire(x => x.AfterCreateNewData(EventArgs.Empty));
            view.Fire(x => x.OnLoad(EventArgs.Empty));
            view.Fire(x => x.AfterBindData(EventArgs.Empty));
            return view;
        }

        private static Type FindType(string name)
        {
            if (PlugInTypes.TryGetValue(name, out Type found)) return found;
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);
            if (type == null)
            {
                var loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name), StringComparer.OrdinalIgnoreCase);
                foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                {
                    if (loaded.Contains(Path.GetFileNameWithoutExtension(file))) continue;
                    try { type = Assembly.LoadFrom(file).GetType(name, false); }
                    catch (BadImageFormatException) { }
                    if (type != null) break;
                }
            }
            if (type == null) throw new InvalidOperationException("Plug-in class not found: " + name);
            PlugInTypes[name] = type;
            return type;
        }
    }

    public partial class DynamicFormView : IDynamicFormView, IDynamicFormViewService
    {
        public Context Context { get; set; }
        public FormMeta Meta { get; set; }
        public IDataModel Model { get; set; }
        public DynamicFormOpenParameter OpenParameter { get; set; }
        public IDynamicFormView ParentFormView { get; set; }
        public Dictionary<string, object> Session { get; set; } = new Dictionary<string, object>();
        public string PageId { get; set; }
        public LayoutInfo LayoutInfo { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        public BusinessInfo BillBusinessInfo { get { return BusinessInfo; } }
        public string UserParameterKey { get; set; }
        public StyleManager StyleManager { get { return new StyleManager { View = this }; } }
        public List<AbstractDynamicFormPlugIn> PlugIns { get; } = new List<AbstractDynamicFormPlugIn>();
        public Dictionary<string, DynamicFormView> ChildViews { get; } = new Dictionary<string, DynamicFormView>();
        public Dictionary<string, Control> Controls { get; } = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        public List<HostRecord> Records { get; } = new List<HostRecord>();
        public List<ShownForm> ShownForms { get; } = new List<ShownForm>();
        public List<Action<MessageBoxResult>> MessageCallbacks { get; } = new List<Action<MessageBoxResult>>();
        public string Title { get; set; }
        public object ReturnData { get; set; }
        public bool IsClosed { get; set; }

        public void Record(string kind, string key, string text, object value)
        {
            Records.Add(new HostRecord { Kind = kind, Key = key, Text = text, Value = value });
        }

        public void Fire(Action<AbstractDynamicFormPlugIn> handler)
        {
            foreach (var plugIn in PlugIns.ToList()) handler(plugIn);
        }

        public IDynamicFormView GetView(string pageId)
        {
            var root = this;
            while (root.ParentFormView is DynamicFormView parent) root = parent;
            return root.Find(pageId);
        }

        private DynamicFormView Find(string pageId)
        {
            if (PageId == pageId) return this;
            return ChildViews.Values.Select(v => v.Find(pageId)).FirstOrDefault(v => v != null);
        }

        public Control GetControl(string key) { return GetControl<Control>(key); }

        public T GetControl<T>(string key) where T : Control
        {
            return Control<T>(key, key, 0);
        }

        public FieldEditor GetFieldEditor(string key, int row) { return GetFieldEditor<FieldEditor>(key, row); }

        public T GetFieldEditor<T>(string key, int row) where T : FieldEditor
        {
            return Control<T>(row == 0 ? key : key + "#" + row, key, row);
        }

        private T Control<T>(string id, string key, int row) where T : Control
        {
            if (Controls.TryGetValue(id, out Control control) && control is T typed) return typed;
            typed = Activator.CreateInstance<T>();
            typed.Key = key;
            typed.Row = row;
            typed.Owner = this;
            Controls[id] = typed;
            return typed;
        }

        public BarItemControl GetMainBarItem(string key) { return GetControl<BarItemControl>(key); }
        public BarItemControl GetBarItem(string entityKey, string key) { return GetControl<BarItemControl>(key); }
        public MenuControl GetMainMenu() { return GetControl<MenuControl>("MainMenu"); }

        /// <summary>
        /// This is only recorded here. In the platform, UpdateView sends the control's current
        /// value back to the client.
        /// </summary>
        public void UpdateView(string key) { Record("UpdateView", key, null, null); }
        public void UpdateView(string key, int row) { Record("UpdateView", key, "row " + row, null); }

        public void ShowForm(DynamicFormShowParameter parameter) { ShowForm(parameter, null); }

        public void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> callback)
        {
            var shown = new ShownForm { FormId = parameter.FormId, Parameter = parameter, Callback = callback };
            ShownForms.Add(shown);
            if (string.IsNullOrEmpty(parameter.PageId)) parameter.PageId = Guid.NewGuid().ToString();
            Record("ShowForm", parameter.FormId, parameter.OpenStyle.ShowType + (parameter.OpenStyle.TagetKey == null ? "" : " in " + parameter.OpenStyle.TagetKey), parameter.CustomParams.Count == 0 ? null : parameter.CustomParams);
            shown.View = FormHost.Open(Context, parameter, this);
        }

        /// <summary>
        /// The message is only recorded here, whereas the platform shows it to the user in a
        /// message box.
        /// </summary>
        public void ShowMessage(string message) { Record("Message", null, message, null); }
        public void ShowMessage(string message, MessageBoxType type) { Record("Message", null, message, type); }

        public void ShowMessage(string message, MessageBoxOptions options, Action<MessageBoxResult> callback)
        {
            Record("Message", null, message, options);
            if (callback != null) MessageCallbacks.Add(callback);
        }

        public void ShowErrMessage(string message, string title = "", MessageBoxType type = MessageBoxType.Notice)
        {
            Record("Error", string.IsNullOrEmpty(title) ? null : title, message, null);
        }

        public void ShowWarnningMessage(string message) { Record("Warning", null, message, null); }

        public void ShowOperateResult(OperateResultCollection results, string formId = "BOS_BatchTips") { ShowOperateResult(results, null, formId); }

        public void ShowOperateResult(OperateResultCollection results, Action<FormResult> callback, string formId = "BOS_BatchTips")
        {
            Record("OperateResult", formId, string.Join("; ", results.Select(r => (r.SuccessStatus ? "OK " : "Failed ") + r.Message)), null);
            ShowForm(new DynamicFormShowParameter { FormId = formId }, callback);
        }

        public void ShowK3Displayer(object model, Action<FormResult> callback, string formId)
        {
            var p = new DynamicFormShowParameter { FormId = formId };
            p.CustomComplexParams["Model"] = model;
            ShowForm(p, callback);
        }

        public void AddAction(string actionName, object data) { Record("Action", actionName, null, data); }
        public void SendDynamicFormAction(IDynamicFormView view) { Record("Action", "SendDynamicFormAction", view?.PageId, null); }

        public void MainBarItemClick(string barItemKey) { Record("Click", barItemKey, null, null); ClickBarItem(barItemKey); }

        public void SetFormTitle(LocaleValue title) { Title = title?.ToString(); Record("Title", null, Title, null); }
        public void SetInnerTitle(LocaleValue title) { Record("Title", "Inner", title?.ToString(), null); }

        public void ReturnToParentWindow(object returnData)
        {
            ReturnData = returnData;
            Record("ReturnData", null, null, returnData);
        }

        // Closing hands what the form returned to the opener's callback.
        public void Close()
        {
            if (IsClosed) return;
            IsClosed = true;
            Record("Close", null, null, null);
            var shown = (ParentFormView as DynamicFormView)?.ShownForms.LastOrDefault(s => s.Parameter.PageId == PageId && !s.Returned);
            if (shown != null)
            {
                shown.Returned = true;
                shown.Callback?.Invoke(new FormResult(ReturnData));
            }
        }

        // ---- user steps: each fires what the host fires ----

        public void SetValue(string key, object value, int row = 0)
        {
            var before = new BeforeUpdateValueEventArgs { Key = key, Value = value, Row = row };
            Fire(x => x.BeforeUpdateValue(before));
            if (before.Cancel) return;
            var old = Model.GetValue(key, row);
            Model.SetValue(key, before.Value, row);
            var changed = new DataChangedEventArgs { Field = new Field { Key = key }, NewValue = before.Value, OldValue = old, Row = row };
            Fire(x => x.DataChanged(changed));
        }

        public void ClickButton(string key)
        {
            var e = new ButtonClickEventArgs(key, null);
            Fire(x => x.ButtonClick(e));
            if (!e.Cancel) Fire(x => x.AfterButtonClick(new AfterButtonClickEventArgs(key, null)));
        }

        public void ClickBarItem(string key)
        {
            var e = new BarItemClickEventArgs(key);
            Fire(x => x.BarItemClick(e));
            if (!e.Cancel) Fire(x => x.AfterBarItemClick(new AfterBarItemClickEventArgs(key)));
        }

        public void ClickEntryBarItem(string key)
        {
            var e = new BarItemClickEventArgs(key);
            Fire(x => x.EntryBarItemClick(e));
        }

        public void F7(string key, int row = 0)
        {
            var e = new BeforeF7SelectEventArgs { FieldKey = key, Row = row };
            Fire(x => x.BeforeF7Select(e));
            // Unlike the platform, which opens the lookup list for the field, this only records
            // the filter that a plug-in set.
            if (!e.Cancel) Record("Lookup", key, e.ListFilterParameter.Filter, null);
        }

        public void SelectTab(string tabKey, string itemKey)
        {
            var e = new TabItemSelectedChangeEventArgs { Key = tabKey, TabKey = itemKey };
            Fire(x => x.TabItemSelectedChange(e));
        }

        /// <summary>
        /// This only moves the model's current row. In the platform, selecting a row also fires the
        /// row-click events to plug-ins.
        /// </summary>
        public void SelectRow(string entityKey, int row) { Model.SetEntryCurrentRowIndex(entityKey, row); }

        // NEWENTRY adds a row to the entity first (the given one, else the form's first entry entity).
        public void DoOperation(string operation, string entityKey = null)
        {
            if (string.Equals(operation, "NEWENTRY", StringComparison.OrdinalIgnoreCase))
            {
                entityKey = entityKey ?? Meta.Entities.Keys.FirstOrDefault();
                Model.CreateNewEntryRow(entityKey);
                Model.SetEntryCurrentRowIndex(entityKey, Model.GetEntryRowCount(entityKey) - 1);
            }
            var e = new AfterDoOperationEventArgs { Operation = new FormOperation { Operation = operation } };
            Fire(x => x.AfterDoOperation(e));
        }

        public void EntityRowDoubleClick(string entityKey, int row)
        {
            Model.SetEntryCurrentRowIndex(entityKey, row);
            var e = new EntityRowClickEventArgs { Key = entityKey, Row = row };
            Fire(x => x.EntityRowDoubleClick(e));
        }

        // Runs the oldest pending message callback with the user's answer.
        public bool AnswerMessage(MessageBoxResult result)
        {
            if (MessageCallbacks.Count == 0) return false;
            var callback = MessageCallbacks[0];
            MessageCallbacks.RemoveAt(0);
            callback(result);
            return true;
        }

        // Runs the callback of the last form shown with that id, as if the child returned returnData.
        public bool ReturnFromChild(string formId, object returnData)
        {
            var shown = ShownForms.LastOrDefault(s => string.Equals(s.FormId, formId, StringComparison.OrdinalIgnoreCase) && s.Callback != null && !s.Returned);
            if (shown == null) return false;
            shown.Returned = true;
            shown.Callback(new FormResult(returnData));
            return true;
        }
    }

    public partial class DynamicFormModel : IDataModel
    {
        private readonly Dictionary<string, int> _currentRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public DynamicFormModel(FormMeta meta)
        {
            Meta = meta;
            DataObject = new DynamicObject(new DynamicObjectType(meta.FormId));
            foreach (var entity in meta.Entities.Keys)
            {
                DataObject[entity] = new DynamicObjectCollection(new DynamicObjectType(entity), DataObject);
            }
            foreach (var value in meta.Defaults.Where(d => meta.EntityOf(d.Key) == null)) DataObject[value.Key] = value.Value;
        }

        public FormMeta Meta { get; set; }
        public Context Context { get; set; }
        public DynamicObject DataObject { get; set; }

        public DynamicObjectCollection GetEntityDataObject(string entityKey)
        {
            return DataObject[entityKey] as DynamicObjectCollection;
        }

        private DynamicObject Row(string entityKey, int row)
        {
            var rows = GetEntityDataObject(entityKey);
            return rows != null && row >= 0 && row < rows.Count ? rows[row] : null;
        }

        public object GetValue(string key)
        {
            var entity = Meta.EntityOf(key);
            return entity == null ? DataObject[key] : GetValue(key, GetEntryCurrentRowIndex(entity));
        }

        public object GetValue(string key, int row)
        {
            var entity = Meta.EntityOf(key);
            return entity == null ? DataObject[key] : Row(entity, row)?[key];
        }

        public void SetValue(string key, object value)
        {
            var entity = Meta.EntityOf(key);
            SetValue(key, value, entity == null ? 0 : GetEntryCurrentRowIndex(entity));
        }

        public void SetValue(string key, object value, int row)
        {
            var entity = Meta.EntityOf(key);
            if (Meta.MultiLangFields.Contains(key, StringComparer.OrdinalIgnoreCase)) value = LocaleValueOf(GetValue(key, row), value, Context.UserLocale.LCID);
            if (entity == null) { DataObject[key] = value; return; }
            var target = Row(entity, row);
            if (target != null) target[key] = value;
        }

        // Text typed into a multi-language field is the user's language's; the other languages of the value there stay.
        public static LocaleValue LocaleValueOf(object kept, object typed, int lcid)
        {
            if (typed == null || typed is LocaleValue) return (LocaleValue)typed;
            var value = new LocaleValue();
            if (kept is LocaleValue languages) foreach (var text in languages) value[text.Key] = text.Value;
            value[lcid] = Convert.ToString(typed);
            return value;
        }

        public void SetItemValueByID(string key, object id, int row) { SetValue(key, id, row); }

        public int GetEntryRowCount(string entityKey) { return GetEntityDataObject(entityKey)?.Count ?? 0; }

        public int GetEntryCurrentRowIndex(string entityKey)
        {
            if (GetEntryRowCount(entityKey) == 0) return -1;
            return _currentRows.TryGetValue(entityKey, out int row) ? row : 0;
        }

        public void SetEntryCurrentRowIndex(string entityKey, int row) { _currentRows[entityKey] = row; }

        public void CreateNewEntryRow(string entityKey)
        {
            var rows = GetEntityDataObject(entityKey);
            if (rows == null) return;
            var row = new DynamicObject(rows.DynamicCollectionItemPropertyType);
            row["Seq"] = rows.Count + 1;
            foreach (var value in Meta.Defaults.Where(d => entityKey.Equals(Meta.EntityOf(d.Key), StringComparison.OrdinalIgnoreCase))) row[value.Key] = value.Value;
            rows.Add(row);
        }

        public bool DeleteEntryRow(string entityKey, int row)
        {
            var rows = GetEntityDataObject(entityKey);
            if (rows == null || row < 0 || row >= rows.Count) return false;
            rows.RemoveAt(row);
            for (int i = 0; i < rows.Count; i++) rows[i]["Seq"] = i + 1;
            if (GetEntryCurrentRowIndex(entityKey) >= rows.Count) _currentRows[entityKey] = rows.Count - 1;
            return true;
        }

        // Drops entry rows that hold no value but their "Seq".
        public void ClearNoDataRow()
        {
            foreach (var entity in Meta.Entities.Keys)
            {
                var rows = GetEntityDataObject(entity);
                rows?.RemoveAll(r => r.Values.All(v => string.Equals(v.Key, "Seq", StringComparison.OrdinalIgnoreCase) || v.Value == null || v.Value.ToString().Length == 0));
                for (int i = 0; rows != null && i < rows.Count; i++) rows[i]["Seq"] = i + 1;
            }
        }
    }
}
