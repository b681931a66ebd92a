/*
 * Turns relative paths into full paths, preferring a location that already exists under the
 * working directory or the plugin assembly's folder.
 */
using System;
using System.IO;
using System.Reflection;
namespace RenvoLix
{
    internal static class RuntimePaths
    {
        public static string PluginDirectory
        {
            // Falls back to the working directory when the assembly location cannot be used.
            get { try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)??Environment.CurrentDirectory; } catch { return Environment.CurrentDirectory; } }
        }
        public static string Resolve(string relativePath)
        {
            if(string.IsNullOrWhiteSpace(relativePath)) return PluginDirectory;
            if(Path.IsPathRooted(relativePath)) return relativePath;
            string[] candidates={Path.Combine(Environment.CurrentDirectory,relativePath),Path.Combine(PluginDirectory,relativePath),Path.Combine(PluginDirectory,Path.GetFileName(relativePath))};
            // Tried in order: the working directory, the plugin folder, then the plugin folder
            // with only the file name. If none exists, the working-directory path is returned.
            foreach(string candidate in candidates) if(File.Exists(candidate)||Directory.Exists(candidate)) return Path.GetFullPath(candidate);
            return Path.GetFullPath(candidates[0]);
        }
    }
}
