// Stand-in for the host platform the plug-ins run on (not that platform): validation errors an operation reports.
namespace Kingdee.BOS.Core.Validation
{
    public enum ErrorLevel { Error, Warning }

    public partial class ValidationErrorInfo
    {
        public ErrorLevel Level { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string BillPKID { get; set; }
    }
}
