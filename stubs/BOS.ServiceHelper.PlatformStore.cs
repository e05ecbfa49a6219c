// Stand-in for the host platform the plug-ins run on (not that platform): the in-memory store the server-side helpers read and write.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.Template.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class PlatformStore
    {
        public partial class User
        {
            public long UserId { get; set; }
            public string UserName { get; set; }
            public List<int> Posts { get; set; } = new List<int>();
            public List<int> FirstPosts { get; set; } = new List<int>();
            public List<string> Roles { get; set; } = new List<string>();
        }

        public partial class Post
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public partial class ProcessDefinition
        {
            public string ProcDefId { get; set; }
            public Process Process { get; set; }
        }

        public partial class Assignment
        {
            public string AssignId { get; set; }
            public string ActInstId { get; set; }
            public List<int> Posts { get; set; } = new List<int>();
            public ApprovalAssign Policy { get; set; }
            public ElementControlCollection ElementControl { get; set; }
            public long TemplateDetailId { get; set; }
            public string VerId { get; set; }
        }

        public partial class Bill
        {
            public string FormId { get; set; }
            public string Name { get; set; }
            public string BillNoField { get; set; } = "FBillNo";
            public string BillTypeField { get; set; }
            public List<string> Layouts { get; set; } = new List<string>();
            public List<BillOperation> Operations { get; set; } = new List<BillOperation>();
            public List<Dictionary<string, object>> Rows { get; set; } = new List<Dictionary<string, object>>();
        }

        public partial class BillOperation
        {
            public string Operation { get; set; }
            public int OperationId { get; set; }
            public string ConvertStatusKey { get; set; }
        }

        public partial class CancelRecord
        {
            public string FormId { get; set; }
            public List<string> PkValues { get; set; } = new List<string>();
            public string Operation { get; set; }
            public object Infos { get; set; }
        }

        public static List<User> Users = new List<User>();
        public static List<Post> Posts = new List<Post>();
        public static List<ProcessDefinition> Processes = new List<ProcessDefinition>();
        public static List<ProcessInstance> ProcInstances = new List<ProcessInstance>();
        public static List<ActivityInstance> ActivityInstances = new List<ActivityInstance>();
        public static List<Assignment> Assignments = new List<Assignment>();
        public static List<ApprovalItem> ApprovalItems = new List<ApprovalItem>();
        public static List<Bill> Bills = new List<Bill>();
        public static Dictionary<string, Dictionary<string, object>> SystemParameters = new Dictionary<string, Dictionary<string, object>>();
        public static List<Dictionary<string, object>> Opinions = new List<Dictionary<string, object>>();
        public static Dictionary<string, long> UnreadDiscussions = new Dictionary<string, long>();
        public static Dictionary<string, List<Dictionary<string, object>>> Tables = new Dictionary<string, List<Dictionary<string, object>>>();
        public static List<AssignmentContext> Submitted = new List<AssignmentContext>();
        public static List<CancelRecord> Cancelled = new List<CancelRecord>();

        public static void Reset()
        {
            Users = new List<User>();
            Posts = new List<Post>();
            Processes = new List<ProcessDefinition>();
            ProcInstances = new List<ProcessInstance>();
            ActivityInstances = new List<ActivityInstance>();
            Assignments = new List<Assignment>();
            ApprovalItems = new List<ApprovalItem>();
            Bills = new List<Bill>();
            SystemParameters = new Dictionary<string, Dictionary<string, object>>();
            Opinions = new List<Dictionary<string, object>>();
            UnreadDiscussions = new Dictionary<string, long>();
            Tables = new Dictionary<string, List<Dictionary<string, object>>>();
            Submitted = new List<AssignmentContext>();
            Cancelled = new List<CancelRecord>();
        }

        public static void Load(JObject data)
        {
            Reset();
            if (data == null)
            {
                return;
            }
            var serializer = JsonSerializer.Create(Kingdee.BOS.Core.DynamicForm.FormHost.JsonSettings);
            T Read<T>(string key, T empty) => data[key] == null ? empty : data[key].ToObject<T>(serializer);
            Users = Read(nameof(Users), Users);
            Posts = Read(nameof(Posts), Posts);
            Processes = Read(nameof(Processes), Processes);
            ProcInstances = Read(nameof(ProcInstances), ProcInstances);
            ActivityInstances = Read(nameof(ActivityInstances), ActivityInstances);
            Assignments = Read(nameof(Assignments), Assignments);
            ApprovalItems = Read(nameof(ApprovalItems), ApprovalItems);
            Bills = Read(nameof(Bills), Bills);
            SystemParameters = Read(nameof(SystemParameters), SystemParameters);
            Opinions = Read(nameof(Opinions), Opinions);
            UnreadDiscussions = Read(nameof(UnreadDiscussions), UnreadDiscussions);
            Tables = Read(nameof(Tables), Tables);
            foreach (var assign in Assignments.Where(a => a.Policy != null))
            {
                assign.Policy.AssignId = assign.AssignId;
            }
        }

        public static T Clone<T>(T value)
        {
            if (value == null)
            {
                return value;
            }
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, Kingdee.BOS.Core.DynamicForm.FormHost.JsonSettings), Kingdee.BOS.Core.DynamicForm.FormHost.JsonSettings);
        }

        public static Assignment FindAssignment(string assignId)
        {
            return Assignments.FirstOrDefault(a => a.AssignId == assignId);
        }

        public static ActivityInstance FindActInst(string actInstId)
        {
            return ActivityInstances.FirstOrDefault(a => a.ActInstId == actInstId);
        }

        public static ActivityInstance ActInstOfAssign(string assignId)
        {
            var assign = FindAssignment(assignId);
            return assign == null ? null : FindActInst(assign.ActInstId);
        }

        public static ProcessInstance FindProcInst(string procInstId)
        {
            return ProcInstances.FirstOrDefault(p => p.ProcInstId == procInstId);
        }

        public static Process ProcessOf(ProcessInstance procInst)
        {
            if (procInst == null)
            {
                return null;
            }
            return Processes.Where(p => p.ProcDefId == procInst.ProcDefId).Select(p => p.Process).FirstOrDefault();
        }

        public static Activity ActivityOf(ActivityInstance actInst)
        {
            if (actInst == null)
            {
                return null;
            }
            var process = ProcessOf(FindProcInst(actInst.ProcInstId));
            return process == null ? null : process.Activities.FirstOrDefault(a => a.ActivityId == actInst.ActivityId);
        }

        public static User FindUser(long userId)
        {
            return Users.FirstOrDefault(u => u.UserId == userId);
        }

        public static string UserName(long userId)
        {
            var user = FindUser(userId);
            return user == null ? userId.ToString() : user.UserName;
        }

        public static string PostName(int postId)
        {
            var post = Posts.FirstOrDefault(p => p.Id == postId);
            return post == null ? postId.ToString() : post.Name;
        }

        public static Bill FindBill(string formId)
        {
            return Bills.FirstOrDefault(b => string.Equals(b.FormId, formId, StringComparison.OrdinalIgnoreCase));
        }

        public static Dictionary<string, object> FindBillRow(string formId, object pkValue)
        {
            var bill = FindBill(formId);
            if (bill == null || pkValue == null)
            {
                return null;
            }
            return bill.Rows.FirstOrDefault(r => r.ContainsKey("Id") && Convert.ToString(r["Id"]) == Convert.ToString(pkValue));
        }

        public static Dictionary<string, object> SystemParameterGroup(string formId)
        {
            Dictionary<string, object> group;
            if (!SystemParameters.TryGetValue(formId ?? "", out group))
            {
                group = new Dictionary<string, object>();
                SystemParameters[formId ?? ""] = group;
            }
            return group;
        }
    }
}
