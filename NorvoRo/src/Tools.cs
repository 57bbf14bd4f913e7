/*
 * Static helpers for lenient number and date parsing, Skia colors from HTML-style strings,
 * escaping text for URLs, CSV, SQL, HTML, XML, JSON and JavaScript, shortening names, zip
 * extraction and degree-to-integer conversion. htmlToSKColor relies on atoi and atof, cleanForJson
 * finishes with cleanCtrlChars, and cleanLayerName strips with cleanTagName before shortening. The
 * only shared state is the en-US culture that parseDateField creates on first use.
 */
using System.IO.Compression;
using SkiaSharp;

namespace NorvoRo {
    public class Tools {
        /// <summary>
        /// Shifts every character code up by one, so 'abc' becomes 'bcd'. The result has the same
        /// length as the input.
        /// </summary>
        public static string encodePwd(string str) {
			int val;
            char[] enc = new char[str.Length];
            for (int pos = 0; pos < str.Length; pos++) {
                val = (int)str[pos];
                enc[pos] = (char)(val + 1);
            }
            return new string(enc);
        }
        /// <summary>
        /// Accepts '#...' strings through SKColor.Parse, 'rgba(r, g, b, a)' with alpha from 0 to 1,
        /// and 'rgb(r, g, b)'. Null, unknown forms or a wrong part count give blue. For example, in
        /// 'rgba(255, 0, 0, 0.5)', atof(' 0.5)') trims, stops at ')' and returns 0.5, and 0.5 * 255
        /// = 127.5 truncates to alpha 127.
        /// </summary>
        public static SKColor htmlToSKColor(string htmlColor) {
            if (String.IsNullOrEmpty(htmlColor))
                return SKColors.Blue;
            if (htmlColor.StartsWith("#"))
                return SKColor.Parse(htmlColor);
            if (htmlColor.StartsWith("rgba(")) {
                string[] cs = htmlColor.Substring(5).Split(",".ToCharArray());
                if (cs.Length == 4)
                    return new SKColor((byte)Tools.atoi(cs[0]), (byte)Tools.atoi(cs[1]), (byte)Tools.atoi(cs[2]), (byte)(Tools.atof(cs[3]) * 255));
            }
            if (htmlColor.StartsWith("rgb(")) {
                string[] cs = htmlColor.Substring(4).Split(",".ToCharArray());
                if (cs.Length == 3)
                    return new SKColor((byte)Tools.atoi(cs[0]), (byte)Tools.atoi(cs[1]), (byte)Tools.atoi(cs[2]));
            }
            return SKColors.Blue;
        }
        /// <summary>
        /// A four-character value is read as a year and gives January 1 of it. Seven characters are
        /// parsed as year-month with the en-US culture, and any other length uses the current
        /// culture. Inputs shorter than four characters fail with MinValue.
        /// </summary>
        public static bool parseDateField(string val, out DateTime date) {
            if (val == null || val.Length < 4) {
                date = DateTime.MinValue;
                return false;
            }
            if (val.Length == 4) {
                int year = Tools.atoi(val);
                if (year < 1 || year > 9999) {
                    date = DateTime.MinValue;
                    return false;
                }
                date = new DateTime(year, 1, 1);
                return true;
            }
            if (enUS == null)
                enUS = new System.Globalization.CultureInfo("en-US");
            if (val.Length == 7)
                return DateTime.TryParseExact(val, "yyyy-MM", enUS, System.Globalization.DateTimeStyles.None, out date);
            return DateTime.TryParse(val, out date);
        }
        /// <summary>
        /// Created on first use by parseDateField.
        /// </summary>
        public static System.Globalization.CultureInfo enUS;    // CultureInfo("en-US")

