// Stand-in for the host platform the plug-ins run on (not that platform): a question an operation puts to the user before it goes on.
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.Core.Interaction
{
    public partial class InteractionContext
    {
        public bool IsInteractive { get; set; }
        public string SimpleMessage { get; set; }
        public string InteractionFormId { get; set; }
        public bool SupportMobile { get; set; }
        public OperateOption Option { get; set; }
    }

    public partial interface IInteractionResult { }
}
