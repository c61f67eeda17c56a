// Part of the Taobao platform stand-in (see PlatformServer.cs): the REST methods, answered from the
// data file and the request's parameters.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;

namespace TaobaoPlatform
{
    internal class Api
    {
        private readonly XElement data;
        private readonly NameValueCollection query;
        /// <summary>The account the request's sip_sessionid is bound to; null without a session.</summary>
        private readonly string account;

        public Api(XElement data, NameValueCollection query, string account)
        {
            this.data = data;
            this.query = query;
            this.account = account;
        }

        public XElement Call(string method)
        {
            switch (method)
            {
                case "taobao.shop.get":
                    return Rsp("shop", data.Elements("shop").Where(s => Is(s, "nick", Required("nick"))));
                case "taobao.sellercats.list.get":
                    return Rsp("seller_cat", data.Elements("seller_cat").Where(s => Is(s, "nick", Required("nick"))));
                case "taobao.itemcats.get.v2":
                    Session();
                    return Rsp("item_cat", data.Elements("item_cat").Where(c => Is(c, "parent_cid", Required("parent_cid"))));
                case "taobao.itemprops.get.v2":
                case "taobao.itemprops.get":
                    Session();
                    return Rsp("item_prop", data.Elements("item_prop").Where(p => Is(p, "cid", Required("cid"))));
                case "taobao.itempropvalues.get":
                    Session();
                    string pvs = query["pvs"];
                    HashSet<string> wanted = pvs == null ? null : new HashSet<string>(pvs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    return Rsp("prop_value", data.Elements("prop_value").Where(v => (query["cid"] == null || Is(v, "cid", query["cid"]))
                        && (wanted == null || wanted.Contains((string)v.Attribute("pid") + ":" + (string)v.Attribute("vid")))));
                default:
                    throw new ApiException("1003", "Invalid method: " + method);
            }
        }

        private static bool Is(XElement e, string attribute, string value)
        {
            return string.Equals((string)e.Attribute(attribute), value, StringComparison.Ordinal);
        }

        private string Required(string name)
        {
            string value = query[name];
            if (string.IsNullOrEmpty(value)) throw new ApiException("40", "Missing required arguments: " + name);
            return value;
        }

        private string Session()
        {
            if (account == null) throw new ApiException("27", "Invalid session: sip_sessionid is required");
            return account;
        }

        /// <summary>rsp with one element a row, holding the fields asked for (all, without fields) that the row has.</summary>
        private XElement Rsp(string name, IEnumerable<XElement> rows)
        {
            return new XElement("rsp", rows.Select(r => Row(name, r)));
        }

        private XElement Row(string name, XElement row)
        {
            string fields = query["fields"];
            IEnumerable<string> names = fields == null
                ? row.Attributes().Select(a => a.Name.LocalName).Where(n => n.IndexOf('.') < 0)
                : fields.Split(',').Select(f => f.Trim());
            XElement e = new XElement(name);
            foreach (string field in names)
            {
                XAttribute value = row.Attribute(field);
                if (value != null)
                    e.Add(new XElement(field, value.Value));
                // Attributes named field.part are the parts of a nested field, such as location.state.
                List<XAttribute> parts = row.Attributes().Where(a => a.Name.LocalName.StartsWith(field + ".")).ToList();
                if (parts.Count > 0)
                    e.Add(new XElement(field, parts.Select(a => new XElement(a.Name.LocalName.Substring(field.Length + 1), a.Value))));
            }
            foreach (XElement child in row.Elements())
                e.Add(new XElement(child));
            return e;
        }
    }
}
