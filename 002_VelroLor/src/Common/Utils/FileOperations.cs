using System;
using System.IO;

namespace Common.Utils
{
    public static class FileOperations
    {
        /// <summary>
        /// True when both paths name the same file: their full paths are equal, case ignored.
        /// </summary>
        public static bool PathsEquals(string a, string b)
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}
