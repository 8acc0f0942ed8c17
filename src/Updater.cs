/*
 * Stops the running main program, applies files staged in a temporary folder under the user's
 * application data, and starts the program again. Main kills the processes first, then ApplyUpdate
 * deletes the paths listed in a "todelete" file and moves each staged file to the same relative
 * path under the application folder. It then removes the staging folder and refreshes the
 * uninstall registry entry and the shell icon cache. OpenPlayer ends both the success and the
 * failure path, passing on exit code 1 when applying failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Dimmer_Updater
{
    class Updater
    {
        /// <summary>
        /// The folder holding the running executable; every staged and listed path is resolved
        /// relative to it.
        /// </summary>
        private static readonly string appDir = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
        private static readonly string tmpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sample Vendor", "Dimmer", "tmp");
        private const string mainProcess = "Dimmer";
        /// <summary>
        /// Uninstall entry whose version, date and size UpdateRegistry rewrites, opened in the
        /// 64-bit view of the machine hive.
        /// </summary>
        private const string registryPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0D3F983F-A857-462A-82A3-01830D70C37F}_is1";
        private const string VersionRegistryKey = "DisplayVersion";
        private const string InstallDateRegistryKey = "InstallDate";
        private const string EstimatedSizeRegistryKey = "EstimatedSize";
        static void Main(string[] args)
        {
            // The program's files must not be in use when they are deleted or replaced, so its
            // processes are ended first.
            KillMainProcess();
            ApplyUpdate();
        }

        private static void ApplyUpdate()
        {
            try
            {
                var sourceDir = new DirectoryInfo(tmpDir);

                // With no staging folder there is nothing to apply, so the program is only
                // restarted.
                if (!sourceDir.Exists)
                {
                    OpenPlayer();
                    return;
                }

                var toDeleteFile = new FileInfo(Path.Combine(tmpDir, "todelete"));

                if (toDeleteFile.Exists)
                {
                    // One relative path per line; trimming each entry also strips Windows carriage
                    // returns. If reading fails, the single empty entry resolves to the
                    // application folder itself and IsInAppDir skips it.
                    foreach (var file in ReadFromTextFile(toDeleteFile.FullName).Trim().Split('\n'))
                    {
                        var listedFile = new FileInfo(Path.Combine(appDir, file.Trim()));
                        // Entries that resolve outside the application folder, such as "..\x", are
                        // skipped.
                        if (!IsInAppDir(listedFile.FullName))
                        {
                            continue;
                        }
                        var parent = listedFile.Directory;
                        if (listedFile.Exists)
                        {
                            listedFile.Delete();
                        }
                        // A folder left empty is removed, but only that one level, not its empty
                        // ancestors.
                        if (parent.Exists && !Directory.EnumerateFileSystemEntries(parent.FullName).Any())
                        {
                            parent.Delete();
                        }
                    }
                    toDeleteFile.Delete();
                }

                foreach (var file in sourceDir.GetFiles("*", SearchOption.AllDirectories))
                {
                    // Cutting the staging path from the file's folder gives the relative folder:
                    // tmp\plugins\a.dll lands at appDir\plugins\a.dll, and a file directly in tmp
                    // lands in appDir.
                    var rootPath = Path.Combine(appDir, file.DirectoryName.Replace(tmpDir, "").Trim(Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(rootPath);
                    // MoveTo fails when the target exists, so the old file is deleted first;
                    // File.Delete does nothing when there is no file.
                    File.Delete(Path.Combine(rootPath, file.Name));
                    file.MoveTo(Path.Combine(rootPath, file.Name));
                }

                // Reached only after every move succeeds; if one throws, the catch also skips the
                // registry and icon steps.
                sourceDir.Delete(true);

                UpdateRegistry();
                ClearIconsCache();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
            OpenPlayer();
        }

        private static void UpdateRegistry()
        {
            try
            {
                var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(registryPath, true);

                if (key != null)
                {
                    key.SetValue(VersionRegistryKey, FileVersionInfo.GetVersionInfo(Path.Combine(appDir, "Dimmer.exe")).ProductVersion, RegistryValueKind.String);
                    key.SetValue(InstallDateRegistryKey, DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                    // Total file bytes stored as kilobytes, e.g. 5,242,880 bytes becomes 5120.
                    key.SetValue(EstimatedSizeRegistryKey, GetDirectorySize(appDir) / 1024, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        private static void ClearIconsCache()
        {
            try
            {
                // Runs ie4uinit -show in a hidden window so the shell refreshes its icon cache;
                // failures are ignored.
                Process.Start(new ProcessStartInfo()
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "ie4uinit.exe",
                    Arguments = "-show"
                });
            }
            catch { }
        }

        private static bool IsInAppDir(string path)
        {
            // The root ends in exactly one separator so a sibling such as "AppOld" does not pass
            // as inside "App"; case is ignored as in Windows paths.
            var root = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static long GetDirectorySize(string path)
        {
            string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            long size = 0;
            foreach (string file in files)
            {
                size += new FileInfo(file).Length;
            }
            return size;
        }
        private static string ReadFromTextFile(string filePath)
        {
            TextReader reader = null;
            try
            {
                // Any read failure yields an empty string instead of an exception.
                reader = new StreamReader(filePath, new UTF8Encoding(false));
                return reader.ReadToEnd();
            }
            catch
            {
                return "";
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        private static void OpenPlayer()
        {
            try
            {
                Process.Start(Path.Combine(appDir, "Dimmer.exe"));
                // Reached only if the start succeeds, and exits with the code ApplyUpdate set.
                Environment.Exit(Environment.ExitCode);
            }
            catch { }
        }

        private static void KillMainProcess()
        {
            var processes = Process.GetProcessesByName(mainProcess);
            foreach (var process in processes)
            {
                process.Kill();
                process.WaitForExit();
            }
            // Short pause after the kills before any files are touched.
            Thread.Sleep(50);
        }
    }
}
