/*
 * Verifies a directory tree against pinned SHA-256 hashes from IntegrityPins.Files, given the
 * tree's root as the only argument. Main rejects reparse points on the root, its ancestors and
 * each pinned file's directory chain, and requires every pinned path to stay inside the root. Any
 * failed check throws, and the catch turns it into a denied line and exit code 3; success prints
 * an OK line and returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

internal class IntegrityCheck
{
    private static string Hex(byte[] data)
    {
        return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Turns a failed condition into an exception, so Main's single catch handles every rejection
    /// the same way.
    /// </summary>
    private static void Need(bool okay)
    {
        if (!okay)
        {
            throw new InvalidDataException();
        }
    }

    private static int Main(string[] args)
    {
        try
        {
            Need(args.Length == 1);
            string root = Path.GetFullPath(args[0]);
            DirectoryInfo parent = new DirectoryInfo(root);
            while (parent != null)
            {
                Need((parent.Attributes & FileAttributes.ReparsePoint) == 0);
                parent = parent.Parent;
            }
            // The trailing separator keeps a sibling such as root2 from passing the prefix test
            // for root.
            string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            foreach (KeyValuePair<string, string> pair in IntegrityPins.Files)
            {
                string file = Path.GetFullPath(Path.Combine(root, pair.Key));
                Need(file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                Need(File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0);
                DirectoryInfo cursor = new DirectoryInfo(Path.GetDirectoryName(file));
                // Stops once the path is shorter than root, since the ancestors above root were
                // already checked before the loop.
                while (cursor != null && cursor.FullName.Length >= root.Length)
                {
                    Need((cursor.Attributes & FileAttributes.ReparsePoint) == 0);
                    cursor = cursor.Parent;
                }
                using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 hash = SHA256.Create())
                {
                    Need(Hex(hash.ComputeHash(stream)) == pair.Value);
                }
                if (file.EndsWith(".pyc", StringComparison.OrdinalIgnoreCase))
                {
                    // Rejects a .pyc file when the same name without its final c also exists, such
                    // as x.pyc beside x.py.
                    Need(!File.Exists(file.Substring(0, file.Length - 1)));
                }
            }
            Console.WriteLine("PKHUD-INTEGRITY-V1-OK");
            return 0;
        }
        catch
        {
            // Any exception lands here, including a missing argument, an unreadable file or a hash
            // mismatch.
            Console.WriteLine("PKHUD-INTEGRITY-V1-DENIED");
            return 3;
        }
    }
}
