// Stand-in for the data-access layer that the service calls (the namespaces under ...DataAccessLayer.Model).
// The real layer is outside code that can't be had here. This one keeps documents, their states and list
// memberships in one plain XML file, named by the appSettings key "DocumentStore"; see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Intersoft.CISSA.DataAccessLayer.Model.Context
{
    public class DataContext
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "int", typeof(int) }, { "decimal", typeof(decimal) }, { "DateTime", typeof(DateTime) },
            { "Guid", typeof(Guid) }, { "bool", typeof(bool) }, { "string", typeof(string) }
        };

        public DataContext()
        {
            StorePath = System.Configuration.ConfigurationManager.AppSettings["DocumentStore"];
        }

        public string StorePath { get; private set; }

        // Reads the store and hands it to read; one caller at a time, as for Change.
        public T Use<T>(Func<XElement, T> read)
        {
            lock (Sync)
                return read(Load());
        }

        // Reads the store, hands it to change, and writes it back; one caller at a time.
        public void Change(Action<XElement> change)
        {
            lock (Sync)
            {
                var store = Load();
                change(store);
                store.Save(StorePath);
            }
        }

        private XElement Load()
        {
            return System.IO.File.Exists(StorePath) ? XElement.Load(StorePath) : new XElement("Store");
        }

        public static object Parse(XElement attribute)
        {
            var type = Types[(string) attribute.Attribute("Type")];
            if (type == typeof(Guid))
                return new Guid(attribute.Value);
            if (type == typeof(DateTime))
                return DateTime.Parse(attribute.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(attribute.Value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static XElement Format(string name, object value)
        {
            return new XElement("Attribute", new XAttribute("Name", name),
                new XAttribute("Type", Types.First(t => t.Value == value.GetType()).Key),
                value is DateTime ? ((DateTime) value).ToString("o") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

namespace Intersoft.CISSA.DataAccessLayer.Model.Documents
{
    public class Doc
    {
        private readonly Dictionary<string, object> attributes = new Dictionary<string, object>();

        public Doc(Guid id, Guid defId)
        {
            Id = id;
            DefId = defId;
        }

        public Guid Id { get; private set; }
        public Guid DefId { get; private set; }
        public IEnumerable<string> AttributeNames { get { return attributes.Keys; } }

        public object this[string name]
        {
            get { return attributes.TryGetValue(name, out var value) ? value : null; }
            set { attributes[name] = value; }
        }
    }

    public class DocRepository
    {
        private readonly Context.DataContext dataContext;

        public DocRepository(Context.DataContext dataContext)
        {
            this.dataContext = dataContext;
        }

        public Doc New(Guid defId)
        {
            return new Doc(Guid.NewGuid(), defId);
        }

        public Doc LoadById(Guid id)
        {
            return dataContext.Use(store =>
            {
                var element = Find(store, id);
                if (element == null)
                    throw new ApplicationException(string.Format("Document {0} not found", id));
                return Read(element);
            });
        }

        public void Save(Doc doc)
        {
            dataContext.Change(store =>
            {
                var element = Find(store, doc.Id);
                if (element == null)
                    store.Add(element = new XElement("Document", new XAttribute("Id", doc.Id), new XAttribute("DefId", doc.DefId)));
                element.Elements("Attribute").Remove();
                element.Add(doc.AttributeNames.Where(n => doc[n] != null).Select(n => Context.DataContext.Format(n, doc[n])));
            });
        }

        public void SetDocState(Doc doc, Guid stateTypeId)
        {
            dataContext.Change(store => Find(store, doc.Id).SetAttributeValue("State", stateTypeId));
        }

        public void AddDocToList(Guid docId, Doc owner, string listName)
        {
            dataContext.Change(store =>
            {
                if (!InList(store, owner.Id, listName).Contains(docId))
                    store.Add(new XElement("ListItem", new XAttribute("Owner", owner.Id), new XAttribute("List", listName), new XAttribute("Doc", docId)));
            });
        }

        public static XElement Find(XElement store, Guid id)
        {
            return store.Elements("Document").FirstOrDefault(d => (Guid) d.Attribute("Id") == id);
        }

        public static IEnumerable<Guid> InList(XElement store, Guid ownerId, string listName)
        {
            return store.Elements("ListItem")
                .Where(i => (Guid) i.Attribute("Owner") == ownerId && (string) i.Attribute("List") == listName)
                .Select(i => (Guid) i.Attribute("Doc")).ToList();
        }

        public static Doc Read(XElement element)
        {
            var doc = new Doc((Guid) element.Attribute("Id"), (Guid) element.Attribute("DefId"));
            foreach (var attribute in element.Elements("Attribute"))
                doc[(string) attribute.Attribute("Name")] = Context.DataContext.Parse(attribute);
            return doc;
        }
    }
}

namespace Intersoft.CISSA.DataAccessLayer.Model.Workflow
{
    public class WorkflowContextData
    {
        public WorkflowContextData(Guid processId, Guid userId)
        {
            UserId = userId;
        }

        public Guid UserId { get; private set; }
    }

    public class WorkflowContext
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public WorkflowContext(WorkflowContextData data, Context.DataContext dataContext)
        {
            UserId = data.UserId;
            DataContext = dataContext;
            Documents = new Documents.DocRepository(dataContext);
        }

        public Guid UserId { get; private set; }
        public Context.DataContext DataContext { get; private set; }
        public Documents.DocRepository Documents { get; private set; }
        public Documents.Doc CurrentDocument { get; set; }

        public object this[string name]
        {
            get { return values.TryGetValue(name, out var value) ? value : null; }
            set { values[name] = value; }
        }

        public T Get<T>(string name)
        {
            return (T) this[name];
        }
    }
}

namespace Intersoft.CISSA.DataAccessLayer.Model.Query
{
    public enum ConditionOperation
    {
        Equal
    }
}

namespace Intersoft.CISSA.DataAccessLayer.Model.Query.Sql
{
    public class SqlQuery
    {
        public SqlQuery(Documents.Doc source, string listName, Guid userId, string alias, Context.DataContext dataContext)
        {
            SourceId = source.Id;
            ListName = listName;
        }

        public Guid SourceId { get; private set; }
        public string ListName { get; private set; }
        public List<string> Attributes { get; } = new List<string>();
        public List<Func<Documents.Doc, bool>> Conditions { get; } = new List<Func<Documents.Doc, bool>>();

        public void AddAttribute(string name)
        {
            Attributes.Add(name);
        }

        public void AndCondition(string name, ConditionOperation operation, object value, object parameter)
        {
            Conditions.Add(doc => Equals(doc[name], value));
        }
    }

    public class SqlQueryReader : IDisposable
    {
        private readonly List<object[]> rows;
        private int index = -1;

        public SqlQueryReader(Context.DataContext dataContext, SqlQuery query)
        {
            rows = dataContext.Use(store => Documents.DocRepository.InList(store, query.SourceId, query.ListName)
                .Select(id => Documents.DocRepository.Find(store, id)).Where(e => e != null)
                .Select(Documents.DocRepository.Read).Where(doc => query.Conditions.All(c => c(doc)))
                .Select(doc => query.Attributes.Select(a => a == "&Id" ? doc.Id : doc[a]).ToArray()).ToList());
        }

        public bool Read()
        {
            return ++index < rows.Count;
        }

        public Guid GetGuid(int column)
        {
            return (Guid) rows[index][column];
        }

        public void Dispose()
        {
        }
    }
}
