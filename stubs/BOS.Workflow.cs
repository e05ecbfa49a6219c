// Stand-in for the host platform the plug-ins run on (not that platform): the workflow root namespace (its exception).
using System;

namespace Kingdee.BOS.Workflow
{
    public partial class WorkflowException : Exception
    {
        public WorkflowException(string message) : base(message) { }
    }
}
