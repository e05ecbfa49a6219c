// Stand-in for the host platform the plug-ins run on (not that platform): the mobile form host (opens a mobile form for a web request, fires its events, records what the view was asked).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.Mobile.Metadata.ControlDataEntity;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Mobile.PlugIn.Args;
using Kingdee.BOS.Mobile.PlugIn.ControlModel;

namespace Kingdee.BOS.Mobile
{
    public static partial class MobileFormHost
    {
        // The mobile web site's folder: the request's PhysicalApplicationPath; uploads wait in its KeyConst.TEMPFILEPATH.
        public static string SiteFolder { get; set; } = Path.Combine(Path.GetTempPath(), "ApprovalHost.Site") + Path.DirectorySeparatorChar;
        // The client's browser; an Android/iPad one is a mobile device, a desktop one a PC.
        public const string AndroidUserAgent = "Mozilla/5.0 (Linux; Android 10; Mobile)";
        public static string UserAgent { get; set; } = AndroidUserAgent;
        public static bool NewClient { get; set; } = true;

        public static string TempFolder { get { return Path.Combine(SiteFolder, KeyConst.TEMPFILEPATH); } }

        // Sets up System.Web's HttpContext for the request the mobile client sends, as the mobile web host does.
        public static void BeginRequest()
        {
            Directory.CreateDirectory(TempFolder);
            AppDomain.CurrentDomain.SetData(".appPath", SiteFolder);
            HttpContext.Current = new HttpContext(new MobileRequest(SiteFolder, UserAgent));
        }

        public static MobileView Open(Context ctx, DynamicFormShowParameter p, DynamicFormView parent = null)
        {
            BeginRequest();
            var meta = FormHost.LoadForm(p.FormId);
            var view = new MobileView { BusinessInfo = new BusinessInfo { Form = new Form { Id = meta.FormId, Name = new LocaleValue(meta.Name ?? meta.FormId), SubsysId = "MOB" } } };
            foreach (var key in meta.Entities.Keys)
            {
                view.Controls[key] = new MobileListViewControl { Key = key, Owner = view };
            }
            return (MobileView)FormHost.Open(ctx, p, parent, view);
        }

        // The opener shows a mobile form (as DynamicFormView.ShowForm does for a desktop one).
        public static MobileView Show(DynamicFormView opener, DynamicFormShowParameter p, Action<FormResult> callback)
        {
            var shown = new ShownForm { FormId = p.FormId, Parameter = p, Callback = callback };
            opener.ShownForms.Add(shown);
            opener.Record("ShowForm", p.FormId, "Mobile", p.CustomParams.Count == 0 ? null : p.CustomParams);
            var view = Open(opener.Context, p, opener);
            shown.View = view;
            return view;
        }

        private sealed class MobileRequest : SimpleWorkerRequest
        {
            private readonly string _userAgent;
            public MobileRequest(string folder, string userAgent) : base("/", folder, "mobile.aspx", "", new StringWriter()) { _userAgent = userAgent; }
            public override string GetKnownRequestHeader(int index) { return index == HeaderUserAgent ? _userAgent : base.GetKnownRequestHeader(index); }
        }
    }

    // The mobile client's page: what the plug-in asked is in Records (kinds as on the desktop view, plus
    // "PageClass", "Html", "Js" (client script calls), "Property", "Selected", "Filter").
    public partial class MobileView : DynamicFormView, IMobileView
    {
        public BusinessInfo BillBusinessInfo { get { return BusinessInfo; } }
        public Dictionary<string, object> ConcurrentSession { get; } = new Dictionary<string, object>();

        public void SetActivePageClassName(string className) { Record("PageClass", null, className, null); }
        public void SetControlCustomProperty(string key, string name, object value) { Record("Property", key, name, value); }
        public void AddHtmlFragments(string path) { Record("Html", null, path, null); }
        public void InvokeMobileClientJsMethod(string name, object arg = null) { Record("Js", name, null, arg); }

        public void ShowMessage(string message, MessageBoxOptions options, Action<MessageBoxResult> callback, string title, MessageBoxType type)
        {
            ShowMessage(message, options, callback);
        }

        public new void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> callback)
        {
            var list = parameter as MobileListShowParameter;
            if (list != null && !string.IsNullOrEmpty(list.ListFilterParameter.Filter)) Record("Filter", parameter.FormId, list.ListFilterParameter.Filter, null);
            base.ShowForm(parameter, callback);
        }

        // ---- what the mobile client sends ----

        private void FireMobile(Action<AbstractMobilePlugin> handler)
        {
            MobileFormHost.BeginRequest();
            Fire(x => { var plugIn = x as AbstractMobilePlugin; if (plugIn != null) handler(plugIn); });
        }

        public void ClickLabel(string key) { FireMobile(x => x.LabelClick(new LabelClickEventArgs { Key = key })); }

        public void ClientRequest(string key, string value = null)
        {
            FireMobile(x => x.AfterMobileClientRequest(new MobileClientRequestEventArgs { Key = key, Value = value }));
        }

        // Ticks or unticks a list row (0-based); the client then reports the row as double-clicked.
        public void ToggleRow(string entityKey, int row)
        {
            var list = GetControl<MobileListViewControl>(entityKey);
            var rows = list.GetSelectedRows().ToList();
            if (!rows.Remove(row)) rows.Add(row);
            list.SetSelectRows(rows.OrderBy(r => r).ToArray());
            var e = new EntityRowClickEventArgs { Key = entityKey, Row = row };
            FireMobile(x => x.EntityRowDoubleClick(e));
        }

        // The client uploads a file: the web host keeps it in the temp folder, then tells the form.
        public string Upload(string fileName, byte[] content, string fileId = null)
        {
            MobileFormHost.BeginRequest();
            var serverName = Guid.NewGuid().ToString("N") + Path.GetExtension(fileName);
            File.WriteAllBytes(Path.Combine(MobileFormHost.TempFolder, serverName), content ?? new byte[0]);
            var file = new FiledUploadEntity { FileName = serverName, OldName = fileName, FileId = fileId ?? serverName };
            FireMobile(x => x.AfterMobileUpload(new MobileUploadEventArgs { FileNameArray = new List<FiledUploadEntity> { file } }));
            return file.FileId;
        }

        public void DeleteFile(string fileId)
        {
            var e = new MobileDeleteFileEventArgs { FileNameArray = new List<DeleteFileEntity> { new DeleteFileEntity { FileID = fileId } } };
            FireMobile(x => x.MobileDeleteFile(e));
        }
    }
}
