/*
 * Exercises Service end to end against one XML document store shared by all tests, with Service
 * hosted in this process. Open deletes the configured store file, hosts Service, and hands back
 * the WCF channel kept in Client. Process-wide state such as GlobalDictionaries.Apps is therefore
 * shared with the running service. Helpers seed applications straight into the store through
 * DocRepository, call CreatePostOrder through the channel, and read back orders, list members and
 * the log length. Each test makes its own application ids, so documents left in the shared store
 * by other tests don't show up in its queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersoft.CISSA.DataAccessLayer.Model.Context;
using Intersoft.CISSA.DataAccessLayer.Model.Documents;
using Xunit;

namespace AsyncHandlerService.Tests
{
    public class ServiceTests
    {
        private const string Log = "c://CissaFiles//AsyncHandlerService.log";
        private static readonly Guid FirstSection = new Guid("{2A273790-9091-4DBD-A712-12D46578196C}");
        private static readonly Guid SecondSection = new Guid("{0B6C58B1-A6F1-4455-8092-9B8583ADA295}");
        private static readonly Guid OtherPaymentType = Guid.NewGuid();
        /// <summary>
        /// Channel to the in-process host that Open starts; that host is never closed, so it serves
        /// for the whole test run.
        /// </summary>
        private static readonly IService Client = Open();

        /// <summary>
        /// Removes the configured store file so the run begins without documents, then serves
        /// Service over BasicHttpBinding and returns a client channel built for the same binding
        /// and address.
        /// </summary>
        private static IService Open()
        {
            System.IO.Directory.CreateDirectory("c://CissaFiles");
            System.IO.File.Delete(System.Configuration.ConfigurationManager.AppSettings["DocumentStore"]);
            var address = new Uri("http://localhost:8734/AsyncHandlerService/");
            var host = new System.ServiceModel.ServiceHost(typeof(Service), address);
            host.AddServiceEndpoint(typeof(IService), new System.ServiceModel.BasicHttpBinding(), "");
            host.Open();
            return new System.ServiceModel.ChannelFactory<IService>(new System.ServiceModel.BasicHttpBinding(), address.ToString()).CreateChannel();
        }

        /// <summary>
        /// Saves an application with a fixed PaymentSum of 3000, the given assignment date and
        /// payment type, and a fresh random DefId, and returns its id for CreatePostOrder.
        /// </summary>
        private static Guid AddApplication(DateTime assignFrom, Guid paymentType)
        {
            var documents = new DocRepository(new DataContext());
            var app = documents.New(Guid.NewGuid());
            app["PaymentSum"] = 3000m;
            app["AssignFrom"] = assignFrom;
            app["PaymentType"] = paymentType;
            documents.Save(app);
            return app.Id;
        }

        /// <summary>
        /// Sends an empty user id, a fixed number and a fixed prefix; the first test expects the
        /// number and prefix joined into the order's No as ORG-0042.
        /// </summary>
        private static string CreatePostOrder(Guid appId, DateTime dateFrom, DateTime dateTo, DateTime date)
        {
            return Client.CreatePostOrder(Guid.Empty, appId, dateFrom, dateTo, date, Guid.Empty, "0042", "ORG-");
        }

        /// <summary>
        /// Orders are found by scanning every stored document for an Application attribute equal to
        /// appId.
        /// </summary>
        private static List<Doc> Orders(Guid appId)
        {
            return new DataContext().Use(store => store.Elements("Document").Select(DocRepository.Read).Where(d => Equals(d["Application"], appId)).ToList());
        }

        /// <summary>
        /// Members of the owner's named list, sorted by Amount so assertions can compare them in a
        /// fixed order whatever order they were added in.
        /// </summary>
        private static List<Doc> List(Guid ownerId, string listName)
        {
            return new DataContext().Use(store => DocRepository.InList(store, ownerId, listName).Select(id => DocRepository.Read(DocRepository.Find(store, id)))
                .OrderBy(d => d["Amount"]).ToList());
        }

        private static long LogLength()
        {
            // Zero when the log doesn't exist yet, so a first logged error still counts as growth.
            return System.IO.File.Exists(Log) ? new System.IO.FileInfo(Log).Length : 0;
        }

        [Fact]
        public void CreatePostOrderSavesTheOrderWithItsPayments()
        {
            var appId = AddApplication(new DateTime(2026, 1, 15), OtherPaymentType);

            // An empty result is expected here, and ErrorsAreLoggedAndSaveNoOrder expects the same
            // on failure, so only the stored documents show whether the call worked.
            Assert.Equal("", CreatePostOrder(appId, new DateTime(2026, 1, 1), new DateTime(2026, 3, 31), new DateTime(2026, 2, 10)));

            var order = Orders(appId).Single();
            Assert.Equal("ORG-0042", order["No"]);
            Assert.Equal("5cd9e88d-671e-4a44-ad92-9f74da3b47f7", new DataContext().Use(store => (string) DocRepository.Find(store, order.Id).Attribute("State")));
            // One payment per month of the period, and the first is prorated from the assignment
            // date: 17 days from the 15th through the end of a 31-day month give 3000 × 17 / 31 =
            // 1645.16.
            Assert.Equal(new object[] { 1645.16m, 3000m, 3000m }, List(appId, "Payments").Select(p => p["Amount"]));
            var orderPayments = List(order.Id, "OrderPayments");
            // Sorted by amount, the prorated payment comes first and is the only one expected in
            // FirstSection.
            Assert.Equal(new object[] { FirstSection, SecondSection, SecondSection }, orderPayments.Select(p => p["Section"]));
            Assert.Equal(1645.16m, order["Amount1"]);
            Assert.Equal(3000m, order["Amount2"]);
            // DateTo1 and DateFrom2 are expected to split the order at the end of the first month.
            Assert.Equal(new DateTime(2026, 1, 31), order["DateTo1"]);
            Assert.Equal(new DateTime(2026, 2, 1), order["DateFrom2"]);
            Assert.Equal(new DateTime(2026, 3, 31), order["ExpiryDate"]);
        }

        [Fact]
        public void IsInHandlingTellsWhetherTheApplicationIsBeingHandled()
        {
            var appId = Guid.NewGuid();
            // Apps is a process-wide set, which the service can see because it is hosted in this
            // same process.
            GlobalDictionaries.Apps.Add(appId);
            Assert.True(Client.IsInHandling(appId));
            GlobalDictionaries.Apps.Remove(appId);
            Assert.False(Client.IsInHandling(appId));
        }

        [Fact]
        public void TestMethodsAnswerAfterTheDelay()
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Client.TestMethod("ping");
            Client.TestMethod2(Guid.NewGuid());
            // The two calls together must take at least 100 ms.
            Assert.True(watch.ElapsedMilliseconds >= 100);
        }

        [Fact]
        public void LastMonthIsProrated()
        {
            var appId = AddApplication(new DateTime(2026, 4, 1), OtherPaymentType);
            CreatePostOrder(appId, new DateTime(2026, 4, 1), new DateTime(2026, 5, 15), new DateTime(2026, 4, 10));
            // The period ends mid-month here, so the last payment is cut to 15 days of a 31-day
            // month: 3000 × 15 / 31 = 1451.61.
            Assert.Equal(new object[] { 1451.61m, 3000m }, List(appId, "Payments").Select(p => p["Amount"]));
        }

        [Theory]
        [InlineData("{43F0ED4A-EFF2-425D-8564-683551BA8F82}")]
        [InlineData("{034D9A01-2B4A-481C-B7FD-A3255C27400C}")]
        public void OneTimePaymentsGoToTheFirstSection(string paymentType)
        {
            var appId = AddApplication(new DateTime(2026, 4, 1), new Guid(paymentType));
            CreatePostOrder(appId, new DateTime(2026, 4, 1), new DateTime(2026, 5, 31), new DateTime(2026, 4, 10));
            var order = Orders(appId).Single();
            // For either payment type given to this theory, every order payment lands in
            // FirstSection, and Amount1 holds both months: 2 × 3000 = 6000.
            Assert.All(List(order.Id, "OrderPayments"), p => Assert.Equal(FirstSection, p["Section"]));
            Assert.Equal(6000m, order["Amount1"]);
        }

        [Fact]
        public void ExistingPaymentsAreReused()
        {
            var appId = AddApplication(new DateTime(2026, 4, 1), OtherPaymentType);
            CreatePostOrder(appId, new DateTime(2026, 4, 1), new DateTime(2026, 5, 31), new DateTime(2026, 4, 10));
            var payments = List(appId, "Payments").Select(p => p.Id).ToList();
            // A second order over the same period must reuse the existing payment ids rather than
            // add new payments, yet still be saved as a separate order.
            CreatePostOrder(appId, new DateTime(2026, 4, 1), new DateTime(2026, 5, 31), new DateTime(2026, 4, 10));
            Assert.Equal(payments, List(appId, "Payments").Select(p => p.Id));
            Assert.Equal(2, Orders(appId).Count);
        }

        [Fact]
        public void ExpiryOfALateDecemberOrderFallsInTheNextYear()
        {
            var appId = AddApplication(new DateTime(2026, 10, 1), OtherPaymentType);
            CreatePostOrder(appId, new DateTime(2026, 10, 1), new DateTime(2026, 11, 30), new DateTime(2026, 12, 25));
            // The expected expiry is the end of the month after the order's date, which here falls
            // in the next year and after the period end.
            Assert.Equal(new DateTime(2027, 1, 31), Orders(appId).Single()["ExpiryDate"]);
        }

        [Fact]
        public void ConcurrentCallsOfOneUserEachSaveTheirOrder()
        {
            // Ten rounds, each with a new user, give overlapping calls from one user several
            // chances to interfere.
            for (var round = 0; round < 10; round++)
            {
                var userId = Guid.NewGuid();
                var apps = new[] { AddApplication(new DateTime(2026, 4, 1), OtherPaymentType), AddApplication(new DateTime(2026, 4, 1), OtherPaymentType),
                    Guid.NewGuid(), Guid.NewGuid() };
                // The barrier releases all four calls together; LongRunning gives each task its
                // own thread, so all four can wait at SignalAndWait at the same time.
                var barrier = new System.Threading.Barrier(apps.Length);
                var calls = apps.Select(appId => System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    barrier.SignalAndWait();
                    // Each task calls a new Service instance directly instead of going through the
                    // channel.
                    return new Service().CreatePostOrder(userId, appId, new DateTime(2026, 4, 1), new DateTime(2026, 5, 31), new DateTime(2026, 4, 10), Guid.Empty, "0042", "ORG-");
                }, System.Threading.Tasks.TaskCreationOptions.LongRunning)).ToList();
                // The two random ids name no stored application, yet their calls must still return
                // an empty string, while each real application must get exactly one order.
                Assert.All(calls, call => Assert.Equal("", call.Result));
                Assert.Single(Orders(apps[0]));
                Assert.Single(Orders(apps[1]));
            }
        }

        [Fact]
        public void ErrorsAreLoggedAndSaveNoOrder()
        {
            var length = LogLength();
            // An unknown application id still gives an empty result, but the log must grow.
            Assert.Equal("", CreatePostOrder(Guid.NewGuid(), new DateTime(2026, 1, 1), new DateTime(2026, 3, 31), new DateTime(2026, 2, 10)));
            Assert.True(LogLength() > length);
            length = LogLength();
            // This application's assignment date falls after the period start; the call must save
            // no order for it and must write to the log.
            var appId = AddApplication(new DateTime(2026, 2, 1), OtherPaymentType);
            Assert.Equal("", CreatePostOrder(appId, new DateTime(2026, 1, 1), new DateTime(2026, 3, 31), new DateTime(2026, 2, 10)));
            Assert.Empty(Orders(appId));
            Assert.True(LogLength() > length);
        }
    }
}
