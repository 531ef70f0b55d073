/*
 * File helpers for MD5 digests, single-file unzipping, the byte transform used for encrypted
 * uploads and a check for the video player. The MD5 methods run on the thread pool and share Md5,
 * which runs the given hashing function inside a try. Any failure there, including a missing file,
 * therefore yields an empty string rather than an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;

namespace AlsaLix.Tools
{
    internal static class FileTools
    {
        /// <summary>
        /// 失败时为空字符串 (如系统禁用了 MD5)
        /// </summary>
        public static Task<string> GetMd5Hash(byte[] bytes) => Task.Run(() => Md5(md5 => md5.ComputeHash(bytes), false));

        public static Task<string> GetMd5HashFromFile(string path, bool upperCase = false)
        {
            return Task.Run(() => Md5(md5 =>
            {
                using (var stream = File.OpenRead(path)) return md5.ComputeHash(stream);
            }, upperCase));
        }

        /// <summary>
        /// 文件前 length 个字节的 MD5
        /// </summary>
        public static Task<string> GetMd5HashFromFile(string path, long length)
        {
            return Task.Run(() => Md5(md5 =>
            {
                using (var stream = File.OpenRead(path))
                {
                    // Capped at the file size; e.g. a length of 262144 on a 100-byte file hashes
                    // those 100 bytes.
                    var buffer = new byte[Math.Min(length, stream.Length)];
                    var read = 0;
                    while (read < buffer.Length) read += stream.Read(buffer, read, buffer.Length - read);
                    return md5.ComputeHash(buffer);
                }
            }, false));
        }

        private static string Md5(Func<MD5, byte[]> hash, bool upperCase)
        {
            try
            {
                using (var md5 = MD5.Create())
                {
                    // The 16 digest bytes become 32 lowercase hex characters; upperCase changes
                    // only the letter case.
                    var s = string.Concat(hash(md5).Select(b => b.ToString("x2")));
                    return upperCase ? s.ToUpper() : s;
                }
            }
            catch (Exception e)
            {
                LogHelper.Error("md5 error", e);
                return string.Empty;
            }
        }

        /// <summary>
        /// 解出只含一个文件的压缩包到 outPath
        /// </summary>
        public static bool UnZip(string zip, string outPath)
        {
            try
            {
                using (var file = new ZipFile(zip))
                {
                    // Directory entries are skipped. Only the first file entry is extracted, and
                    // any others are ignored.
                    var entry = file.Cast<ZipEntry>().FirstOrDefault(v => v.IsFile);
                    if (entry == null) return false;
                    using (var input = file.GetInputStream(entry))
                    using (var output = File.Create(outPath))
                    {
                        // File.Create replaces an existing file at outPath.
                        input.CopyTo(output);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LogHelper.Error("unzip error: " + zip, e);
                // Any exception, such as one from a corrupt archive, is logged and gives false.
                return false;
            }
        }

        /// <summary>
        /// 加密上传用: 逐字节异或, 与位置无关, 所以分块加密拼起来等于整体加密, 再做一次即还原
        /// </summary>
        public static byte[] Crypto(byte[] bytes)
        {
            return bytes.Select(b => (byte) (b ^ 0x5A)).ToArray();
        }

        public static bool VideoEngineExists()
        {
            // Resolved against the process's current directory, which can differ from the program
            // folder.
            return File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "VideoEngine", "VideoPlayer.exe"));
        }
    }
}
