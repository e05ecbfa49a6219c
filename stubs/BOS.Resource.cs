// Stand-in for the host platform the plug-ins run on (not that platform): resource texts (the default text is the text).
namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BOS, WF, WORKFLOW, SYS, CWEWF, APPROVALFLOW, KFDBOS, MOB }

    public static partial class ResManager
    {
        public static string LoadKDString(string defaultText, string id, SubSystemType subSystem, params object[] args)
        {
            return defaultText;
        }
    }
}
