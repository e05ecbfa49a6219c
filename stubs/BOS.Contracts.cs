// Stand-in for the host platform the plug-ins run on (not that platform): the server service factory (save service writing the in-memory store).
using System;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Contracts
{
    public partial interface ISaveService
    {
        IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] dataObjects, OperateOption option, string operationNumber);
    }

    public static partial class ServiceFactory
    {
        public static ISaveService GetSaveService(Context ctx)
        {
            return new SaveService();
        }

        private partial class SaveService : ISaveService
        {
            public IOperationResult Save(Context ctx, BusinessInfo info, DynamicObject[] dataObjects, OperateOption option, string operationNumber)
            {
                var formId = info.GetForm().Id;
                // Unlike the platform's save service, which validates before saving, this one
                // reports every non-null object as saved.
                FormHost.Record($"SaveService.Save({formId}, {dataObjects.Length})");
                var result = new OperationResult { IsSuccess = true };
                foreach (var data in dataObjects.Where(d => d != null))
                {
                    BusinessDataServiceHelper.WriteRow(formId, data);
                    result.OperateResult.Add(new OperateResult { PKValue = data["Id"], Message = "保存成功", SuccessStatus = true });
                }
                return result;
            }
        }
    }
}