        /// <summary>
        /// Keeps the leading run of signs, spaces and digits and cuts at the first other character,
        /// so '12px' gives 12. Any failure returns 0, including null, empty input, no digits or
        /// overflow.
        /// </summary>
        public static int atoi(string str) {
            try {
                bool foundDigit = false;
                for (int i = 0; i < str.Length; i++) {
                    if (str[i] >= '0' && str[i] <= '9')
                        foundDigit = true;
                    else if (!foundDigit && (str[i] == '+' || str[i] == '-' || str[i] == ' '))         // Allow leading signs and spaces
                        continue;
                    else {
                        str = str.Substring(0, i);
                        break;
                    }
                }
                return Convert.ToInt32(str);
            } catch (Exception) {
                return 0;
            }
        }
        /// <summary>
        /// Trims when the text starts with a space, then cuts at the first character that is not a
        /// digit, a dot or a sign at index 0, so '3.5kg' gives 3.5. Parsing uses the invariant
        /// culture, so the dot is the decimal mark. Unparsable text such as '1.2.3' returns 0.
        /// </summary>
        public static double atof(string str) {
            try {
                if (str.Length > 0 && str[0] == ' ')
                    str = str.Trim();
                for (int i = 0; i < str.Length; i++) {
                    if (str[i] >= '0' && str[i] <= '9')
                        continue;
                    if (str[i] == '+' && i == 0)                     // Allow leading signs and dot
                        continue;
                    if (str[i] == '-' && i == 0)                     // Allow leading signs and dot
                        continue;
                    if (str[i] == '.')                               // Allow leading signs and dot
                        continue;
                    str = str.Substring(0, i);
                    break;
                }
                return Convert.ToDouble(str, System.Globalization.CultureInfo.InvariantCulture);
            } catch (Exception)
			{
                return 0;
            }
        }
        public static string cleanForUrl(string str) {
            if (str == null)
                return "";
            // '%' is escaped first so the percent signs added by the later replacements are not
            // escaped again. For example, 'a b%' gives 'a%20b%25'.
            str = str.Replace("%", "%25");
            str = str.Replace(" ", "%20");
            str = str.Replace("&", "%26");
            str = str.Replace("=", "%3D");
            str = str.Replace("#", "%23");
            str = str.Replace("?", "%3F");
            str = str.Replace("/", "%2F");
            str = str.Replace("\n", "%0A");
			str = str.Replace("\r", "");
			str = str.Replace("\t", "%20");
			str = str.Replace("\\", "%5C");
            str = str.Replace("+", "%2B");
            return str;
        }
        public static string cleanForCsv(string text) {
            if (text == null)
                return "";
            // Doubles each double quote. Null gives an empty string.
            return text.Replace("\"", "\"\"");
        }
        public static string cleanForSql(string text) {
            if (text == null)
                return "";
            return text.Replace("'", "''");                                         /* SQL Native */
        }
        public static string cleanForHtml(string innerText) {
            if (innerText == null)
                innerText = "";
            // '&' is replaced first so the entities added afterwards keep their ampersands. Null
            // input gives an empty string.
            return innerText.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
        public static string cleanForXml(string innerText) {
            if (innerText == null)
                return "";
            // Beyond the HTML set, both quote kinds are escaped, again with '&' handled first.
            return innerText.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }
        public static string cleanCtrlChars(string text) {                      /* Remove control characters (0 .. 31) */
            // Text must not be null. The same instance is returned when no character changes.
            char[] chars = text.ToCharArray();
            bool changed = false;
            for (int i = 0; i < chars.Length; i++) { 
                if (chars[i] < ' ' && chars[i] != '\t' && chars[i] != '\n' && chars[i] != '\r') {    /* Allow TAB and NEWLINE */
                    chars[i] = ' ';
                    changed = true;
                }
            }
            if (changed)
                return new string(chars);
            return text;
        }
        public static string cleanForJson(string text) {
            if (text == null)
                return "";
            text = text.Replace("\\", "\\\\");      // Backslash must be first due to following replacements
            text = text.Replace("\"", "\\\"");
            text = text.Replace("\r", "\\r");
            text = text.Replace("\n", "\\n");
            text = text.Replace("\t", "\\t");
            // NUL characters are removed. The remaining control characters below space, other than
            // those already escaped, become spaces through cleanCtrlChars.
            text = text.Replace("\0", "");
            text = cleanCtrlChars(text);
            char ch = (char)(0x1F);
            text = text.Replace(ch, ' ');
            ch = (char)(0xB);
            text = text.Replace(ch, ' ');
            return text;
        }
        public static string cleanForJs(string text) {
            if (text == null)
                return "";
            // Backslashes are doubled before single quotes are escaped, so the added backslashes
            // are not doubled again.
            text = text.Replace("\\", "\\\\");
            text = text.Replace("'", "\\'");
            return text;
        }
        public static string cleanLayerName(string name) {              // Max Chars = 49, shorten the middle with "..."
            int maxChars = 49;
            name = cleanTagName(name);
            if (name.Length > maxChars) {
                // For example, a 60-char name gives toRemove 11 + 3 = 14 and midPoint 30 - 7 = 23.
                // The result is the first 23 chars, '...' and the last 23, 49 in all.
                int toRemove = name.Length - maxChars;      // Remove the middle part
                toRemove = toRemove + 3;                    // Make room for the "..."
                int midPoint = name.Length / 2 - toRemove / 2;
                return name.Substring(0, midPoint) + "..." + name.Substring(midPoint + toRemove);
            }
            return name;
        }
        public static string cleanTagName(string tag) {
            // Drops quotes, colons, angle brackets and '=', and spells '&' as 'and'. tag must not
            // be null.
            return tag.Replace("\"", "").Replace("'", "").Replace(":", "").Replace("<", "").Replace(">", "").Replace("&", "and").Replace("=", "");
        }
        public static string cleanForFileName(string name) {
			// Removes each character the current platform forbids in file names, so the result can
			// differ between platforms.
			string invalidChars = new string(Path.GetInvalidFileNameChars());
			for (int i = 0; i < invalidChars.Length; i++) { 
                char ch = invalidChars[i];
                name = name.Replace("" + ch, "");
			}
            return name;
        }
        /// <summary>
        /// Returns false only when the zip file does not exist; otherwise it extracts every entry
        /// and returns true. Errors from reading the archive or writing the files are not caught.
        /// </summary>
        public static bool Unzip(string zipFile, string outDir) {
			if (!File.Exists(zipFile))
				return false;
			string filePath;
			byte[] buffer = new byte[4096];    // 4K is optimum
            Directory.CreateDirectory(outDir);
            string baseDir = Path.GetFullPath(outDir);
            // The trailing separator keeps the prefix check below from accepting a sibling folder
            // whose name starts with the same text.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
                baseDir += Path.DirectorySeparatorChar;

            // Decompress
            using (FileStream zipFileToOpen = new FileStream(zipFile, FileMode.Open)) {
                using (ZipArchive archive = new ZipArchive(zipFileToOpen, ZipArchiveMode.Read)) {
                    foreach (ZipArchiveEntry file in archive.Entries) {
                        // Entries that resolve outside outDir, for example through "../", are
                        // skipped. Folders are created as needed; a folder entry writes nothing.
                        filePath = Path.GetFullPath(Path.Combine(baseDir, file.FullName));
                        if (!filePath.StartsWith(baseDir, StringComparison.Ordinal))
                            continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        if (file.Name.Length == 0)
                            continue;
						using (Stream stream = file.Open()) {
							// FileMode.Create overwrites an existing file at the same path.
							using (FileStream fileStream = new FileStream(filePath, FileMode.Create)) {
								int red;
								while (true) {
									red = stream.Read(buffer, 0, 4096);
									if (red == 0)
										break;
									fileStream.Write(buffer, 0, red);
								}
							}
						}
					}
				}
			}
            return true;
		}
		/// <summary>
		/// Converts degrees to an int in units of 1e-7 degree, nudging by 4e-8 away from zero
		/// before truncation. For example, 0.1234567 becomes 0.12345674, times 1e7 is 1234567.4,
		/// which truncates to 1234567. Negative input is nudged downward in the same way.
		/// </summary>
		public static int d2i(double deg) {
			int val;
			if (deg > 0)
				val = (int)((deg + 0.00000004) * 10000000);		// Else Round up a little
			else
				val = (int)((deg - 0.00000004) * 10000000);
			return val;
		}
    }
}
