/*
 * String and file helpers used by forms and network code: size formatting, suffix checks that pick
 * list icons, HTML stripping, URL and query parsing, netdisk path walking, and a fetch that turns
 * a URL into an Image. Every suffix check goes through EqualsArray, whose equals mode compares
 * ordinal case-insensitively via EqualsIgnoreCase.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlsaLix.NetWork.BaiduNetDisk;

namespace AlsaLix.Tools
{
    internal static class StringTools
    {
        public static readonly string[] VideoSuffix = {"mp4", "mkv", "avi", "rmvb", "rm", "flv", "wmv", "mov", "ts", "3gp", "webm"};

        private static readonly string[] IconNames = {"Apk.png", "BT.png", "Exe.png", "File.png", "Folder.png", "PPT.png", "TXT.png", "Zip.png"};

        private static readonly string[] ThumbnailSuffix = {"jpg", "jpeg", "png", "gif", "bmp"};

        private static readonly string[] TextSuffix = {"txt", "log", "ini", "cfg", "conf", "json", "xml", "md", "csv", "cs", "c", "cpp", "h", "java", "py", "js", "html", "htm", "css", "bat", "sh"};

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is TB, then rounds to two
        /// places. For example, 1536 gives "1.5 KB", 5242880 gives "5 MB", and anything past 1024
        /// TB stays in TB. Negative sizes scale by their magnitude.
        /// </summary>
        public static string GetFileSizeString(this long size)
        {
            string[] units = {"B", "KB", "MB", "GB", "TB"};
            double value = size;
            var unit = 0;
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return $"{Math.Round(value, 2)} {units[unit]}";
        }

        /// <summary>
        /// equals 为真时 s 等于数组中任一项 (忽略大小写); 为假时 s 包含数组中任一项
        /// </summary>
        public static bool EqualsArray(this string s, string[] array, bool equals = true)
        {
            if (s == null) return false;
            // The contains mode is case-sensitive and is true when any item is a substring of s.
            // An empty array gives false in both modes.
            return equals ? array.Any(s.EqualsIgnoreCase) : array.Any(s.Contains);
        }

        /// <summary>
        /// 去掉 HTML 标签, length 大于 0 时截取到该长度
        /// </summary>
        public static string ReplaceHtmlTag(string html, int length)
        {
            if (html == null) return null;
            // Tags are removed before entities are decoded, so "&lt;b&gt;" survives as the text
            // "<b>". Truncation counts decoded characters.
            var text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty));
            return length > 0 && text.Length > length ? text.Substring(0, length) : text;
        }

        public static string GetUrl(string text)
        {
            // Takes the first http or https URL, ending at whitespace, a quote or an angle
            // bracket. No match, or null input, gives an empty string.
            return Regex.Match(text ?? string.Empty, @"https?://[^\s""'<>]+").Value;
        }

        public static bool IsIconName(this string name) => IconNames.Contains(name);

        public static bool IsThumbnailSuffix(this string suffix) => suffix.EqualsArray(ThumbnailSuffix);

        public static bool IsTextSuffix(this string suffix) => suffix.EqualsArray(TextSuffix);

        public static string GetIconImage(this string suffix)
        {
            switch ((suffix ?? string.Empty).ToLower())
            {
                case "apk": return "Apk.png";
                case "torrent": return "BT.png";
                case "exe": case "msi": return "Exe.png";
                case "ppt": case "pptx": return "PPT.png";
                case "zip": case "rar": case "7z": case "gz": case "tar": return "Zip.png";
                // A null suffix reaches here and yields "File.png", because EqualsArray returns
                // false for null.
                default: return suffix.IsTextSuffix() ? "TXT.png" : "File.png";
            }
        }

        public static string UrlEncode(this string s) => Uri.EscapeDataString(s ?? string.Empty);

        public static double GetSizeMb(this long size) => Math.Round(size / 1024.0 / 1024.0, 2);

        public static bool EqualsIgnoreCase(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 列表中是否有两个同名文件
        /// </summary>
        public static bool EqualsFile(this List<BaiduNetDiskFile> files)
        {
            // Names are grouped with the default case-sensitive comparer, so "a.txt" and "A.txt"
            // are not a pair. An empty list gives false.
            return files.GroupBy(v => v.FileName).Any(v => v.Count() > 1);
        }

        /// <summary>
        /// 解析 "?a=1&amp;b=2" 形式的查询串, 没有的键读出 null
        /// </summary>
        public static NameValueCollection GetQueryString(this string query)
        {
            var ret = new NameValueCollection();
            foreach (var pair in (query ?? string.Empty).TrimStart('?').Split(new[] {'&'}, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                // A pair without "=" maps to an empty value, and a repeated key keeps its last
                // value. "+" becomes a space only in values, before unescaping, so "%2B" stays a
                // plus. For example, "?a=1&b=x+y&c" gives a="1", b="x y" and c="".
                ret[Uri.UnescapeDataString(i < 0 ? pair : pair.Substring(0, i))] =
                    i < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' '));
            }
            return ret;
        }

        /// <summary>
        /// "/a/b" 的父路径为 "/a", "/a" 的为 "/"
        /// </summary>
        public static string GetSuperPath(this string path)
        {
            // Trailing slashes are ignored when finding the cut: "/a/b/" gives "/a", and "/", ""
            // or "a" give "/".
            var i = path.TrimEnd('/').LastIndexOf('/');
            return i <= 0 ? "/" : path.Substring(0, i);
        }

        public static string ReplaceHttpHead(this string url) => Regex.Replace(url, "^https?://", string.Empty, RegexOptions.IgnoreCase);

        /// <summary>
        /// 取 start 与 end 两个正则之间的文字
        /// </summary>
        public static string GetMatch(this string s, string start, string end)
        {
            // Both arguments are regex patterns, and the lazy group takes the shortest text that
            // can close the leftmost match. Without a match the result is empty.
            return Regex.Match(s, start + "(.*?)" + end).Groups[1].Value;
        }

        /// <summary>
        /// 读取网络图片, 失败时为 null
        /// </summary>
        public static Task<Image> GetImageFromUrl(this string url, Cookies cookies, string userAgent)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // Each call makes a new client carrying the given cookies. Any failure in
                    // fetching or decoding is logged and ends as a null Image, not a faulted task.
                    var bytes = await new HttpClient {Cookies = cookies}.GetBytesAsync(url, userAgent);
                    return Image.FromStream(new MemoryStream(bytes));
                }
                catch (Exception e)
                {
                    LogHelper.Error("Get image error: " + url, e);
                    return null;
                }
            });
        }
    }
}
