/*
 * Static helpers convert strings to and from bytes with the system default encoding. Change
 * reinterprets a string's default-encoding bytes as the named charset, or returns it unchanged
 * when charset is null or empty.
 */
using System;

namespace PelneRio.Mail.Pop {
	internal abstract class StringOperations {
		public static byte[] GetByteArray(string s) {
			return System.Text.Encoding.Default.GetBytes(s);
		}
		public static string GetString(byte[] data) {
			return System.Text.Encoding.Default.GetString(data);
		}
		public static string Change(string txt, string charset) {
			if ((charset == null) || (charset.Length == 0)) return txt;
			byte[] raw = System.Text.Encoding.Default.GetBytes(txt);
			System.Text.Encoding e = System.Text.Encoding.GetEncoding(charset);
			char[] coded = e.GetChars(raw);
			return new String(coded);
		}
	}
}
