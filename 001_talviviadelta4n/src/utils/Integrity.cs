/*
 * Computes and checks content signatures for files and directory trees, with FileHash producing
 * each digest. A signature file holds the hash as text. Checking rehashes the current content and
 * compares it with the trimmed file text, throwing when the file is missing or differs. A
 * directory's hash is taken over a listing of every file's relative path and hash, so adding,
 * removing, renaming or editing any file changes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using talvivia.utils;

namespace talvivia.delta4n.utils
{
    /// <summary>
    /// MD5 signatures of files and directories. A directory's hash covers every file's relative
    /// path and content, in ordinal order of the paths.
    /// </summary>
    public class Integrity : IIntegrity
    {
        public void SaveFileSignature(string pFilePath, string pOutputPath)
        {
            File.WriteAllText(pOutputPath, HashFile(pFilePath));
        }

        public void SaveDirectorySignature(string pDirPath, string pOutputPath)
        {
            _SaveDirectorySignature(pDirPath, pOutputPath);
        }

        public void CheckFile(string pFilePath, string pSignaturePath)
        {
            Check(pFilePath, HashFile(pFilePath), pSignaturePath);
        }

        public void CheckDirectory(string pDirPath, string pSignaturePath)
        {
            Check(pDirPath, HashDirectory(pDirPath), pSignaturePath);
        }

        public string HashFile(string pFilePath)
        {
            return FileHash.HashFile(pFilePath);
        }

        public string HashDirectory(string pDirPath)
        {
            return _HashDirectory(pDirPath);
        }

        internal static void _SaveDirectorySignature(string pDirPath, string pOutputPath)
        {
            File.WriteAllText(pOutputPath, _HashDirectory(pDirPath));
        }

        internal static string _HashDirectory(string pDirPath)
        {
            string root = Path.GetFullPath(pDirPath);
            // Files in all subdirectories are included, but empty directories add nothing, so
            // trees that differ only in empty folders hash the same.
            List<string> files = new List<string>(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
            // Ordinal sorting makes the listing independent of enumeration order and of culture.
            files.Sort(StringComparer.Ordinal);

            StringBuilder content = new StringBuilder();
            foreach (string file in files)
            {
                // Cutting the root prefix and leading separator, then turning backslashes into
                // slashes, gives for root C:\app and file C:\app\sub\a.txt the entry sub/a.txt.
                string relative = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
                // Each file adds two newline-ended lines, its relative path and then its own hash;
                // this text, not the files' joined bytes, is what gets hashed below.
                content.Append(relative).Append('\n').Append(FileHash.HashFile(file)).Append('\n');
            }
            return FileHash.HashFile(new MemoryStream(Encoding.UTF8.GetBytes(content.ToString())));
        }

        /// <summary>
        /// Throws when the signature file is missing or holds another hash.
        /// </summary>
        private static void Check(string pPath, string pHash, string pSignaturePath)
        {
            if (!File.Exists(pSignaturePath))
            {
                throw new Exception("Signature file not found for " + pPath + ": " + pSignaturePath);
            }
            // Trim drops surrounding whitespace such as a trailing newline in the signature file;
            // the comparison itself is exact and case-sensitive.
            if (!pHash.Equals(File.ReadAllText(pSignaturePath).Trim()))
            {
                throw new Exception("Signature does not match for " + pPath + ": " + pSignaturePath);
            }
        }
    }
}
