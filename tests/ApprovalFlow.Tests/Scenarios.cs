using System;
using System.IO;
using System.Linq;
using ApprovalHost;
using Kingdee.BOS.Core.DynamicForm;
using Newtonsoft.Json.Linq;
using Xunit;

// The host keeps its calls and the platform's store in statics: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApprovalFlow.Tests
{
    // A scenario of examples/ApprovalHost/scenarios as a test runs it: changed in memory first, then opened by the host.
    internal static class Scenarios
    {
        public static DynamicFormView RunFile(string file, Action<JObject> edit)
        {
            var scenario = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scenarios", file)));
            edit?.Invoke(scenario);
            return ScenarioRunner.Run(scenario.ToString());
        }

        public static bool Has(DynamicFormView view, string kind, string text) => view.Records.Any(r => r.Kind == kind && r.ToString().Contains(text));
    }
}
