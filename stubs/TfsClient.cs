// Stand-in for the Team Foundation Server client library (Microsoft.TeamFoundation.Client and
// Microsoft.TeamFoundation.WorkItemTracking.Client) and for the server. No registry here serves
// that library and no server can be had, so the collection is read from a local XML file instead.
// It holds only the members that src/Program.cs calls.
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.Client
{
    public class TfsTeamProjectCollection
    {
        private readonly Uri collection;

        // The Uri names the collection's XML file. The second argument means nothing for a local
        // file and is not used.
        public TfsTeamProjectCollection(Uri collection, bool option)
        {
            this.collection = collection;
        }

        public T GetService<T>() where T : class
        {
            return new WorkItemStore(XDocument.Load(collection.LocalPath)) as T;
        }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public enum CoreField
    {
        ChangedDate,
        ChangedBy
    }

    public class WorkItemStore
    {
        private readonly List<WorkItem> workItems;

        internal WorkItemStore(XDocument collection)
        {
            workItems = collection.Root.Elements("workItem").Select(e => new WorkItem(e)).ToList();
        }

        // Keeps the items whose last revision is dated at or after the first date quoted in the
        // query and before the second, ordered by that date.
        public List<WorkItem> Query(string wiql)
        {
            var dates = Regex.Matches(wiql, "'([^']*)'").Select(m => DateTime.Parse(m.Groups[1].Value)).ToList();
            return workItems
                .Where(w => w.ChangedDate >= dates[0] && w.ChangedDate < dates[1])
                .OrderBy(w => w.ChangedDate)
                .ToList();
        }
    }

    public class WorkItem
    {
        internal WorkItem(XElement workItem)
        {
            Id = (int)workItem.Attribute("id");
            Revisions = new List<Revision>();
            var values = new Dictionary<string, object>();
            foreach (var revision in workItem.Elements("revision"))
            {
                // A field that this revision does not set keeps its value from the one before.
                var previous = new Dictionary<string, object>(values);
                foreach (var field in revision.Elements("field"))
                {
                    values[(string)field.Attribute("name")] = field.Value;
                }
                var fields = new FieldCollection();
                fields.AddRange(values.Select(v => new Field(v.Key, v.Value, previous.GetValueOrDefault(v.Key))));
                Revisions.Add(new Revision(fields));
            }
        }

        public int Id { get; private set; }
        public List<Revision> Revisions { get; private set; }

        public string Title
        {
            get { return (string)Revisions.Last().Fields.Find(f => f.Name == "Title")?.Value; }
        }

        internal DateTime ChangedDate
        {
            get { return DateTime.Parse((string)Revisions.Last().Fields[CoreField.ChangedDate].Value, CultureInfo.InvariantCulture); }
        }

        // Title is required.
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Title);
        }
    }

    public class Revision
    {
        internal Revision(FieldCollection fields)
        {
            Fields = fields;
        }

        public FieldCollection Fields { get; private set; }
    }

    public class FieldCollection : List<Field>
    {
        public Field this[CoreField field]
        {
            get { return Find(f => f.Name == (field == CoreField.ChangedDate ? "Changed Date" : "Changed By")); }
        }
    }

    public class Field
    {
        internal Field(string name, object value, object originalValue)
        {
            Name = name;
            Value = value;
            OriginalValue = originalValue;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
        // The value in the previous revision; null in the first.
        public object OriginalValue { get; private set; }
    }
}
