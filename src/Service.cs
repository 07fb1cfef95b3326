/*
 * Handles one application document: builds a posting order with per-month payment records, and
 * answers a status query on whether that application is still being processed. CreatePostOrder
 * marks the application id as busy in the shared list, fills the order and the user's shared
 * workflow context, then calls Execute2 under a lock on that context. Execute2 loads the
 * application's existing monthly payments, creates or updates one for each month of the period,
 * and links an order payment to each. It then saves the order with its totals and date ranges.
 * Every public call waits the configured Delay in milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersoft.CISSA.DataAccessLayer.Model.Query.Sql;
using Intersoft.CISSA.DataAccessLayer.Model.Query;
using System.Runtime.CompilerServices;
using System.Configuration;
using System.Threading;

namespace AsyncHandlerService
{
    // Примечание. Команду "Переименовать" в меню "Рефакторинг" можно использовать для одновременного изменения имени класса "Service" в коде и файле конфигурации.
    public class Service : IService
    {
        private static readonly Guid AppPaymentDefId = new Guid("{FC353D96-2EB9-4742-BC3B-69CA98B67D17}");
        private static readonly Guid OrderDefId = new Guid("{19EA8D75-2EE7-42CA-BE3B-D7E41F343DDD}");
        /// <summary>
        /// FirstSectionEnumId marks order payments settled together in the first fix month.
        /// SecondSectionEnumId marks payments kept in their own month.
        /// </summary>
        private static readonly Guid FirstSectionEnumId = new Guid("{2A273790-9091-4DBD-A712-12D46578196C}");
        private static readonly Guid SecondSectionEnumId = new Guid("{0B6C58B1-A6F1-4455-8092-9B8583ADA295}");

        private static readonly Guid OrderPaymentDefId = new Guid("{AD83752B-C412-4FEC-A345-BB0495C34150}");
        private static readonly Guid ApprovedStateTypeId = new Guid("{66D7FA1C-77EF-470D-A70B-0D6E5E16D942}");
        private static readonly Guid OnChildBirthPaymentTypeId = new Guid("{43F0ED4A-EFF2-425D-8564-683551BA8F82}");
        private static readonly Guid onetimePaymentForRehabilitatedTypeId = new Guid("{034D9A01-2B4A-481C-B7FD-A3255C27400C}");

        public string CreatePostOrder(Guid userId, Guid appId, DateTime dateFrom, DateTime dateTo, DateTime date, Guid accountId, string regNo, string orgCode)
        {
            // The id is marked busy before any work, so IsInHandling reports true for the whole
            // call. The finally removes one occurrence, so with concurrent calls for the same id
            // it stays busy until the last call ends.
            lock (GlobalDictionaries.Apps)
                GlobalDictionaries.Apps.Add(appId);
            try
            {
                // One context per user is reused across calls, so its named values and
                // CurrentDocument are shared state.
                var context = GlobalDictionaries.GetContext(userId);
                var ds = context.Documents;

                var order = ds.New(OrderDefId);
                var app = ds.LoadById(appId);

            
                order["Application"] = appId;
                order["Date"] = date;
                order["Account"] = accountId;
                // The number is the org code followed by the registration number, e.g. "01" and
                // "123" give "01123".
                order["No"] = orgCode + regNo;
                // Execute2 reads Application, DateFrom, DateTo and CurrentDocument back from the
                // shared context. Setting them and running it under one lock keeps a concurrent
                // call by the same user from swapping them midway.
                lock (context)
                {
                    context["Application"] = app;
                    context.CurrentDocument = order;
                    context["DateFrom"] = dateFrom;
                    context["DateTo"] = dateTo;
                    Execute2(context);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the caller gets the same empty string
                // on success and on failure.
                GlobalDictionaries.WriteLog(ex);
            }
            finally
            {
                lock (GlobalDictionaries.Apps)
                    GlobalDictionaries.Apps.Remove(appId);
            }
            // The Delay setting must parse as an int and is read on each call. This wait happens
            // after the busy mark is cleared.
            System.Threading.Thread.Sleep(Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["Delay"]));
            return "";
        }

        #region CreatePostOrder (Apply)
        /// <summary>
        /// Reads the application and order from the context and makes sure a payment exists for
        /// each month of the period. It then attaches order payments, saves the order and moves it
        /// to a fixed state. The order date is OriginalDate when set, otherwise Date.
        /// </summary>
        public static void Execute2(Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContext context)
        {
            Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc app =
                context.Get<Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc>("Application");
            Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc order = context.CurrentDocument;
            DateTime date = (DateTime)(order["OriginalDate"] ?? order["Date"]);
            var orderDate = date.Day >= 20 ? date.AddMonths(1) : date;
            DateTime orderDateFrom = (DateTime)context["DateFrom"];
            DateTime orderDateTo = (DateTime)context["DateTo"];
            // The same list is passed to both steps and grows in CreateAppPayments, so
            // CreateOrderPayments sees the months just created or updated.
            var exsistsAppPayments = GetAllAppPayments(context, app, orderDateFrom, orderDateTo);
            CreateAppPayments(context, app, orderDateFrom, orderDateTo, exsistsAppPayments);
            CreateOrderPayments(context, app, order, date, orderDateFrom, orderDateTo, exsistsAppPayments);
            context.Documents.Save(order);
            context.Documents.SetDocState(order, new Guid("{5CD9E88D-671E-4A44-AD92-9F74DA3B47F7}"));
            context.CurrentDocument = order;
        }

        /// <summary>
        /// Runs a query over the application's Payments list that selects only ids, then loads each
        /// document by id. The date arguments do not filter the result.
        /// </summary>
        private static List<Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc> GetAllAppPayments(Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContext context,
            Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc app,
            DateTime orderDateFrom,
            DateTime orderDateTo)
        {
            var result = new List<Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc>();
            var query = new SqlQuery(app, "Payments", context.UserId, "payments", context.DataContext);
            query.AddAttribute("&Id");
            using (var reader = new SqlQueryReader(context.DataContext, query))
            {
                while (reader.Read())
                {
                    result.Add(context.Documents.LoadById(reader.GetGuid(0)));
                }
            }

            return result;
        }

        /// <summary>
        /// Walks months backwards from dateTo's month to the start month, which is AssignFrom or
        /// dateFrom if that is later. Each month reuses the payment already listed for that year
        /// and month, or creates one. Full months get PaymentSum rounded to 2 places, the dateTo
        /// month is prorated up to dateTo, and the start month is prorated from its start day.
        /// Example: a sum of 1000, start 10 March and dateTo 15 May 2020 give May 1000*15/31 =
        /// 483.87, April 1000, and March 1000*22/31 = 709.68.
        /// </summary>
        private static void CreateAppPayments(Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContext context,
            Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc app,
            DateTime dateFrom,
            DateTime dateTo,
            List<Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc> exsistsAppPayments)
        {
            decimal amount;

            var ds = context.Documents;
            // A missing PaymentSum counts as zero.
            amount = Math.Round((decimal?) app["PaymentSum"] ?? 0, 2);
            //назначенные суммы выплат
            DateTime assignFrom = (DateTime) app["AssignFrom"];
            if (assignFrom < dateFrom)
                assignFrom = dateFrom;
            int mFrom = assignFrom.Month;
            int yFrom = assignFrom.Year;

            var mTo = dateTo.Month;
            var yTo = dateTo.Year;

            // Months are compared as year*12 + month-1, so the loop crosses year ends. It does not
            // run when dateTo's month is earlier than the start month.
            while (yTo*12 + (mTo - 1) >= yFrom*12 + (mFrom - 1))
            {
                var payment = exsistsAppPayments.FirstOrDefault(x => (int) x["Year"] == yTo && (int) x["Month"] == mTo);
                var appPayment = payment ?? ds.New(AppPaymentDefId);
                appPayment["Month"] = mTo;
                appPayment["Year"] = yTo;
                appPayment["Canceled"] = false;
                // The dateTo month is checked first, so when the period starts and ends in one
                // month, only the end proration applies. A dateTo at or after the month's last day
                // pays the full sum.
                if (dateTo.Month == mTo && dateTo.Year == yTo)
                {
                    var date = new DateTime(yTo, mTo, 1).AddMonths(1).AddDays(-1);
                    appPayment["Amount"] = dateTo < date
                                               ? Math.Round(amount*dateTo.Day/DateTime.DaysInMonth(yTo, mTo),
                                                            2)
                                               : Math.Round(amount, 2);
                }
                else
                {
                    if (assignFrom.Month == mTo && assignFrom.Year == yTo)
                    {
                        if (assignFrom.Day > 1)
                        {
                            var date = new DateTime(yTo, mTo, 1);

                            // The share is the days from assignFrom to the first of the next month
                            // over the days in the month, e.g. 10 March gives 22/31.
                            decimal amountCoef = (decimal) (date.AddMonths(1) - assignFrom).TotalDays/
                                                 DateTime.DaysInMonth(yTo, mTo);
                            appPayment["Amount"] = Math.Round(amount*amountCoef, 2);
                        }
                        else
                            appPayment["Amount"] = Math.Round(amount, 2);
                    }
                    else
                        appPayment["Amount"] = Math.Round(amount, 2);
                }

                // Every processed month, reused or new, is saved with Canceled reset to false. It
                // is added to the application's Payments list and appended to the shared list.
                ds.Save(appPayment);
                ds.AddDocToList(appPayment.Id, app, "Payments");
                exsistsAppPayments.Add(appPayment);
                if (mTo > 1)
                    mTo--;
                else
                {
                    mTo = 12;
                    yTo--;
                }
            }
        }

        /// <summary>
        /// Creates one order payment per month, from orderDateFrom's month back to the capped end
        /// month, and sorts each into a section. Every month in that range must already have an
        /// application payment in the list, or an ApplicationException is thrown. Months before
        /// AssignFrom have one only if it existed before this call. The order then receives totals
        /// and date ranges per section.
        /// </summary>
        private static void CreateOrderPayments(Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContext context,
            Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc app,
            Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc order,
            DateTime orderDate,
            DateTime orderDateFrom,
            DateTime orderDateTo,
            List<Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc> exsistsAppPayments
            )
        {
            var ds = context.Documents;

            var firstFixPaymentDate = orderDate.Day >= 20 ? orderDate.AddMonths(1) : orderDate;
            //дата начала выплат
            DateTime orderDatePaymentFromDate = orderDateFrom;
            //дата конца будущих выплат, т.е. точка, до которой предыдущие выплаты идут в оплату
            var orderDatePaymentToDate = orderDateTo;
            // The end is capped at 31 December of the year after the first fix month. Example:
            // orderDate 25 December 2020 moves the first fix to January 2021, so the cap is 31
            // December 2022.
            var lastPaymentDate = new DateTime(firstFixPaymentDate.Year + 1, 12, 31);
            if (lastPaymentDate < orderDatePaymentToDate)
                orderDatePaymentToDate = lastPaymentDate;
            // These stay at MaxValue and MinValue when no month falls into the matching section.
            var minAmountPaymentDate = DateTime.MaxValue;
            var maxAmountPaymentDate = DateTime.MinValue;
            decimal orderAmount = 0;
            decimal origAmount = (decimal) app["PaymentSum"];
            var paymentType = (Guid) app["PaymentType"];

            var hasFirstFix = false;
            var hasSecondFix = false;
            var mFrom = orderDatePaymentFromDate.Month;
            var yFrom = orderDatePaymentFromDate.Year;
            var mTo = orderDatePaymentToDate.Month;
            var yTo = orderDatePaymentToDate.Year;
            // The walk goes backwards like CreateAppPayments, so the exception names the latest
            // month without a payment.
            while (yTo*12 + (mTo - 1) >= yFrom*12 + (mFrom - 1))
            {
                var bDate = new DateTime(yTo, mTo, 1);
                var eDate = new DateTime(yTo, mTo, DateTime.DaysInMonth(yTo, mTo));
                var fDate = new DateTime(yTo, mTo, 20);
                var appPayment = exsistsAppPayments.FirstOrDefault(x => (int) x["Year"] == yTo && (int) x["Month"] == mTo);
                if (appPayment == null)
                    throw new ApplicationException(string.Format("Выплата за {0:00}.{1} не найдена!", mTo, yTo));

                var orderPayment = ds.New(OrderPaymentDefId);
                orderPayment["Amount"] = appPayment["Amount"];
                orderPayment["Payment"] = appPayment.Id;
                // For the two one-time payment types, every month is summed into the first section
                // and dated in orderDate's own month, with no shift for the 20th.
                if (paymentType == OnChildBirthPaymentTypeId ||
                    paymentType == onetimePaymentForRehabilitatedTypeId)
                {
                    //выплаты единовременных ДенМ
                    orderAmount += Math.Round((decimal?) orderPayment["Amount"] ?? 0, 2);
                    orderPayment["Section"] = FirstSectionEnumId;
                    orderPayment["Year"] = orderDate.Year;
                    orderPayment["Month"] = orderDate.Month;
                    hasFirstFix = true;
                    if (maxAmountPaymentDate < eDate)
                        maxAmountPaymentDate = eDate;
                }
                else
                {
                    //основание
                    if (orderDate > fDate)
                    {
                        orderAmount += Math.Round((decimal?) orderPayment["Amount"] ?? 0, 2);
                        orderPayment["Section"] = FirstSectionEnumId;
                        orderPayment["Year"] = firstFixPaymentDate.Year;
                        orderPayment["Month"] = firstFixPaymentDate.Month;
                        hasFirstFix = true;
                        if (maxAmountPaymentDate < eDate)
                            maxAmountPaymentDate = eDate;
                    }
                    else
                    {
                        orderPayment["Section"] = SecondSectionEnumId;
                        orderPayment["Year"] = yTo;
                        orderPayment["Month"] = mTo;
                        hasSecondFix = true;
                        if (minAmountPaymentDate > bDate)
                            minAmountPaymentDate = bDate;
                    }
                }

                ds.Save(orderPayment);
                // Each order payment points to its application payment and joins the order's
                // OrderPayments list.
                ds.AddDocToList(orderPayment.Id, order, "OrderPayments");
                if (mTo > 1)
                    mTo--;
                else
                {
                    mTo = 12;
                    yTo--;
                }
            }

            // The first section runs from orderDateFrom to its last month end. If that range ends
            // before orderDate, ExpiryDate falls back to the end of orderDate's month, or of the
            // next month from the 20th on; e.g. 25 May 2020 gives 30 June 2020.
            if (hasFirstFix)
            {
                order["Amount1"] = orderAmount;
                order["DateFrom1"] = orderDatePaymentFromDate;
                order["DateTo1"] = maxAmountPaymentDate;
                order["DateFrom"] = orderDatePaymentFromDate;
                order["DateTo"] = maxAmountPaymentDate;
                order["ExpiryDate"] = (maxAmountPaymentDate < orderDate
                                           ? new DateTime(firstFixPaymentDate.Year,
                                                          orderDate.Day < 20 ? orderDate.Month : orderDate.AddMonths(1).Month,
                                                          DateTime.DaysInMonth(orderDate.Year,
                                                                               orderDate.Day < 20 ? orderDate.Month : orderDate.AddMonths(1).Month))
                                           : maxAmountPaymentDate);
            }
            else
                order["DateFrom"] = minAmountPaymentDate;

            // The second section overrides DateTo and ExpiryDate, so when both sections exist
            // these come from the capped end date. Amount2 is the unrounded monthly PaymentSum,
            // not a sum of months. With no months at all, DateFrom ends up as DateTime.MaxValue.
            if (hasSecondFix)
            {
                order["Amount2"] = origAmount;
                order["DateFrom2"] = minAmountPaymentDate;
                order["DateTo2"] = orderDatePaymentToDate;
                order["DateTo"] = orderDatePaymentToDate;
                order["ExpiryDate"] = (orderDatePaymentToDate < orderDate
                                           ? new DateTime(firstFixPaymentDate.Year,
                                                          orderDate.Day < 20 ? orderDate.Month : orderDate.AddMonths(1).Month,
                                                          DateTime.DaysInMonth(orderDate.Year,
                                                                               orderDate.Day < 20 ? orderDate.Month : orderDate.AddMonths(1).Month))
                                           : orderDatePaymentToDate);
            }
            else
                order["DateTo"] = orderDatePaymentToDate;
        }


        /// <summary>
        /// Queries the application's Payments list by year and month and reads only the first
        /// matching id. It returns null when nothing matches.
        /// </summary>
        private static Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc FindAppPaymentFor(
            Intersoft.CISSA.DataAccessLayer.Model.Workflow.WorkflowContext context,
            Intersoft.CISSA.DataAccessLayer.Model.Documents.Doc app,
            int year,
            int month)
        {
            var query = new SqlQuery(app, "Payments", context.UserId, "payments", context.DataContext);
            query.AddAttribute("&Id");
            query.AndCondition("Year", ConditionOperation.Equal, year, null);
            query.AndCondition("Month", ConditionOperation.Equal, month, null);
            var result = Guid.Empty;
            using (var reader = new SqlQueryReader(context.DataContext, query))
            {
                if (reader.Read())
                    result = reader.GetGuid(0);
            }
            return result != Guid.Empty ? context.Documents.LoadById(result) : null;
        }

        #endregion


        /// <summary>
        /// The check runs after the Delay wait, so the answer reflects the busy list at the end of
        /// the wait, not at the time of the call.
        /// </summary>
        public bool IsInHandling(Guid appId)
        {
            Thread.Sleep(Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["Delay"]));
            lock (GlobalDictionaries.Apps)
                return GlobalDictionaries.Apps.Any(x => x == appId);
        }

        /// <summary>
        /// Waits the configured Delay and returns with no other effect.
        /// </summary>
        public void TestMethod(string msg)
        {
            Thread.Sleep(Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["Delay"]));
            string a = "";
            if (a.Length == 0)
                a = "...";
        }
        public void TestMethod2(Guid msg)
        {
            Thread.Sleep(Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["Delay"]));
            string a = "";
            if (a.Length == 0)
                a = "...";
        }
     }
}
