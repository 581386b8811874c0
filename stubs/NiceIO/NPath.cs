// Stand-in for the NiceIO path library: a normalised file system path and the file operations the build program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode
    {
        Native,
        Forward,
        Backward
    }

    public class NPath
    {
        // Forward slashes, no "." or empty parts; "." is the current directory.
        readonly string m_Path;

        public NPath(string path)
        {
            m_Path = Normalize(path);
        }

        static string Normalize(string path)
        {
            path = path.Replace('\\', '/');
            bool absolute = path.StartsWith("/");
            var parts = new List<string>();
            foreach (var part in path.Split('/'))
            {
                if (part == "" || part == ".")
                    continue;
                if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else if (part != ".." || !absolute)
                    parts.Add(part);
            }
            var joined = string.Join("/", parts);
            if (absolute)
                return "/" + joined;
            return joined == "" ? "." : joined;
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public override string ToString() => m_Path;
        public override bool Equals(object obj) => obj is NPath other && other.m_Path == m_Path;
        public override int GetHashCode() => m_Path.GetHashCode();

        public bool IsRelative => !m_Path.StartsWith("/");
        public bool IsCurrentDir => m_Path == ".";

        public NPath Combine(params NPath[] append)
        {
            var result = m_Path;
            foreach (var part in append)
            {
                if (!part.IsRelative)
                    throw new ArgumentException($"Cannot combine '{this}' with the absolute path '{part}'");
                result += "/" + part.m_Path;
            }
            return new NPath(result);
        }

        public NPath Parent => new NPath(m_Path + "/..");
        public string FileName => m_Path.Substring(m_Path.LastIndexOf('/') + 1);

        public string FileNameWithoutExtension
        {
            get
            {
                var dot = FileName.LastIndexOf('.');
                return dot > 0 ? FileName.Substring(0, dot) : FileName;
            }
        }

        /// <summary>
        /// The extension without its dot, or "" when there is none.
        /// </summary>
        public string Extension
        {
            get
            {
                var dot = FileName.LastIndexOf('.');
                return dot > 0 ? FileName.Substring(dot + 1) : "";
            }
        }

        public bool HasExtension(string extension) => string.Equals(Extension, extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);

        public NPath ChangeExtension(string extension)
        {
            var withoutExtension = Parent.Combine(FileNameWithoutExtension);
            extension = extension.TrimStart('.');
            return extension == "" ? withoutExtension : new NPath(withoutExtension.m_Path + "." + extension);
        }

        public NPath MakeAbsolute() => IsRelative ? new NPath(Path.GetFullPath(m_Path)) : this;

        string[] Parts => m_Path == "." ? new string[0] : m_Path.TrimStart('/').Split('/');

        /// <summary>
        /// Where one of the two paths is relative and the other not, both are made absolute.
        /// </summary>
        static void MakeComparable(ref NPath self, ref NPath other)
        {
            if (self.IsRelative != other.IsRelative)
            {
                self = self.MakeAbsolute();
                other = other.MakeAbsolute();
            }
        }

        public bool IsChildOf(NPath parent)
        {
            var self = this;
            MakeComparable(ref self, ref parent);
            var parts = self.Parts;
            var parentParts = parent.Parts;
            return parts.Length > parentParts.Length && parentParts.SequenceEqual(parts.Take(parentParts.Length));
        }

        public NPath RelativeTo(NPath basePath)
        {
            var self = this;
            MakeComparable(ref self, ref basePath);
            var parts = self.Parts;
            var baseParts = basePath.Parts;
            int common = 0;
            while (common < parts.Length && common < baseParts.Length && parts[common] == baseParts[common])
                common++;
            var relative = Enumerable.Repeat("..", baseParts.Length - common).Concat(parts.Skip(common));
            return new NPath(string.Join("/", relative));
        }

        public bool Exists(string append = null)
        {
            var path = append == null ? this : Combine(append);
            return File.Exists(path.m_Path) || Directory.Exists(path.m_Path);
        }

        public bool DirectoryExists() => Directory.Exists(m_Path);

        public NPath[] Files(string filter, bool recurse = false)
        {
            if (!DirectoryExists())
                return new NPath[0];
            return Directory.GetFiles(m_Path, filter, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderBy(f => f, StringComparer.Ordinal).Select(f => new NPath(f)).ToArray();
        }

        public NPath[] Files(bool recurse = false) => Files("*", recurse);

        public NPath[] Files(string[] extensions, bool recurse = false) => Files(recurse).Where(f => extensions.Any(f.HasExtension)).ToArray();

        public string ReadAllText() => File.ReadAllText(m_Path);

        public NPath WriteAllText(string contents)
        {
            Parent.CreateDirectory();
            File.WriteAllText(m_Path, contents);
            return this;
        }

        public NPath CreateDirectory()
        {
            Directory.CreateDirectory(m_Path);
            return this;
        }

        public NPath Delete()
        {
            if (Directory.Exists(m_Path))
                Directory.Delete(m_Path, true);
            else if (File.Exists(m_Path))
                File.Delete(m_Path);
            return this;
        }

        public NPath Copy(NPath destination)
        {
            destination.Parent.CreateDirectory();
            File.Copy(m_Path, destination.m_Path, true);
            return destination;
        }

        public long GetFileSize() => new FileInfo(m_Path).Length;

        public NPath SetLastWriteTimeUtc(DateTime time)
        {
            File.SetLastWriteTimeUtc(m_Path, time);
            return this;
        }

        public string InQuotes() => InQuotes(SlashMode.Native);

        public string InQuotes(SlashMode slashMode)
        {
            var path = m_Path;
            if (slashMode == SlashMode.Backward || (slashMode == SlashMode.Native && Path.DirectorySeparatorChar == '\\'))
                path = path.Replace('/', '\\');
            return "\"" + path + "\"";
        }

        public string InQuotesResolved(SlashMode slashMode) => MakeAbsolute().InQuotes(slashMode);
    }

    public static class NPathExtensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
    }
}
