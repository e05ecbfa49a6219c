// Stand-in for the host platform the plug-ins run on (not that platform): an approval node's outcomes and countersign vote rules.
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Models.EnumStatus;

namespace Kingdee.BOS.Workflow.Assignment
{
    public partial class AssignResult
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; }
        public string OperationKey { get; set; }
        public string CancelOperationKey { get; set; }
        // 0: the bill is saved before the outcome is submitted (AssignResultSave.Allow).
        public int bSave { get; set; }
        public bool AllowCancel { get; set; }
        public bool AllowRejectReturn { get; set; }
        public AssignResultApprovalType ApprovalType { get; set; }
        public int Version { get; set; }
    }

    public partial class VoteRule
    {
        public bool IsCountersign { get; set; }
        public bool IsSerialModel { get; set; }
        public string DesideResult { get; set; }
        public VoteType DesideType { get; set; }
        public int DetermineDeside { get; set; }
        public decimal PercentDeside { get; set; }
        public VoteType PassType { get; set; }
        public int DeterminePass { get; set; }
        public decimal PercentPass { get; set; }
    }
}
