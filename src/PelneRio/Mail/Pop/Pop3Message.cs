using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PelneRio.Mail.Pop {
	/// <summary>
	/// A message read from a POP3 server: its subject, date and the text of its body.
	/// </summary>
	public class Pop3Message {
		// one character for each byte of the message, as read by Pop3
		private static readonly Encoding byteEncoding = Encoding.GetEncoding(28591);

		private string uidl;
		private string subject = "";
		private DateTime date = DateTime.MinValue;
		private string plainText;
		private string htmlText;
		private bool hasAttachments;

		internal Pop3Message(string uidl, string text) {
			// Only the top-level headers are kept; headers of the parts are read into their own
			// tables.
			this.uidl = uidl;
			Hashtable headers = new Hashtable();
			ReadEntity(text, headers, false);
			// The header characters go back to bytes and are read with StringOperations.GetString
			// before encoded words are decoded, so raw 8-bit subjects are not read one character
			// per byte.
			if (headers["subject"] != null) subject = DecodeWords(StringOperations.GetString(byteEncoding.GetBytes((string)headers["subject"]))).Trim();
			if (headers["date"] != null) date = ParseDate((string)headers["date"]);
		}

		/// <summary>
		/// Unique id of the message on the server (UIDL).
		/// </summary>
		public string Uidl {
			get {return uidl;}
		}
		/// <summary>
		/// Subject of the message, decoded; empty if it has none.
		/// </summary>
		public string Subject {
			get {return subject;}
		}
		/// <summary>
		/// Date header of the message in local time; DateTime.MinValue if it is missing or cannot be read.
		/// </summary>
		public DateTime Date {
			get {return date;}
		}
		/// <summary>
		/// Text of the message: its text/plain part, or its text/html part if it has no text/plain part; empty if it has neither.
		/// </summary>
		public string Body {
			get {
				if (plainText != null) return plainText;
				if (htmlText != null) return htmlText;
				return "";
			}
		}
		/// <summary>
		/// True if the text of the message is in HTML only.
		/// </summary>
		public bool IsHtml {
			get {return plainText == null && htmlText != null;}
		}
		/// <summary>
		/// True if the message has attachments.
		/// </summary>
		public bool HasAttachments {
			get {return hasAttachments;}
		}

		// Reads the headers of an entity into headers, then its text or, for a multipart entity, its parts.
		private void ReadEntity(string entity, Hashtable headers, bool inMixed) {
			string body = ReadHeaders(entity, headers);
			string contentType = (string)headers["content-type"];
			if (contentType == null) contentType = "text/plain";
			string mediaType = contentType.Split(';')[0].Trim().ToLower(CultureInfo.InvariantCulture);
			if (mediaType.StartsWith("multipart/")) {
				foreach(string part in SplitParts(body, GetParameter(contentType, "boundary")))
					ReadEntity(part, new Hashtable(), mediaType == "multipart/mixed");
				return;
			}
			string disposition = (string)headers["content-disposition"];
			if (disposition == null) disposition = "";
			// A part counts as an attachment if its disposition is attachment or it names a file;
			// such a part is never read as text.
			if (inMixed && (disposition.Trim().ToLower(CultureInfo.InvariantCulture).StartsWith("attachment")
				|| GetParameter(disposition, "filename") != null || GetParameter(contentType, "name") != null)) {
				hasAttachments = true;
				return;
			}
			// The first text/plain and the first text/html part are kept, and later ones are
			// ignored.
			if (mediaType == "text/plain" && plainText == null)
				plainText = Decode(body, headers);
			else if (mediaType == "text/html" && htmlText == null)
				htmlText = Decode(body, headers);
		}
		// Puts the unfolded header lines into headers, by lower case name, and returns the body.
		private static string ReadHeaders(string entity, Hashtable headers) {
			// A leading blank line means no headers, and no blank line at all means only headers
			// with an empty body.
			int end = entity.StartsWith("\r\n") ? 0 : entity.IndexOf("\r\n\r\n");
			string body = "";
			if (end >= 0) {
				body = entity.Substring(end == 0 ? 2 : end + 4);
				entity = entity.Substring(0, end);
			}
			string name = null;
			foreach(string line in entity.Split(new string[] {"\r\n"}, StringSplitOptions.None)) {
				if ((line.StartsWith(" ") || line.StartsWith("\t")) && name != null) {
					// A continuation line is appended without its line end, keeping its leading
					// space.
					headers[name] = (string)headers[name] + line;
				} else if (line.IndexOf(':') > 0) {
					name = line.Substring(0, line.IndexOf(':')).Trim().ToLower(CultureInfo.InvariantCulture);
					// For a repeated header the first value is kept, and the repeat's continuation
					// lines are dropped because name is null.
					if (headers.Contains(name)) name = null;
					else headers[name] = line.Substring(line.IndexOf(':') + 1).Trim();
				}
			}
			return body;
		}
		// Returns the parts between the boundary lines, each without the line end before the next boundary.
		private static ArrayList SplitParts(string body, string boundary) {
			ArrayList parts = new ArrayList();
			if (boundary == null) return parts;
			StringBuilder part = null;
			foreach(string line in body.Split(new string[] {"\r\n"}, StringSplitOptions.None)) {
				string trimmed = line.TrimEnd();
				// TrimEnd lets boundary lines with trailing spaces match. The preamble before the
				// first boundary is skipped because part is still null, and "--boundary--" ends
				// the split.
				if (trimmed == "--" + boundary || trimmed == "--" + boundary + "--") {
					// Drops the CRLF that belongs to the boundary line, e.g. "a\r\n" gives "a";
					// empty parts are skipped.
					if (part != null && part.Length > 0) parts.Add(part.ToString(0, part.Length - 2));
					if (trimmed != "--" + boundary) return parts;
					part = new StringBuilder();
				} else if (part != null) {
					part.Append(line + "\r\n");
				}
			}
			// Without a closing boundary the last part is still kept.
			if (part != null && part.Length > 0) parts.Add(part.ToString(0, part.Length - 2));
			return parts;
		}
		private static string GetParameter(string headerValue, string name) {
			// Matches name=value or name="value" at the start or after a ';', ignoring case; a
			// name followed by * also matches, and its value is returned as written.
			Match match = Regex.Match(headerValue, @"(^|;)\s*" + name + @"\*?\s*=\s*(""(?<value>[^""]*)""|(?<value>[^;\s]*))", RegexOptions.IgnoreCase);
			if (!match.Success) return null;
			return match.Groups["value"].Value;
		}
		// Undoes the Content-Transfer-Encoding and the charset of a text part.
		private static string Decode(string body, Hashtable headers) {
			string transferEncoding = (string)headers["content-transfer-encoding"];
			if (transferEncoding == null) transferEncoding = "";
			transferEncoding = transferEncoding.Trim().ToLower(CultureInfo.InvariantCulture);
			byte[] data;
			if (transferEncoding == "base64")
				data = Convert.FromBase64String(body);
			else if (transferEncoding == "quoted-printable")
				data = DecodeQuotedPrintable(body);
			else
				data = byteEncoding.GetBytes(body);
			string contentType = (string)headers["content-type"];
			return GetString(data, contentType == null ? null : GetParameter(contentType, "charset"));
		}
		private static byte[] DecodeQuotedPrintable(string text) {
			MemoryStream data = new MemoryStream();
			for (int i = 0; i < text.Length; i++) {
				// "=" before a line end is a soft line break and is dropped.
				if (text[i] == '=' && i + 2 < text.Length && text.Substring(i + 1, 2) == "\r\n") {
					i += 2;
				} else if (text[i] == '=' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2])) {
					// "=" followed by two hex digits becomes that byte, e.g. "=3D" gives 0x3D; any
					// other "=" is kept as it is.
					data.WriteByte(Convert.ToByte(text.Substring(i + 1, 2), 16));
					i += 2;
				} else {
					data.WriteByte((byte)text[i]);
				}
			}
			return data.ToArray();
		}
		private static string GetString(byte[] data, string charset) {
			// A missing charset, or one Encoding.GetEncoding does not know, falls back to
			// StringOperations.GetString.
			if (charset == null || charset.Length == 0) return StringOperations.GetString(data);
			try {
				return Encoding.GetEncoding(charset).GetString(data);
			} catch(ArgumentException) {
				return StringOperations.GetString(data);
			}
		}
		// Decodes the encoded words (=?charset?B?...?= or =?charset?Q?...?=) of a header.
		private static string DecodeWords(string text) {
			// Whitespace between two adjacent encoded words is removed, so a word split across
			// them joins without a space.
			text = Regex.Replace(text, @"(\?=)\s+(=\?)", "$1$2");
			return Regex.Replace(text, @"=\?(?<charset>[^?*]+)(\*[^?]*)?\?(?<encoding>[BbQq])\?(?<text>[^?]*)\?=", new MatchEvaluator(DecodeWord));
		}
		private static string DecodeWord(Match word) {
			string text = word.Groups["text"].Value;
			byte[] data;
			if (word.Groups["encoding"].Value.ToUpper(CultureInfo.InvariantCulture) == "B")
				data = Convert.FromBase64String(text);
			else
				data = DecodeQuotedPrintable(text.Replace('_', ' '));
			return GetString(data, word.Groups["charset"].Value);
		}
		// Reads an RFC 2822 date such as "Thu, 10 Dec 2026 13:05:46 +0000 (UTC)".
		private static DateTime ParseDate(string text) {
			// Comments such as "(UTC)" and the day name are removed first, leaving day, month,
			// year, time and zone.
			text = Regex.Replace(text, @"\([^)]*\)", "");
			if (text.IndexOf(',') >= 0) text = text.Substring(text.IndexOf(',') + 1);
			string[] fields = text.Split(new char[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
			DateTime time;
			// Two-digit years follow the invariant culture's century rule.
			if (fields.Length < 4 || !DateTime.TryParseExact(fields[0] + " " + fields[1] + " " + fields[2] + " " + fields[3],
				new string[] {"d MMM yyyy H:m:s", "d MMM yyyy H:m", "d MMM yy H:m:s", "d MMM yy H:m"},
				CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
				return DateTime.MinValue;
			if (fields.Length > 4 && Regex.IsMatch(fields[4], @"^[+-]\d{4}$")) {
				int minutes = Convert.ToInt32(fields[4].Substring(1, 2), CultureInfo.InvariantCulture) * 60
					+ Convert.ToInt32(fields[4].Substring(3, 2), CultureInfo.InvariantCulture);
				// The offset is undone to reach UTC, e.g. 13:05 +0200 gives 11:05. A named zone
				// such as GMT, or no zone at all, is taken as UTC.
				time = fields[4][0] == '-' ? time.AddMinutes(minutes) : time.AddMinutes(-minutes);
			}
			return DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
		}
	}
}
