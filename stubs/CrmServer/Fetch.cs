// FetchXML evaluation of the CRM stand-in: entity, attribute/all-attributes, filter (and/or) with the
// conditions eq and eq-userid, link-entity chains (alias, from/to, inner/outer) and order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;

namespace CrmServer
{
    public static class Fetch
    {
        /// <summary>
        /// The fetch's count, page and paging-cookie attributes are not read, so every match comes
        /// back in one collection; CRM instead limits each result to a page and returns a paging
        /// cookie for the rest.
        /// </summary>
        public static EntityCollection Evaluate(XElement fetch, List<Record> records, Guid userId)
        {
            var entityElement = Child(fetch, "entity").Single();
            var name = (string)entityElement.Attribute("name");
            var matches = records.Where(r => r.LogicalName == name && Matches(entityElement, r, userId));
            foreach (var order in Child(entityElement, "order").Reverse())
            {
                var attribute = (string)order.Attribute("attribute");
                var descending = (string)order.Attribute("descending");
                matches = descending == "1" || descending == "true"
                    ? matches.OrderByDescending(r => SortKey(r.Get(attribute)), StringComparer.OrdinalIgnoreCase)
                    : matches.OrderBy(r => SortKey(r.Get(attribute)), StringComparer.OrdinalIgnoreCase);
            }
            var result = new EntityCollection { EntityName = name };
            foreach (var record in matches.ToList())
            {
                var entity = new Entity(name, record.Id);
                Select(entityElement, record, (attribute, value) => entity[attribute] = value);
                if (Link(entityElement, record, entity, records, userId))
                {
                    result.Entities.Add(entity);
                }
            }
            return result;
        }

        private static bool Link(XElement parentElement, Record parent, Entity entity, List<Record> records, Guid userId)
        {
            foreach (var link in Child(parentElement, "link-entity"))
            {
                var name = (string)link.Attribute("name");
                var from = (string)link.Attribute("from") ?? name + "id";
                var to = (string)link.Attribute("to") ?? parent.LogicalName + "id";
                var alias = (string)link.Attribute("alias") ?? name;
                var key = Key(parent.Get(to));
                // Only the first matching linked record is taken, so a one-to-many link gives one
                // row per parent record here, where CRM's FetchXML gives one row for each linked
                // record.
                var linked = records.FirstOrDefault(r => r.LogicalName == name && key != null
                    && string.Equals(Key(r.Get(from)), key, StringComparison.OrdinalIgnoreCase) && Matches(link, r, userId));
                if (linked == null)
                {
                    if ((string)link.Attribute("link-type") == "outer") continue;
                    return false;
                }
                Select(link, linked, (attribute, value) => entity[alias + "." + attribute] = new AliasedValue(name, attribute, value));
                if (!Link(link, linked, entity, records, userId)) return false;
            }
            return true;
        }

        private static void Select(XElement element, Record record, Action<string, object> add)
        {
            var names = Child(element, "all-attributes").Any()
                ? record.Attributes.Keys.Where(k => k != "password").Concat(new[] { record.LogicalName + "id" })
                : Child(element, "attribute").Select(a => (string)a.Attribute("name"));
            foreach (var attribute in names)
            {
                var value = record.Get(attribute);
                if (value != null) add(attribute, value);
            }
        }

        private static bool Matches(XElement element, Record record, Guid userId)
        {
            return Child(element, "filter").All(f => Filter(f, record, userId));
        }

        private static bool Filter(XElement filter, Record record, Guid userId)
        {
            var results = Child(filter, "condition").Select(c => Condition(c, record, userId))
                .Concat(Child(filter, "filter").Select(f => Filter(f, record, userId))).ToList();
            return (string)filter.Attribute("type") == "or" ? results.Any(b => b) : results.All(b => b);
        }

        private static bool Condition(XElement condition, Record record, Guid userId)
        {
            var actual = Key(record.Get((string)condition.Attribute("attribute")));
            switch ((string)condition.Attribute("operator"))
            {
                case "eq":
                    var expected = (string)condition.Attribute("value") ?? condition.Value;
                    return string.Equals(actual, expected.Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
                case "eq-userid":
                    return string.Equals(actual, userId.ToString(), StringComparison.OrdinalIgnoreCase);
                // Any operator but eq and eq-userid throws in this stub, while CRM also evaluates
                // others such as ne, like, in and null.
                default:
                    throw new NotSupportedException("Nicht unterstützter Operator: " + (string)condition.Attribute("operator"));
            }
        }

        private static string Key(object value)
        {
            var reference = value as EntityReference;
            if (reference != null) return reference.Id.ToString();
            var option = value as OptionSetValue;
            if (option != null) return option.Value.ToString();
            return value == null ? null : value.ToString();
        }

        private static string SortKey(object value)
        {
            var option = value as OptionSetValue;
            if (option != null) value = option.Value;
            return value is int ? ((int)value + 2147483648L).ToString("D10") : Key(value);
        }

        private static IEnumerable<XElement> Child(XElement element, string localName)
        {
            return element.Elements().Where(e => e.Name.LocalName == localName);
        }
    }
}
