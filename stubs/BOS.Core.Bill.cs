// Stand-in for the host platform the plug-ins run on (not that platform): bills (a form with a saved data record): open parameter and model.
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Bill
{
    public partial class BillShowParameter : DynamicFormShowParameter
    {
        public string PKey { get; set; }
        public OperationStatus Status { get; set; }
        public string LayoutId { get; set; }
        public DynamicObject FluidSettings { get; set; }
    }

    public partial interface IBillModel : IDataModel
    {
        IOperationResult Save(OperateOption option = null);
    }

    // The model of a bill view: saving goes through the platform's save service.
    public partial class BillModel : DynamicFormModel, IBillModel
    {
        public BillModel(FormMeta meta) : base(meta) { }

        public BusinessInfo BusinessInfo { get; set; }

        public IOperationResult Save(OperateOption option = null)
        {
            return ServiceFactory.GetSaveService(Context).Save(Context, BusinessInfo, new[] { DataObject }, option ?? OperateOption.Create(), "Save");
        }
    }
}
