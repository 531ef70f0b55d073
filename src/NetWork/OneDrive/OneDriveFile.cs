/*
 * Models one entry of a remote drive listing, filled from JSON fields, and wraps the calls made on
 * it through the owning OneDriveUser and an HTTP API. Folder entries list their children through
 * User.GetFilesByPath. GetDownloadPathAndFile walks that tree recursively to map each local target
 * path to the remote file to fetch, and refuses names that would resolve outside the chosen
 * directory. Delete and CreateFolder send requests carrying the user's token. CreateFolder first
 * resolves a missing Id by listing the parent folder, which is the case for objects built by
 * GetSuperFile. User must be set before any of these calls.
 */
using AlsaLix.Tools;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;

namespace AlsaLix.NetWork.OneDrive
{
    class OneDriveFile
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("path")]
        public string Path { get; set; }
        [JsonProperty("size")]
        public long Size { get; set; }
        /// <summary>
        /// Raw folder flag from JSON; Folder treats only the value 1 as a folder. Being private, it
        /// is read through its JsonProperty attribute.
        /// </summary>
        [JsonProperty("dir")]
        private int _dir;
        [JsonProperty("fileName")]
        public string FileName { get; set; }
        [JsonProperty("downloadLink")]
        public string DownloadLink { get; set; }
        [JsonProperty("createTime")]
        public string CreateTime { get; set; }

        /// <summary>
        /// Text after the last dot, or the whole name when it has none: "a.tar.gz" gives "gz",
        /// "readme" gives "readme".
        /// </summary>
        public string Suffix => FileName.Split('.').Last();
        public bool Folder => _dir == 1;

        public OneDriveUser User { get; set; }

        public async Task<List<OneDriveFile>> GetChildrenAsync()
        {
            // Files have no children, so callers get null rather than an empty list.
            if (!Folder) return null;
            return await User.GetFilesByPath(Path);
        }

        /// <summary>
        /// Returns local path to remote file pairs for this entry and everything under it, where
        /// path is the directory to place it in.
        /// </summary>
        public async Task<Dictionary<string, OneDriveFile>> GetDownloadPathAndFile(string path)
        {
            var ret = new Dictionary<string, OneDriveFile>();
            // Each call creates its own base directory, so nested folders are created level by
            // level as the recursion passes target down. A folder with no children adds no
            // entries, and its own directory is not created here.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            var target = GetChildPath(path, FileName);
            // A name that resolves outside path, for example "../x" or an absolute path, yields
            // null, and the entry and its whole subtree are skipped.
            if (target == null) return ret;
            if (!Folder)
            {
                ret.Add(target, this);
                return ret;
            }

            var files = await GetChildrenAsync();
            foreach (var file in files)
            {
                // Children download into this folder's target, so each level of recursion adds one
                // path segment.
                foreach (var f in await file.GetDownloadPathAndFile(target))
                {
                    ret.Add(f.Key ,f.Value);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns basePath combined with name only if the full result is basePath itself or lies
        /// beneath it, else null. Trailing separators are trimmed so "dl" and "dl/" compare equal,
        /// and the check ignores case. Example: base "dl" with name "a.txt" passes; name "../../x"
        /// resolves above dl and returns null.
        /// </summary>
        private static string GetChildPath(string basePath, string name)
        {
            var combined = System.IO.Path.Combine(basePath, name);
            var separators = new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
            var baseFull = System.IO.Path.GetFullPath(basePath).TrimEnd(separators);
            var full = System.IO.Path.GetFullPath(combined).TrimEnd(separators);
            // Appending a separator to baseFull keeps a sibling such as "dl2" from passing as a
            // child of "dl".
            if (full.Equals(baseFull, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(baseFull + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return combined;
            return null;
        }

        public async Task Delete()
        {
            // The response is not read, so the call completes without reporting whether the delete
            // succeeded.
            var url = $"http://api.filesquare.example/onedrive/delete?token={User.User.Token}&user={User.Id}&path={Path.UrlEncode()}";
            await new HttpClient().GetAsync(url);
        }

        public async Task CreateFolder(string name)
        {
            if (!Folder) return;
            // Objects built by GetSuperFile carry no Id, so it is looked up by listing the parent
            // path and matching this Path exactly. A found Id is kept on this object; if none
            // matches, the method returns without sending a request.
            if (string.IsNullOrEmpty(Id))
            {
                var list = await User.GetFilesByPath(Path.GetSuperPath());
                Id = list.FirstOrDefault(v => v.Path == Path)?.Id;
                if (string.IsNullOrEmpty(Id)) return;
            }

            var url = $"http://api.filesquare.example/onedrive/cFolder?token={User.User.Token}&user={User.Id}&id={Id}&name={name.UrlEncode()}";
            await new HttpClient().GetAsync(url);
        }

        /// <summary>
        /// Builds a folder entry for the parent path with the same User but no Id or FileName;
        /// CreateFolder on it resolves the Id first.
        /// </summary>
        public OneDriveFile GetSuperFile()
        {
            return new OneDriveFile
            {
                _dir = 1,
                Path = Path.GetSuperPath(),
                User = User
            };
        }
    }
}
