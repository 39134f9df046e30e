// Stand-in for the SharePoint server object model (Microsoft.SharePoint), which needs a
// SharePoint farm that can't be had here. It replaces the SharePoint server by one site read
// from the XML file that the environment variable SHAREPOINT_DATA names (stubs/site.xml is a
// sample): a <site url> of <user id email> and <list name form> elements, each list holding
// <item> elements whose attributes are the item's fields. It holds only what reminder calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum PAGETYPE
    {
        PAGE_DISPLAYFORM
    }

    public class SPSite
    {
        private readonly XElement site;

        public SPSite(string url)
        {
            string path = Environment.GetEnvironmentVariable("SHAREPOINT_DATA");
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("SHAREPOINT_DATA names no site file.");
            site = XDocument.Load(path).Root;
            if (!string.Equals(url.TrimEnd('/'), ((string)site.Attribute("url")).TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                throw new FileNotFoundException("The Web application at " + url + " could not be found.");
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(site);
        }
    }

    public class SPWeb
    {
        internal SPWeb(XElement site)
        {
            Url = ((string)site.Attribute("url")).TrimEnd('/');
            Lists = new SPListCollection(site, Url);
            SiteUsers = new SPUserCollection(site);
        }

        public string Url { get; }

        public SPListCollection Lists { get; }

        public SPUserCollection SiteUsers { get; }
    }

    public class SPListCollection
    {
        private readonly XElement site;
        private readonly string url;

        internal SPListCollection(XElement site, string url)
        {
            this.site = site;
            this.url = url;
        }

        public SPList this[string title]
        {
            get
            {
                XElement list = site.Elements("list").FirstOrDefault(l => (string)l.Attribute("name") == title);
                if (list == null)
                    throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + url + "'.");
                return new SPList(list);
            }
        }
    }

    public class SPList
    {
        private readonly XElement list;

        internal SPList(XElement list)
        {
            this.list = list;
            Forms = new Dictionary<PAGETYPE, SPForm> { { PAGETYPE.PAGE_DISPLAYFORM, new SPForm((string)list.Attribute("form")) } };
        }

        public Dictionary<PAGETYPE, SPForm> Forms { get; }

        // Returns, in file order, the items for which the CAML query's <Where> holds.
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement condition = XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where").Elements().Single();
            SPListItemCollection items = new SPListItemCollection();
            foreach (XElement item in list.Elements("item"))
                if (Holds(condition, item))
                    items.Add(new SPListItem(item));
            return items;
        }

        // Compares on the field's text, as the item holds it.
        private static bool Holds(XElement condition, XElement item)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    return condition.Elements().All(c => Holds(c, item));
                case "Neq":
                    string field = (string)condition.Element("FieldRef").Attribute("Name");
                    return (string)item.Attribute(field) != condition.Element("Value").Value;
                default:
                    throw new NotSupportedException("This stand-in does not evaluate <" + condition.Name + ">.");
            }
        }
    }

    public class SPForm
    {
        internal SPForm(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public class SPListItemCollection : List<SPListItem>
    {
    }

    public class SPListItem
    {
        private readonly XElement item;

        internal SPListItem(XElement item)
        {
            this.item = item;
        }

        public int ID => (int)item.Attribute("ID");

        public string Name => (string)item.Attribute("Name");

        // Modified comes back as a DateTime, every other field as its text, a missing one as null.
        public object this[string field]
        {
            get
            {
                XAttribute value = item.Attribute(field);
                if ((value != null) && (field == "Modified"))
                    return DateTime.Parse(value.Value, CultureInfo.InvariantCulture);
                return value?.Value;
            }
        }
    }

    public class SPUserCollection
    {
        private readonly XElement site;

        internal SPUserCollection(XElement site)
        {
            this.site = site;
        }

        public SPUser GetByID(int id)
        {
            XElement user = site.Elements("user").FirstOrDefault(u => (int)u.Attribute("id") == id);
            if (user == null)
                throw new ArgumentException("User with id " + id + " cannot be found.");
            return new SPUser((string)user.Attribute("email"));
        }
    }

    public class SPUser
    {
        internal SPUser(string email)
        {
            Email = email;
        }

        public string Email { get; }
    }
}
