/*
 * Runs one JSON scenario against the in-memory host and reports what happened. Run resets the
 * static PlatformStore and FormHost.Calls, opens an opener view and shows the target form from it,
 * going through MobileFormHost when a Mobile section is present. It then plays each Steps entry.
 * After the open and after every step, Answer feeds queued message answers and ChildReturns data
 * to pending callbacks. Print, given the view that Run returned, dumps the form's view tree, the
 * collected platform calls, the model values, the controls and what reached the opener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Mobile;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApprovalHost
{
    // Does the host's part for one scenario file: fills the store, opens the form from an opener page,
    // applies the user's steps (answering messages and child forms as the file says) and prints what happened.
    public static class ScenarioRunner
    {
        public static DynamicFormView Run(string scenarioJson)
        {
            var scenario = JObject.Parse(scenarioJson);
            PlatformStore.Reset();
            if (scenario["Data"] is JObject data) PlatformStore.Load(data);
            // Calls are cleared before anything opens, so Print lists only this run's calls,
            // including those made during the open events.
            FormHost.Calls.Clear();

            var user = scenario["User"] as JObject ?? new JObject();
            // A missing User section gives UserId 0, a null UserName and LCID 2052. An LCID the
            // runtime does not know makes CultureInfo throw, which ends the run with exit code 1.
            var ctx = new Context
            {
                UserId = (long?)user["UserId"] ?? 0,
                UserName = (string)user["UserName"],
                UserLocale = new System.Globalization.CultureInfo((int?)user["LCID"] ?? 2052)
            };
            if (user["ClientType"] != null) ctx.ClientType = (ClientType)Enum.Parse(typeof(ClientType), (string)user["ClientType"]);

            var opener = FormHost.Open(ctx, new DynamicFormShowParameter { FormId = (string)scenario["Opener"] ?? "ApprovalHost", PageId = Kingdee.BOS.Core.Metadata.FormConst.MainPageId });
            var session = ToObjects(scenario["Session"] as JObject);
            foreach (var pair in session) opener.Session[pair.Key] = pair.Value;

            var p = new DynamicFormShowParameter { FormId = (string)scenario["Form"] };
            // String values go in as their plain text. Any other JSON value goes in as compact
            // JSON text, e.g. 5 becomes "5" and {"a": 1} becomes {"a":1}.
            foreach (var pair in scenario["CustomParams"] as JObject ?? new JObject())
                p.CustomParams[pair.Key] = pair.Value.Type == JTokenType.String ? (string)pair.Value : pair.Value.ToString(Formatting.None);
            foreach (var pair in ToObjects(scenario["ComplexParams"] as JObject)) p.CustomComplexParams[pair.Key] = pair.Value;
            var mobile = scenario["Mobile"] as JObject; // a mobile form, opened for the mobile client's request
            if (mobile != null)
            {
                MobileFormHost.UserAgent = (string)mobile["UserAgent"] ?? MobileFormHost.AndroidUserAgent;
                MobileFormHost.NewClient = (bool?)mobile["NewClient"] ?? true;
                // Both paths pass the same callback, so whatever the form returns is recorded on
                // the opener as a Returned record. Print shows these under Back to the opener.
                MobileFormHost.Show(opener, p, result => opener.Record("Returned", p.FormId, null, result.ReturnData));
            }
            else opener.ShowForm(p, result => opener.Record("Returned", p.FormId, null, result.ReturnData));
            // On the desktop path, ShowForm sets p.PageId when it is empty, and Open registers the
            // view under it before any plug-in event. This lookup therefore finds the view even if
            // the form closed itself while opening.
            var view = opener.ChildViews[p.PageId];
            // On the desktop path, the form's own Session is filled only after its open events
            // have run, so plug-ins that read it in OnInitialize or OnLoad see it empty.
            foreach (var pair in session) view.Session[pair.Key] = pair.Value;

            // Answers are MessageBoxResult names, parsed case-sensitively. They form one queue
            // consumed across the whole run, not per step, and a missing Answers array gives an
            // empty queue.
            var answers = new Queue<MessageBoxResult>((scenario["Answers"] ?? new JArray()).Select(a => (MessageBoxResult)Enum.Parse(typeof(MessageBoxResult), (string)a)));
            var childReturns = ToObjects(scenario["ChildReturns"] as JObject);
            // This first pass handles messages and child forms raised while the form was opening,
            // before any step runs.
            Answer(view, answers, childReturns);
            foreach (JObject step in scenario["Steps"] ?? new JArray())
            {
                Step(view, step);
                Answer(view, answers, childReturns);
            }
            return view;
        }

        private static void Step(DynamicFormView view, JObject step)
        {
            string key = (string)step["Key"];
            int row = (int?)step["Row"] ?? 0;
            switch ((string)step["Do"])
            {
                case "SetValue": view.SetValue(key, ToObject(step["Value"]), row); break;
                case "ClickButton": view.ClickButton(key); break;
                case "ClickBarItem": view.ClickBarItem(key); break;
                case "ClickEntryBarItem": view.ClickEntryBarItem(key); break;
                case "F7": view.F7(key, row); break;
                case "SelectTab": view.SelectTab(key, (string)step["Item"]); break;
                case "SelectRow": view.SelectRow(key, row); break;
                case "DoOperation": view.DoOperation(key, (string)step["Entity"]); break;
                case "EntityRowDoubleClick": view.EntityRowDoubleClick(key, row); break;
                case "AnswerMessage": view.AnswerMessage((MessageBoxResult)Enum.Parse(typeof(MessageBoxResult), (string)step["Value"])); break;
                case "ReturnFromChild": view.ReturnFromChild(key, ToObject(step["Value"])); break;
                // The mobile steps cast the view to MobileView, so they throw InvalidCastException
                // when the form was opened on the desktop path.
                case "ClickLabel": ((MobileView)view).ClickLabel(key); break;
                case "ClientRequest": ((MobileView)view).ClientRequest(key, (string)step["Value"]); break;
                case "ToggleRow": ((MobileView)view).ToggleRow(key, row); break;
                case "Upload": ((MobileView)view).Upload(key, Convert.FromBase64String((string)step["Value"]), (string)step["FileId"]); break;
                case "DeleteFile": ((MobileView)view).DeleteFile(key); break;
                // A missing or unknown Do throws, so Program ends with exit code 1.
                default: throw new ArgumentException("Unknown step: " + step);
            }
        }

        // Pending message boxes take the next answer; a form shown with a callback takes the file's ChildReturns entry (once).
        private static void Answer(DynamicFormView view, Queue<MessageBoxResult> answers, Dictionary<string, object> childReturns)
        {
            // The loop repeats while the last pass fired a callback, because a callback may raise
            // another message or show another form that also needs handling.
            bool more = true;
            while (more)
            {
                more = false;
                // A message is answered only while both a pending callback and an answer remain.
                // Callbacks left without an answer stay pending for a later AnswerMessage step.
                if (view.MessageCallbacks.Count > 0 && answers.Count > 0) more = view.AnswerMessage(answers.Dequeue());
                var shown = view.ShownForms.FirstOrDefault(s => s.Callback != null && !s.Returned && s.FormId != null && childReturns.ContainsKey(s.FormId));
                if (shown == null) continue;
                var data = childReturns[shown.FormId];
                // Removing the entry limits each ChildReturns value to one use, so the loop ends
                // once the entries or the pending forms run out.
                childReturns.Remove(shown.FormId);
                more = view.ReturnFromChild(shown.FormId, data);
            }
        }

        private static Dictionary<string, object> ToObjects(JObject values)
        {
            return (values ?? new JObject()).Properties().ToDictionary(x => x.Name, x => ToObject(x.Value));
        }

        // JSON values as the host hands them to plug-ins: numbers as int/long/double, "$type" objects as those types.
        private static object ToObject(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            // Integers that fit in an int come back as int and larger ones as long, e.g. 5 gives
            // int 5 and 3000000000 gives long 3000000000.
            if (token.Type == JTokenType.Integer) return (long)token >= int.MinValue && (long)token <= int.MaxValue ? (object)(int)token : (long)token;
            if (token is JValue value) return value.Value;
            // Objects and arrays are read again with TypeNameHandling.Auto. An object carrying
            // "$type" becomes that type, one without it comes back as a JObject, and an array as a
            // JArray.
            return JsonConvert.DeserializeObject<object>(token.ToString(), FormHost.JsonSettings);
        }

        public static void Print(DynamicFormView view, TextWriter output)
        {
            output.WriteLine("== Form " + view.Meta.FormId + (view.Title == null ? "" : " (" + view.Title + ")"));
            PrintRecords(view, output, "");
            output.WriteLine("== Calls to the platform");
            foreach (var call in FormHost.Calls) output.WriteLine("  " + call);
            output.WriteLine("== Values");
            foreach (var pair in view.Model.DataObject.Values)
            {
                if (pair.Value is DynamicObjectCollection rows)
                {
                    output.WriteLine("  " + pair.Key + ": " + rows.Count + " row(s)");
                    foreach (var r in rows) output.WriteLine("    " + string.Join(", ", r.Values.Select(v => v.Key + "=" + Text(v.Value))));
                }
                else output.WriteLine("  " + pair.Key + " = " + Text(pair.Value));
            }
            output.WriteLine("== Controls");
            // Only controls that a plug-in fetched appear here, since the view creates them on
            // first request. Field editors for a row above 0 print as key#row.
            foreach (var c in view.Controls.Values) output.WriteLine("  " + c.Key + (c.Row > 0 ? "#" + c.Row : "") + ": Enabled=" + c.Enabled + " Visible=" + c.Visible);
            output.WriteLine("== Back to the opener");
            var opener = view.ParentFormView as DynamicFormView;
            foreach (var r in opener?.Records.Where(r => r.Kind != "Returned" && r.Kind != "ShowForm") ?? Enumerable.Empty<HostRecord>()) output.WriteLine("  (opener) " + r);
            var returned = opener?.Records.Where(r => r.Kind == "Returned").ToList();
            // Without a Returned record, meaning the return callback has not run, the form's
            // closed or open state is printed instead. Each returned value prints as indented
            // JSON.
            if (returned == null || returned.Count == 0) output.WriteLine("  (nothing: the form is " + (view.IsClosed ? "closed" : "still open") + ")");
            else foreach (var r in returned) output.WriteLine(JsonConvert.SerializeObject(r.Value, Formatting.Indented, FormHost.JsonSettings));
        }

        /// <summary>
        /// The child views are walked depth first, and a child with no records is skipped together
        /// with all of its own children.
        /// </summary>
        private static void PrintRecords(DynamicFormView view, TextWriter output, string indent)
        {
            foreach (var record in view.Records) output.WriteLine(indent + "  " + record);
            foreach (var child in view.ChildViews.Values.Where(c => c.Records.Count > 0))
            {
                output.WriteLine(indent + "  -- child " + child.Meta.FormId);
                PrintRecords(child, output, indent + "  ");
            }
        }

        private static string Text(object value)
        {
            // Strings, primitives and LocaleValue print through Convert.ToString, where null gives
            // an empty string. Anything else, decimals included, prints as JSON.
            if (value == null || value is string || value.GetType().IsPrimitive || value is LocaleValue) return Convert.ToString(value);
            return JsonConvert.SerializeObject(value, FormHost.JsonSettings);
        }
    }
}
