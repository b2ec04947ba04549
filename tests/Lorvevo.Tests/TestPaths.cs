/*
 * Finds the repository root by walking up from the test binaries until a folder holds the solution
 * file, then builds paths into its stubs folder.
 */
using System;
using System.IO;

namespace Lorvevo.Tests
{
    internal static class TestPaths
    {
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "Lorvevo.slnx")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        public static string Stub(string name) => Path.Combine(RepoRoot, "stubs", name);
    }
}
