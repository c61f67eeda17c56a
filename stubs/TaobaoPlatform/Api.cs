// Part of the Taobao platform stand-in (see PlatformServer.cs): the REST methods, answered from the
// data file and the request's parameters.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;

namespace TaobaoPlatform
{
    /// <summary>
    /// Answers REST methods from an in-memory XML data element and the request's query parameters,
    /// not from the real platform's store. Call dispatches on the method name to a reader or writer
    /// of item, sku and trade elements, then builds an rsp element whose rows Row shapes by the
    /// fields parameter. Writes from item.add, item.update, the listing calls and sku.add change
    /// the data element in place. Failures are thrown as ApiException with a code and message, not
    /// returned as values.
    /// </summary>
    internal class Api
    {
        private readonly XElement data;
        private readonly NameValueCollection query;
        /// <summary>The account the request's sip_sessionid is bound to; null without a session.</summary>
        private readonly string account;
        /// <summary>The picture part of an item.add or item.update POST; null without one.</summary>
        private readonly byte[] image;

        public Api(XElement data, NameValueCollection query, byte[] image, string account)
        {
            this.data = data;
            this.query = query;
            this.image = image;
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
                case "taobao.items.onsale.get":
                    return Items("onsale");
                case "taobao.items.instock.get":
                    return Items("instock");
                case "taobao.item.get":
                    Session();
                    return Rsp("item", new[] { Item(Required("iid"), query["nick"]) });
                case "taobao.item.add":
                    return ItemAdd();
                case "taobao.item.update":
                    return ItemUpdate();
                case "taobao.item.update.listing":
                    return Listing(true);
                case "taobao.item.update.delisting":
                    return Listing(false);
                case "taobao.item.sku.add":
                    return SkuAdd();
                case "taobao.item.sku.get":
                    return SkuGet();
                case "taobao.trades.sold.get":
                    return TradesSold();
                case "taobao.trade.get":
                    return Rsp("trade", new[] { Trade(data, Required("tid"), Session()) });
                // Any method not in this switch, including ones the real platform offers, gets
                // error 1003 from this stub.
                default:
                    throw new ApiException("1003", "Invalid method: " + method);
            }
        }

        private static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>The seller's items in one state, whose title holds q where one is named, paged by page_no and page_size, with totalResults.</summary>
        private XElement Items(string approveStatus)
        {
            string account = Session();
            string seller = query["nicks"] ?? account;
            string q = query["q"] ?? "";
            List<XElement> items = data.Elements("item").Where(i => Is(i, "nick", seller) && Is(i, "approve_status", approveStatus) && ((string)i.Attribute("title") ?? "").Contains(q))
                .OrderBy(i => (long)i.Attribute("iid")).ToList();
            return Paged("item", items);
        }

        /// <summary>The page of rows that page_no and page_size ask for, after totalResults.</summary>
        private XElement Paged(string name, List<XElement> rows)
        {
            int pageNo = Math.Max(int.Parse(query["page_no"] ?? "1"), 1);
            int pageSize = Math.Max(int.Parse(query["page_size"] ?? "40"), 1);
            XElement rsp = Rsp(name, rows.Skip((pageNo - 1) * pageSize).Take(pageSize));
            rsp.AddFirst(new XElement("totalResults", rows.Count));
            return rsp;
        }

        /// <summary>The item iid; of the seller nick where one is named.</summary>
        private XElement Item(string iid, string nick)
        {
            XElement item = data.Elements("item").FirstOrDefault(i => Is(i, "iid", iid) && (nick == null || Is(i, "nick", nick)));
            if (item == null) throw new ApiException("550", "Item service unavailable:商品不存在 " + iid);
            return item;
        }

        /// <summary>The session's own item iid.</summary>
        private XElement OwnItem()
        {
            XElement item = Item(Required("iid"), null);
            if (!Is(item, "nick", Session())) throw new ApiException("550", "Item service unavailable:不是该商品的卖家");
            return item;
        }

