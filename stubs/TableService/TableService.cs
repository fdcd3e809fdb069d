// Stand-in for the Azure table service, which can't be had here. It answers the AtomPub requests that
// the WCF Data Services client sends (the Tables set, rows by key, $filter on eq comparisons joined by
// "and", $top, MERGE/PUT/DELETE with If-Match, and $batch changesets), keeping tables and rows in
// memory. Run it as a program (the listener prefix on the command line, default http://127.0.0.1:10002/)
// or start it in-process with new TableService(prefix). The first path segment of an address is the
// account; any account is served and no request signature is checked.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace StandIns
{
    public class TableService : IDisposable
    {
        private const string TablesSet = "Tables";
        private const string Quoted = "'((?:[^']|'')*)'"; // a string literal of an address or a $filter
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        private readonly HttpListener _listener = new HttpListener();

        // Table name to its rows, which are kept in key order (PartitionKey, then RowKey).
        private readonly SortedDictionary<string, SortedDictionary<string, Row>> _tables =
            new SortedDictionary<string, SortedDictionary<string, Row>>(StringComparer.Ordinal);

        private int _version;

        public TableService(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Listen) {IsBackground = true}.Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:10002/";
            new TableService(prefix);
            Console.WriteLine("Table service stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private class Row
        {
            public XElement Properties;
            public string ETag;
        }

        private class Reply
        {
            public HttpStatusCode Status;
            public string Body = "";
            public readonly NameValueCollection Headers = new NameValueCollection();

            public Reply(HttpStatusCode status)
            {
                Status = status;
            }
        }

        // One request at a time, so the tables need no lock.
        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener was closed
                }

                var request = context.Request;
                var body = new StreamReader(request.InputStream).ReadToEnd();
                Reply reply;
                try
                {
                    reply = request.Url.AbsolutePath.EndsWith("/$batch")
                        ? Batch(request.Url, body)
                        : Handle(request.HttpMethod, request.Url, request.Headers["If-Match"], body);
                }
                catch (Exception e)
                {
                    reply = new Reply(HttpStatusCode.BadRequest) {Body = e.Message};
                }

                var response = context.Response;
                response.StatusCode = (int) reply.Status;
                foreach (string name in reply.Headers) response.AddHeader(name, reply.Headers[name]);
                var bytes = Encoding.UTF8.GetBytes(reply.Body);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
        }

        private Reply Handle(string method, Uri url, string ifMatch, string body)
        {
            var baseUri = new Uri(url, "./");
            var resource = Regex.Match(Uri.UnescapeDataString(url.Segments.Last()), @"^([^(]+)(?:\((.*)\))?$");
            var set = resource.Groups[1].Value;
            var keys = Regex.Matches(resource.Groups[2].Value, Quoted).Cast<Match>().Select(m => Unquote(m.Groups[1]))
                .ToArray();

            if (set == TablesSet) return HandleTables(method, baseUri, keys, body);

            SortedDictionary<string, Row> table;
            if (!_tables.TryGetValue(set, out table)) return new Reply(HttpStatusCode.NotFound);

            if (keys.Length == 0)
            {
                if (method == "POST")
                {
                    var properties = Properties(body);
                    var key = KeyOf((string) properties.Element(D + "PartitionKey"),
                        (string) properties.Element(D + "RowKey"));
                    if (table.ContainsKey(key)) return new Reply(HttpStatusCode.Conflict);
                    return EntryReply(HttpStatusCode.Created, baseUri, set, Store(table, key, properties));
                }
                return Query(baseUri, set, table.Values, url.Query);
            }

            var rowKey = KeyOf(keys[0], keys[1]);
            Row row;
            table.TryGetValue(rowKey, out row);
            if (row == null && (method == "GET" || method == "DELETE" || ifMatch != null)) return new Reply(HttpStatusCode.NotFound);
            if (row != null && ifMatch != null && ifMatch != "*" && ifMatch != row.ETag) return new Reply(HttpStatusCode.PreconditionFailed);

            switch (method)
            {
                case "GET":
                    return EntryReply(HttpStatusCode.OK, baseUri, set, row);
                case "DELETE":
                    // Deletes whether or not If-Match was sent, while the Azure table service
                    // requires If-Match on Delete Entity.
                    table.Remove(rowKey);
                    return new Reply(HttpStatusCode.NoContent);
                case "MERGE":
                case "PUT":
                    var properties = Properties(body);
                    if (row != null && method == "MERGE")
                    {
                        var merged = new XElement(row.Properties);
                        foreach (var property in properties.Elements()) merged.SetElementValue(property.Name, null);
                        merged.Add(properties.Elements());
                        properties = merged;
                    }
                    var reply = new Reply(HttpStatusCode.NoContent);
                    reply.Headers["ETag"] = Store(table, rowKey, properties).ETag;
                    return reply;
                default:
                    return new Reply(HttpStatusCode.MethodNotAllowed);
            }
        }

        private Reply HandleTables(string method, Uri baseUri, string[] keys, string body)
        {
            switch (method)
            {
                case "POST":
                    var name = Properties(body).Element(D + "TableName").Value;
                    if (_tables.ContainsKey(name)) return new Reply(HttpStatusCode.Conflict);
                    // Table names are compared ordinally here, so names that differ only in case
                    // make two tables. Azure treats table names as case-insensitive.
                    _tables[name] = new SortedDictionary<string, Row>(StringComparer.Ordinal);
                    return EntryReply(HttpStatusCode.Created, baseUri, TablesSet, TableRow(name));
                case "DELETE":
                    // The name can be created again straight away. Azure deletes a table in the
                    // background and answers Conflict to creating that name until the delete is
                    // done.
                    return new Reply(keys.Length == 1 && _tables.Remove(keys[0]) ? HttpStatusCode.NoContent : HttpStatusCode.NotFound);
                case "GET":
                    return Feed(baseUri, TablesSet, _tables.Keys.Select(TableRow));
                default:
                    return new Reply(HttpStatusCode.MethodNotAllowed);
            }
        }

        // $filter takes comparisons of a property with a string ("Name eq 'value'") joined by "and".
        private Reply Query(Uri baseUri, string set, IEnumerable<Row> rows, string query)
        {
            var options = query.TrimStart('?').Split('&').Select(o => o.Split(new[] {'='}, 2)).Where(o => o.Length == 2)
                .ToDictionary(o => Uri.UnescapeDataString(o[0]), o => Uri.UnescapeDataString(o[1].Replace('+', ' ')));
            string filter, top;
            if (options.TryGetValue("$filter", out filter))
            {
                const string comparison = @"(\w+) eq " + Quoted;
                if (Regex.Replace(filter, comparison + @"|\band\b|[() ]", "") != "")
                    return new Reply(HttpStatusCode.NotImplemented) {Body = "Only eq comparisons joined by and are supported: " + filter};
                foreach (Match match in Regex.Matches(filter, comparison))
                {
                    var name = D + match.Groups[1].Value;
                    var value = Unquote(match.Groups[2]);
                    rows = rows.Where(row => (string) row.Properties.Element(name) == value);
                }
            }
            // Every matching row goes into one feed with no continuation headers. Azure returns at
            // most 1000 entities per response and gives continuation headers for the rest.
            if (options.TryGetValue("$top", out top)) rows = rows.Take(int.Parse(top));
            return Feed(baseUri, set, rows);
        }

        private Reply Batch(Uri url, string body)
        {
            body = body.Replace("\r\n", "\n");
            var changeset = "--" + Regex.Match(body, @"boundary=([^\s;]+)").Groups[1].Value;
            var parts = new StringBuilder();
            // Each operation is carried out as it is read, so those before a failing one stay
            // done, each gets its own response part, and there is no limit on their number. Azure
            // applies a changeset whole or not at all, answers a failure with one error response,
            // and rejects more than 100 operations.
            foreach (var part in body.Split(new[] {changeset}, StringSplitOptions.None).Skip(1))
            {
                if (part.StartsWith("--")) break;
                // MIME headers, then the request line with its headers, then the request body
                var sections = part.Split(new[] {"\n\n"}, 3, StringSplitOptions.None);
                var lines = sections[1].Split('\n');
                var requestLine = lines[0].Split(' ');
                var headers = lines.Skip(1).Select(l => l.Split(new[] {':'}, 2))
                    .ToDictionary(h => h[0].Trim(), h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);
                string ifMatch;
                headers.TryGetValue("If-Match", out ifMatch);
                var reply = Handle(requestLine[0], new Uri(url, requestLine[1]), ifMatch,
                    sections.Length > 2 ? sections[2].TrimEnd('\n') : "");
                reply.Headers["Content-ID"] = headers["Content-ID"];

                parts.Append("--changesetresponse\r\nContent-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\n")
                    .AppendFormat("HTTP/1.1 {0:D} {0}\r\n", reply.Status);
                foreach (string name in reply.Headers) parts.AppendFormat("{0}: {1}\r\n", name, reply.Headers[name]);
                parts.Append("\r\n").Append(reply.Body).Append("\r\n");
            }

            var batch = new Reply(HttpStatusCode.Accepted)
            {
                Body = "--batchresponse\r\nContent-Type: multipart/mixed; boundary=changesetresponse\r\n\r\n" + parts +
                       "--changesetresponse--\r\n--batchresponse--\r\n"
            };
            batch.Headers["Content-Type"] = "multipart/mixed; boundary=batchresponse";
            return batch;
        }

        private Row Store(SortedDictionary<string, Row> table, string key, XElement properties)
        {
            properties.SetElementValue(D + "Timestamp", null);
            properties.Add(new XElement(D + "Timestamp", new XAttribute(M + "type", "Edm.DateTime"),
                DateTime.UtcNow.ToString("o")));
            // The ETag here comes from a counter, whereas Azure's entity ETags carry the entity's
            // timestamp.
            return table[key] = new Row {Properties = properties, ETag = "W/\"" + ++_version + "\""};
        }

        private static XElement Properties(string body)
        {
            return XDocument.Parse(body).Descendants(M + "properties").First();
        }

        private static string Unquote(Group literal)
        {
            return literal.Value.Replace("''", "'");
        }

        // The key that orders a table's rows by PartitionKey, then RowKey.
        private static string KeyOf(string partitionKey, string rowKey)
        {
            return partitionKey + "\0" + rowKey;
        }

        private static Row TableRow(string name)
        {
            return new Row {Properties = new XElement(M + "properties", new XElement(D + "TableName", name))};
        }

        private static string Address(string set, XElement properties)
        {
            Func<string, string> quote = value => "'" + Uri.EscapeDataString(value.Replace("'", "''")) + "'";
            return set == TablesSet
                ? set + "(" + quote(properties.Element(D + "TableName").Value) + ")"
                : set + "(PartitionKey=" + quote(properties.Element(D + "PartitionKey").Value) +
                  ",RowKey=" + quote(properties.Element(D + "RowKey").Value) + ")";
        }

        private static XElement Entry(Uri baseUri, string set, Row row)
        {
            var address = Address(set, row.Properties);
            var entry = new XElement(Atom + "entry",
                new XElement(Atom + "id", baseUri + address),
                new XElement(Atom + "title"),
                new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
                new XElement(Atom + "author", new XElement(Atom + "name")),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("title", set),
                    new XAttribute("href", address)),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"), row.Properties));
            if (row.ETag != null) entry.SetAttributeValue(M + "etag", row.ETag);
            return entry;
        }

        private static Reply EntryReply(HttpStatusCode status, Uri baseUri, string set, Row row)
        {
            var reply = XmlReply(status, "entry", baseUri, Entry(baseUri, set, row));
            reply.Headers["Location"] = baseUri + Address(set, row.Properties);
            if (row.ETag != null) reply.Headers["ETag"] = row.ETag;
            return reply;
        }

        private static Reply Feed(Uri baseUri, string set, IEnumerable<Row> rows)
        {
            var feed = new XElement(Atom + "feed",
                new XElement(Atom + "title", set),
                new XElement(Atom + "id", baseUri + set),
                new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
                new XElement(Atom + "link", new XAttribute("rel", "self"), new XAttribute("title", set),
                    new XAttribute("href", set)),
                rows.Select(row => Entry(baseUri, set, row)));
            return XmlReply(HttpStatusCode.OK, "feed", baseUri, feed);
        }

        private static Reply XmlReply(HttpStatusCode status, string type, Uri baseUri, XElement document)
        {
            document.Add(new XAttribute(XNamespace.Xml + "base", baseUri),
                new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M));
            var reply = new Reply(status) {Body = document.ToString(SaveOptions.DisableFormatting)};
            reply.Headers["Content-Type"] = "application/atom+xml;type=" + type + ";charset=utf-8";
            return reply;
        }
    }
}
