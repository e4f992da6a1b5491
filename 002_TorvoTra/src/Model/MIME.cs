/*
 * Parses raw MIME mail into a tree of MIME_branch parts. Parse splits the header block from the
 * body and unfolds the headers. A multipart body is split on its boundary and each piece is parsed
 * recursively; any other body has its transfer encoding decoded into bytes. A leaf with a file
 * name or an attachment disposition becomes a MIME_attachment holding those bytes, and any other
 * leaf turns its bytes into text through its charset. Header values stay raw until they are read
 * through HeaderValues or Header, which decode RFC 2047 encoded words, and Leaves flattens the
 * tree for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace norrefen.Model
{
    /// <summary>
    /// One part of a MIME message; a multipart part holds its Parts.
    /// For a text part Body is the decoded text.
    /// </summary>
    public class MIME_branch
    {
        /// <summary>
        /// Latin1 maps each char from U+0000 to U+00FF to the byte of the same value and back, so
        /// one-char-per-byte input becomes bytes unchanged; it is also the fallback charset.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        public MIME_branch()
        {
            Headers = new List<KeyValuePair<string, string>>();
            Parts = new List<MIME_branch>();
            ContentType = "text/plain";
        }

        public List<KeyValuePair<string, string>> Headers { get; set; }
        public string ContentType { get; set; }
        public string Body { get; set; }
        public List<MIME_branch> Parts { get; set; }

        /// <summary>
        /// The decoded values of a header, in message order.
        /// </summary>
        public List<string> HeaderValues(string name)
        {
            // The name is matched case-insensitively, and an absent header gives an empty list.
            return Headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase))
                .Select(h => DecodeWords(h.Value)).ToList();
        }

        public string Header(string name)
        {
            // Null when the header is absent; with repeated headers only the first is returned.
            return HeaderValues(name).FirstOrDefault();
        }

        /// <summary>
        /// The leaf parts of the tree in message order (this part itself when it has none).
        /// </summary>
        public IEnumerable<MIME_branch> Leaves()
        {
            // A multipart part with no parts of its own also counts as a leaf, and its Body is
            // null.
            if (Parts.Count == 0)
                return new[] { this };
            return Parts.SelectMany(p => p.Leaves());
        }

        /// <summary>
        /// Parses a message (or a part) given as text in which each character is one byte.
        /// </summary>
        public static MIME_branch Parse(string raw)
        {
            // CRLF becomes LF, and a leading LF is added so that a message starting with an empty
            // line still splits, at index 0. For Subject: Hi followed by two CRLFs and Hello, raw
            // becomes LF Subject: Hi LF LF Hello, split is 12, head is the first 12 chars and body
            // is Hello.
            raw = "\n" + raw.Replace("\r\n", "\n");
            int split = raw.IndexOf("\n\n");
            string head = split < 0 ? raw : raw.Substring(0, split);
            string body = split < 0 ? "" : raw.Substring(split + 2);

            List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
            foreach (string line in head.Split('\n'))
            {
                // A line starting with a space or tab continues the previous header: it is trimmed
                // and appended after one space. A continuation line before any header is dropped.
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && headers.Count > 0)
                {
                    KeyValuePair<string, string> last = headers[headers.Count - 1];
                    headers[headers.Count - 1] = new KeyValuePair<string, string>(last.Key, last.Value + " " + line.Trim());
                }
                else if (line.IndexOf(':') > 0)
                {
                    // Only lines with a colon after at least one char become headers, so the empty
                    // line from the added LF is skipped. The split is at the first colon, so a
                    // value may itself contain colons.
                    headers.Add(new KeyValuePair<string, string>(line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim()));
                }
            }

            string type = "text/plain";
            string contentType = headers.Where(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
            if (contentType != null)
                type = contentType.Split(';')[0].Trim().ToLower();
            string disposition = headers.Where(h => h.Key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault() ?? "";
            // The Content-Disposition filename takes precedence over the Content-Type name.
            string fileName = Parameter(disposition, "filename") ?? Parameter(contentType, "name");

            MIME_branch branch;
            if (type.StartsWith("multipart/") && Parameter(contentType, "boundary") != null)
            {
                branch = new MIME_branch();
                string delimiter = "--" + Parameter(contentType, "boundary");
                // Splitting on LF plus the delimiter only matches the boundary at a line start,
                // and the LF put in front lets a delimiter on the body's first line match.
                // pieces[0] is the preamble and is skipped.
                string[] pieces = ("\n" + body).Split(new[] { "\n" + delimiter }, StringSplitOptions.None);
                for (int i = 1; i < pieces.Length; i++)
                {
                    // The closing delimiter is followed by two dashes; anything after it is
                    // ignored.
                    if (pieces[i].StartsWith("--"))
                        break;
                    // The rest of the delimiter line is dropped, and the text after it is parsed
                    // as a message of its own.
                    int start = pieces[i].IndexOf('\n');
                    branch.Parts.Add(Parse(start < 0 ? "" : pieces[i].Substring(start + 1)));
                }
            }
            else
            {
                string encoding = (headers.Where(h => h.Key.Equals("Content-Transfer-Encoding", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault() ?? "").Trim().ToLower();
                byte[] data = Decode(body, encoding);
                // Any part with a file name counts as an attachment, even when its disposition is
                // inline.
                if (fileName != null || disposition.ToLower().StartsWith("attachment"))
                {
                    branch = new MIME_attachment { FileName = DecodeWords(fileName ?? "attachment"), Data = data };
                }
                else
                {
                    branch = new MIME_branch();
                    // No charset, or one the platform does not know, decodes as Latin1.
                    branch.Body = Charset(Parameter(contentType, "charset")).GetString(data);
                }
            }
            branch.Headers = headers;
            branch.ContentType = type;
            return branch;
        }

        private static byte[] Decode(string body, string encoding)
        {
            // Chars outside the base64 alphabet, such as line breaks, are removed first; if the
            // rest still fails to decode, the raw bytes are kept.
            if (encoding == "base64")
            {
                try
                {
                    return Convert.FromBase64String(Regex.Replace(body, @"[^A-Za-z0-9+/=]", ""));
                }
                catch (FormatException)
                {
                    return Latin1.GetBytes(body);
                }
            }
            if (encoding == "quoted-printable")
                return QuotedPrintable(body, false);
            // For any other encoding, including none, the text is used as bytes after one trailing
            // LF is dropped.
            return Latin1.GetBytes(body.EndsWith("\n") ? body.Substring(0, body.Length - 1) : body);
        }

        private static byte[] QuotedPrintable(string text, bool underscoreIsSpace)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // An equals sign before LF is a soft line break and both are dropped; since CRLF
                // was already turned into LF, only LF needs checking.
                if (c == '=' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                else if (c == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    // For example, =3D gives byte 0x3D. An equals sign not followed by two hex
                    // digits is kept as a literal byte.
                    bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    // In encoded words an underscore stands for a space.
                    bytes.Add(underscoreIsSpace && c == '_' ? (byte)' ' : (byte)c);
                }
            }
            return bytes.ToArray();
        }

        private static Encoding Charset(string name)
        {
            try
            {
                return string.IsNullOrEmpty(name) ? Latin1 : Encoding.GetEncoding(name);
            }
            catch (ArgumentException)
            {
                return Latin1;
            }
        }

        // name=value or name="value" out of a header such as Content-Type
        private static string Parameter(string header, string name)
        {
            if (header == null)
                return null;
            // The parameter must follow a semicolon, so the media type itself never matches. For
            // multipart/mixed; boundary="ab c", group 2 gives ab c; for boundary=abc, group 1
            // gives abc.
            Match m = Regex.Match(header, @";\s*" + name + @"\s*=\s*(""([^""]*)""|[^;\s]+)", RegexOptions.IgnoreCase);
            if (!m.Success)
                return null;
            return m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value;
        }

        /// <summary>
        /// Decodes RFC 2047 encoded words (=?charset?B?...?= and =?charset?Q?...?=).
        /// </summary>
        public static string DecodeWords(string text)
        {
            if (text == null)
                return null;
            // Whitespace between two adjacent encoded words is removed, so their decoded texts
            // join without a space.
            text = Regex.Replace(text, @"\?=\s+=\?", "?==?");
            return Regex.Replace(text, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", m =>
            {
                byte[] data;
                try
                {
                    // B means base64, and Q means quoted-printable with underscore as space. For
                    // =?UTF-8?Q?caf=C3=A9?= the bytes 63 61 66 C3 A9 decode as café.
                    data = m.Groups[2].Value.ToUpper() == "B"
                        ? Convert.FromBase64String(m.Groups[3].Value)
                        : QuotedPrintable(m.Groups[3].Value, true);
                }
                catch (FormatException)
                {
                    // A word that is not valid base64 is left unchanged in the output.
                    return m.Value;
                }
                return Charset(m.Groups[1].Value).GetString(data);
            });
        }
    }

    /// <summary>
    /// An attached file of a MIME message: its name and content.
    /// Once saved by the client, Body is the path of the saved file.
    /// </summary>
    public class MIME_attachment : MIME_branch
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }
}