        /// <summary>The rules item.add and item.update check; a rejected item's error names its title.</summary>
        private void Check(XElement item)
        {
            string title = (string)item.Attribute("title") ?? "";
            string reason = null;
            decimal price;
            int num;
            XElement cat = data.Elements("item_cat").FirstOrDefault(c => Is(c, "cid", (string)item.Attribute("cid")));
            if (title.Trim().Length == 0) reason = "宝贝标题不能为空";
            else if (cat == null || Is(cat, "is_parent", "true")) reason = "类目不存在或不是叶子类目";
            else if (!decimal.TryParse((string)item.Attribute("price"), out price) || price <= 0) reason = "宝贝价格不正确";
            else if (!int.TryParse((string)item.Attribute("num"), out num) || num < 0) reason = "宝贝数量不正确";
            else if (string.IsNullOrEmpty((string)item.Attribute("location.state")) || string.IsNullOrEmpty((string)item.Attribute("location.city"))) reason = "宝贝所在地不能为空";
            if (reason != null)
                throw new ApiException("551", "Item service unavailable:" + reason, new XElement("arg", new XAttribute("name", "title"), title));
        }

        /// <summary>Sets the item's fields from the request: every parameter but the SIP ones, and its SKUs from the sku_ lists.</summary>
        private void Fill(XElement item)
        {
            foreach (string key in query.AllKeys.Where(k => !k.StartsWith("sip_") && !k.StartsWith("sku_") && k != "v" && k != "iid"))
                item.SetAttributeValue(key, query[key]);
            if (query["sku_properties"] != null)
            {
                item.Elements("sku").Remove();
                string[] props = query["sku_properties"].Split(',');
                string[] quantities = (query["sku_quantities"] ?? "").Split(',');
                string[] prices = (query["sku_prices"] ?? "").Split(',');
                string[] outerIds = (query["sku_outer_ids"] ?? "").Split(',');
                for (int i = 0; i < props.Length; i++)
                    item.Add(new XElement("sku", new XAttribute("sku_id", (string)item.Attribute("iid") + (i + 1).ToString("00")),
                        new XAttribute("properties", props[i]), new XAttribute("quantity", i < quantities.Length ? quantities[i] : "0"),
                        new XAttribute("price", i < prices.Length ? prices[i] : (string)item.Attribute("price")),
                        new XAttribute("outer_id", i < outerIds.Length ? outerIds[i] : "")));
            }
            // The picture bytes are only checked for being present and are never kept. pic_path
            // becomes a URL made from the iid, but the stub stores nothing there, unlike the real
            // platform, which keeps the uploaded picture.
            if (image != null && image.Length > 0)
                item.SetAttributeValue("pic_path", "http://img.taobao.com/bao/uploaded/i1/" + (string)item.Attribute("iid") + ".jpg");
        }

        private XElement ItemAdd()
        {
            // The stub picks the new iid itself: one more than the highest iid in the data, or
            // 100001 when there is none. On the real platform the iid is assigned by the service,
            // not by this rule.
            long next = data.Elements("item").Select(i => (long)i.Attribute("iid")).DefaultIfEmpty(100000).Max() + 1;
            XElement item = new XElement("item", new XAttribute("iid", next), new XAttribute("nick", Session()), new XAttribute("approve_status", "onsale"));
            Fill(item);
            Check(item);
            item.SetAttributeValue("list_time", Now());
            data.Add(item);
            return new XElement("rsp", new XElement("item", new XElement("iid", next), new XElement("created", Now())));
        }

        private XElement ItemUpdate()
        {
            XElement item = OwnItem();
            XElement changed = new XElement(item);
            Fill(changed);
            Check(changed);
            item.ReplaceWith(changed);
            return new XElement("rsp", new XElement("item", new XElement("iid", (string)item.Attribute("iid")), new XElement("modified", Now())));
        }

        private XElement Listing(bool onsale)
        {
            XElement item = OwnItem();
            if (onsale)
            {
                int num;
                if (!int.TryParse(Required("num"), out num) || num <= 0) throw new ApiException("552", "Item service unavailable:上架数量必须大于0");
                item.SetAttributeValue("num", num);
                item.SetAttributeValue("list_time", Now());
            }
            else
            {
                item.SetAttributeValue("delist_time", Now());
            }
            item.SetAttributeValue("approve_status", onsale ? "onsale" : "instock");
            return new XElement("rsp", new XElement("item", new XElement("iid", (string)item.Attribute("iid")), new XElement("modified", Now())));
        }

