// Stands in for Nancy 1.x in this project (Nancy is not served by NuGet here): only the members A3Bridge calls.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Text;

namespace Nancy
{
    public class Request
    {
        internal Request(HttpListenerRequest request)
        {
            Method = request.HttpMethod.ToUpperInvariant();
            Url = request.Url.AbsoluteUri;
            // The path and query as sent, still escaped.
            string raw = request.RawUrl;
            int mark = raw.IndexOf('?');
            Path = mark < 0 ? raw : raw.Substring(0, mark);
            var query = new DynamicDictionary();
            foreach (var pair in (mark < 0 ? "" : raw.Substring(mark + 1)).Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int eq = pair.IndexOf('=');
                string key = Decode(eq < 0 ? pair : pair.Substring(0, eq));
                string value = eq < 0 ? "" : Decode(pair.Substring(eq + 1));
                string before = query[key];
                query[key] = before == null ? value : before + "," + value;
            }
            Query = query;
            var body = new MemoryStream();
            if (request.HasEntityBody)
            {
                request.InputStream.CopyTo(body);
            }
            body.Position = 0;
            Body = body;
        }

        public string Method { get; }
        public string Url { get; }
        public dynamic Query { get; }
        public Stream Body { get; }
        internal string Path { get; }

        private static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }

    public class NancyContext
    {
        public Request Request { get; set; }
        public Response Response { get; set; }
    }

    public class Response
    {
        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; } = "text/html";
        public byte[] Body { get; set; } = new byte[0];

        public static implicit operator Response(string text)
        {
            // A string becomes a text/plain response here, while Nancy's string conversion keeps
            // its default text/html content type.
            return Create(text, 200);
        }

        internal static Response Create(string text, int statusCode, string contentType = "text/plain; charset=utf-8")
        {
            return new Response
            {
                StatusCode = statusCode,
                ContentType = contentType,
                Body = Encoding.UTF8.GetBytes(text ?? "")
            };
        }
    }

    // Query values and route captures: member or index access gives the string, or null when absent.
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string this[string key]
        {
            get
            {
                string value;
                return values.TryGetValue(key, out value) ? value : null;
            }
            set { values[key] = value; }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Gives a plain string or null, unlike Nancy, which wraps each value in a
            // DynamicDictionaryValue with HasValue and typed conversions.
            result = this[binder.Name];
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = indexes.Length == 1 ? this[Convert.ToString(indexes[0])] : null;
            return true;
        }
    }
}
