/*
 * Copies a directory tree recursively. Missing target folders are created, and files of the same
 * name in the target are overwritten. Files that exist only in the target are left in place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ralrorex.Shared
{
    public static class IOExtension
    {
        public static void CopyDir(string sourceDirectory, string targetDirectory)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
            DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);

            CopyAll(diSource, diTarget);
        }

        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // CreateDirectory does nothing if the folder already exists, so copying into an
            // existing tree works.
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                // The true flag overwrites a same-named file rather than throwing.
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                // Recursion goes one call deeper per folder level.
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }
    }
}
