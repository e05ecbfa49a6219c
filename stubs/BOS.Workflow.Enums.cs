// Stand-in for the host platform the plug-ins run on (not that platform): enums of the approval node's settings.
namespace Kingdee.BOS.Workflow.Enums
{
    public enum FlowTimeoutStrategy
    {
        AutoApproval = 0,     // = Auto
        SpecifyNext = 1       // = Specified
    }

    public enum EnumApprovalLevel
    {
        Default = -1
    }

    public enum VoteType
    {
        Count = 0
    }
}
