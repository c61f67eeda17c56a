// Part of the Taobao platform stand-in (see PlatformServer.cs): reads a multipart/form-data POST.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace TaobaoPlatform
{
    internal static class Multipart
    {
        /// <summary>The text parts by name; the bytes of the file part (null without one) in file.</summary>
        public static NameValueCollection Read(HttpListenerRequest request, out byte[] file)
        {
            NameValueCollection values = new NameValueCollection();
            file = null;
            string type = request.ContentType ?? "";
            int at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return values;
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            // Latin-1 keeps every byte as one char, so the parts can be cut as text and turned back into bytes.
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            string text = latin1.GetString(body);
            string boundary = "--" + type.Substring(at + 9).Trim().Trim('"');
            foreach (string part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;
                string headers = part.Substring(0, headerEnd);
                int n = headers.IndexOf("name=\"", StringComparison.Ordinal);
                if (n < 0) continue;
                string name = headers.Substring(n + 6, headers.IndexOf('"', n + 6) - n - 6);
                string content = part.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
                byte[] bytes = latin1.GetBytes(content);
                if (headers.Contains("filename="))
                    file = bytes;
                else
                    values.Add(name, Encoding.UTF8.GetString(bytes));
            }
            return values;
        }
    }
}