        /// <summary>Adds the SKU of the item with these properties, or sets its quantity and price where it has one.</summary>
        private XElement SkuAdd()
        {
            XElement item = OwnItem();
            string properties = Required("properties");
            XElement sku = item.Elements("sku").FirstOrDefault(k => Is(k, "properties", properties));
            if (sku == null)
            {
                sku = new XElement("sku", new XAttribute("sku_id", (string)item.Attribute("iid") + (item.Elements("sku").Count() + 1).ToString("00")),
                    new XAttribute("properties", properties));
                item.Add(sku);
            }
            sku.SetAttributeValue("quantity", Required("quantity"));
            if (!string.IsNullOrEmpty(query["price"])) sku.SetAttributeValue("price", query["price"]);
            if (!string.IsNullOrEmpty(query["outer_id"])) sku.SetAttributeValue("outer_id", query["outer_id"]);
            item.SetAttributeValue("num", item.Elements("sku").Sum(k => int.Parse((string)k.Attribute("quantity"))));
            return new XElement("rsp", new XElement("sku", new XElement("iid", (string)item.Attribute("iid")),
                new XElement("sku_id", (string)sku.Attribute("sku_id")), new XElement("modified", Now())));
        }

        private XElement SkuGet()
        {
            Session();
            string skuId = Required("sku_id");
            XElement sku = data.Elements("item").Where(i => query["nick"] == null || Is(i, "nick", query["nick"]))
                .SelectMany(i => i.Elements("sku")).FirstOrDefault(k => Is(k, "sku_id", skuId));
            if (sku == null) throw new ApiException("560", "Item service unavailable:SKU不存在 " + skuId);
            XElement row = new XElement(sku);
            row.SetAttributeValue("iid", (string)sku.Parent.Attribute("iid"));
            return Rsp("sku", new[] { row });
        }

        /// <summary>
        /// The seller's trades created from start_created to end_created in a status, paged, with
        /// totalResults. The status 申请退款 (refund asked for) means refund_status WAIT_SELLER_AGREE.
        /// </summary>
        private XElement TradesSold()
        {
            string seller = Session();
            string status = query["status"] ?? "";
            DateTime start = query["start_created"] == null ? DateTime.MinValue : DateTime.Parse(query["start_created"]);
            DateTime end = query["end_created"] == null ? DateTime.MaxValue : DateTime.Parse(query["end_created"]);
            List<XElement> trades = data.Elements("trade").Where(t => Is(t, "seller_nick", seller)
                && DateTime.Parse((string)t.Attribute("created")) >= start && DateTime.Parse((string)t.Attribute("created")) <= end
                && (status == "" || (status == "申请退款" ? Is(t, "refund_status", "WAIT_SELLER_AGREE") : Is(t, "status", status))))
                .OrderBy(t => (string)t.Attribute("created")).ToList();
            return Paged("trade", trades);
        }

        /// <summary>The seller's trade tid.</summary>
        public static XElement Trade(XElement data, string tid, string seller)
        {
            XElement trade = data.Elements("trade").FirstOrDefault(t => Is(t, "tid", tid) && Is(t, "seller_nick", seller));
            if (trade == null) throw new ApiException("570", "Trade service unavailable:交易不存在 " + tid);
            return trade;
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
            List<string> names = (fields == null
                ? row.Attributes().Select(a => a.Name.LocalName).Where(n => n.IndexOf('.') < 0)
                : fields.Split(',').Select(f => f.Trim())).ToList();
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
            // Child elements (an item's sku) come when a field names them: sku or sku.part.
            foreach (IGrouping<string, XElement> children in row.Elements().GroupBy(c => c.Name.LocalName))
                if (fields == null || names.Any(f => f == children.Key || f.StartsWith(children.Key + ".")))
                    foreach (XElement child in children)
                        e.Add(Elements(child));
            return e;
        }

        /// <summary>A data element with its attributes, and those of its children, as elements.</summary>
        private static XElement Elements(XElement data)
        {
            return new XElement(data.Name, data.Attributes().Select(a => new XElement(a.Name.LocalName, a.Value)), data.Elements().Select(Elements));
        }
    }
}
