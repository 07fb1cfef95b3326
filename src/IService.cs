using System;
using System.ServiceModel;

namespace AsyncHandlerService
{
    // ПРИМЕЧАНИЕ. Команду "Переименовать" в меню "Рефакторинг" можно использовать для одновременного изменения имени интерфейса "IService" в коде и файле конфигурации.
    [ServiceContract]
    public interface IService
    {
        /// <summary>
        /// The return value is always an empty string. Failures are logged, not reported to the
        /// caller.
        /// </summary>
        [OperationContract]
        string CreatePostOrder(Guid userId, Guid appId, DateTime dateFrom, DateTime dateTo, DateTime date, Guid accountId, string regNo, string orgCode);

        /// <summary>
        /// True only while a CreatePostOrder call for this application is running.
        /// </summary>
        [OperationContract]
        bool IsInHandling(Guid appId);

        [OperationContract]
        void TestMethod(string msg);
        [OperationContract]
        void TestMethod2(Guid msg);
    }
}
