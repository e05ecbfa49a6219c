/*
 * Holds a user's id, account and name as plain settable properties.
 */
namespace Kingdee.BOS.ApprovalFlow.PlugIns.Mobile
{
    /// <summary>
    /// 用户名
    /// </summary>
    internal class UserInfo
    {
        public string Id { get; set; }
        /// <summary>
        /// Account and Name are typed object, so any value can be stored.
        /// </summary>
        public object Account { get; set; }
        public object Name { get; set; }
    }
}
