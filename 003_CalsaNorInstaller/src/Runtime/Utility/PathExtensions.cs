/*
 * String helpers that split and join paths treating both backslash and forward slash as
 * separators, with no file system access. Joins always use a forward slash, so results mix
 * separators when given Windows-style input.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace CalsaNor.Installer.Runtime.Utility
{
    public static class PathExtensions
    {
        /// <summary>
        /// Cuts at the last separator: a/b/c.txt gives a/b, a/b/ gives a/b, and a path with no
        /// separator comes back unchanged.
        /// </summary>
        public static string getPlatformSafeParentFolderPath(this string path)
        {
            int lastSlash = path.LastIndexOfAny(new char[] { '\\', '/' });
            if (lastSlash != -1)
            {
                return path[0..lastSlash];
            }

            return path;
        }
        
        public static string getPlatformSafeParentFolderName(string path)
        {
            return Path.GetFileName(getPlatformSafeParentFolderPath(path));
        }

        /// <summary>
        /// Adds no check for existing separators, so joining a/ and b gives a//b.
        /// </summary>
        public static string platformSafeCombine(string mainPath, params string[] additionalPaths)
        {
            var outputPath = new StringBuilder(mainPath); 
            
            foreach (var additionalPath in additionalPaths)
            {
                outputPath.Append('/').Append(additionalPath);
            }

            return outputPath.ToString();
        }
        
        public static string getPlatformSafeFileName(string path)
        {
            int lastSlash = path.LastIndexOfAny(new char[] { '\\', '/' });
            if (lastSlash != -1)
            {
                return path.Substring(lastSlash+1);
            }

            return path;
        }

        /// <summary>
        /// x/Game.app gives Game; a name starting with a dot, such as .cfg, gives an empty string.
        /// </summary>
        public static string getPlatformSafeFileNameNoExtension(string path)
        {
            var noSlash = getPlatformSafeFileName(path);
            var lastDot = noSlash.LastIndexOf('.');
            if (lastDot != -1)
            {
                noSlash = noSlash.Substring(0, lastDot);
            }
            return noSlash;
        }

        /// <summary>
        /// Ordinal prefix match: /root/a with /root gives /a, keeping the leading separator.
        /// </summary>
        public static string getPlatformSafePathWithoutRootStub(string fullPath, string rootStubPath)
        {
            if (fullPath.StartsWith(rootStubPath, System.StringComparison.Ordinal))
            {
                return fullPath.Substring(rootStubPath.Length);
            }

            return fullPath;
        }
        
        public static string getPathLinuxStyle(string path)
        {
            return path.Replace('\\', '/');
        }
        
    }
}
