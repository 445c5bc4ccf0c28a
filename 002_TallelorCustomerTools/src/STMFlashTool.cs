/*
 * Installs the flash programmer tooling and records where its command-line executable lives.
 * InstallTool unpacks a bundled installer zip from LocalPath into a temporary folder and runs the
 * installer. It then hands off to SelectSTMToolExecutable, which first tries the fixed default
 * location through CheckDefaultPath and otherwise asks the user to pick the file. Whichever path
 * is accepted is stored in the main view model's settings and saved. On Linux,
 * ConfigureLinuxPermissions then adds a password-free sudo rule for that exact binary.
 */
using Tallelor.System;
using Tallelor.Utility;
using System.Diagnostics;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Tallelor.CustomerTools
{
    internal class STMFlashTool : TorviNixToolBase
    {
        public STMFlashTool() : base()
        {
            // These set the text and flags the base tool exposes for this install-type package.
            PackageType = "Software Install";
            CanInstall = true;
            InstallText = "This process will install the STM DFU Firmware Flash Tools on your local OS to support installing Firmware Packages.";
        }

        public override async Task InstallTool(IToolViewModel toolVM)
        {

            string pathToScript;
            string zipPath;
            string executable;
            string args;
            bool admin;
            // Both branches extract with overwrite enabled, so leftovers from an earlier run are
            // replaced, and First throws if the archive holds no file with the expected extension.
            // Any OS other than Linux and Windows returns without installing anything.
            if (OperatingSystem.IsLinux())
            {
                pathToScript = Path.Combine(LocalPath, "stm_installer_linux.zip");
                zipPath = Path.Combine(LocalPath, "TempExtract");
                ZipFile.ExtractToDirectory(pathToScript, zipPath, true);
                var file = Directory.GetFiles(zipPath, "*.linux", SearchOption.AllDirectories).ToList();
                executable = file.First();
                args = "";
                admin = false;
            }
            else if (OperatingSystem.IsWindows())
            {
                pathToScript = Path.Combine(LocalPath, "stm_installer_win64.zip");
                zipPath = Path.Combine(LocalPath, "TempExtract");
                ZipFile.ExtractToDirectory(pathToScript, zipPath, true);
                var file = Directory.GetFiles(zipPath, "*.exe", SearchOption.AllDirectories).ToList();
                executable = file.First();
                args = "";
                // Only the Windows installer is started with the runas verb, which asks for
                // elevation.
                admin = true;
            }
            else
                return;

            var process = ProcessUtility.CreateProcessInWindow(executable, args);
            if (admin)
                process.StartInfo.Verb = "runas";
            process.Start();
            // Selection waits for the installer to exit, because the default-path check can only
            // succeed once the installed files exist; the extraction folder is removed only after
            // selection finishes.
            await process.WaitForExitAsync();
            await SelectSTMToolExecutable(toolVM);
            Directory.Delete(zipPath, true);
        }

        internal async Task SelectSTMToolExecutable(IToolViewModel toolVM)
        {
            // If the executable already sits at the default location, no prompt is shown at all.
            if (CheckDefaultPath(toolVM))
                return;

            bool selecting = true;
            while (selecting)
            {
                string? path = await toolVM.MainViewModel.FileLocatorAsync("Select STM32CubeProgrammer Directory", "", "Executable", "");
                // A null result means the picker was dismissed; the dialog's boolean answer
                // decides whether the loop asks again or stops.
                if (path == null)
                {
                    selecting = await toolVM.MainViewModel.Dialog.ShowDialog("No directory selected", "Try again", "Cancel");
                }
                else if (path.Contains("STM32_Programmer_CLI"))
                {
                    // Acceptance is a substring test on the whole path, so any path containing the
                    // executable name, with or without .exe, is stored.
                    toolVM.MainViewModel.Settings.STMExecutable = path;
                    toolVM.MainViewModel.SaveSettings();
                    ConfigureLinuxPermissions(path);
                    return;
                }
                else
                {
                    selecting = await toolVM.MainViewModel.Dialog.ShowDialog("STM32CubeProgrammer directory was not selected", "Try again", "Cancel");
                }
            }
        }

        internal static bool CheckDefaultPath(IToolViewModel toolVM)
        {
            string defaultPath = GetDefaultPath();
            // Existence is the only test; the file's contents are not inspected before it is saved
            // as the setting.
            if (File.Exists(defaultPath))
            {
                toolVM.MainViewModel.Settings.STMExecutable = defaultPath;
                toolVM.MainViewModel.SaveSettings();
                ConfigureLinuxPermissions(defaultPath);
                return true;
            }

            return false;
        }

        internal static string GetDefaultPath()
        {
            string fileName = "STM32_Programmer_CLI";

            string cubeProgrammerPath = string.Empty;
            // Only Linux gets the home-relative path; every other OS, macOS included, gets the
            // .exe name and the Program Files path. With HOME set to /home/u, the Linux result is
            // the install folder under /home/u followed by bin and the executable name.
            if (OperatingSystem.IsLinux())
            {
                // ExpandEnvironmentVariables reads the %NAME% form on every platform, which is why
                // HOME is written that way here.
                cubeProgrammerPath = global::System.Environment.ExpandEnvironmentVariables(@"%HOME%/STMicroelectronics/STM32Cube/STM32CubeProgrammer");
            }
            else
            {
                fileName += ".exe";
                cubeProgrammerPath = global::System.Environment.ExpandEnvironmentVariables(@"C:\Program Files\STMicroelectronics\STM32Cube\STM32CubeProgrammer");
            }
            return Path.Combine(cubeProgrammerPath, "bin", fileName);
        }

        /// <summary>
        /// Adds a sudoers entry letting the current user run only the given executable, as it is
        /// now, without a password; does nothing off Linux.
        /// </summary>
        internal static void ConfigureLinuxPermissions(string executablePath)
        {
            if (OperatingSystem.IsLinux())
            {
                // USER should be first login name to workstation.
                string user = Environment.GetEnvironmentVariable("USER");

                // The user name and path are pasted unescaped into quoted shell text, so a value
                // that could end a quote or start a substitution makes the method return without
                // any message.
                if (!IsSafeForShell(user, executablePath))
                    return;

                // Create the sudoer file in a temp directory. When file is written, the
                // bash process will exit.
                var tempFilePath = Path.GetTempFileName();
                // The inner bash -c is needed because a plain sudo echo with > would open the
                // sudoers file as the unprivileged user. The entry holds the executable's digest,
                // since the file sits where the user can replace it.
                File.WriteAllText(tempFilePath, $"sudo bash -c \"echo '{user} ALL=(ALL) NOPASSWD: sha256:{Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(executablePath)))} {executablePath}' > /etc/sudoers.d/99_sudo_open_pv_{user}\"");

                // Run the script within the temp directory in a new terminal window. This is so the user can verify
                // actions and for proper variable context when running sudo.
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "/bin/bash";
                    process.StartInfo.Arguments = "-c \"" + "xterm -fs 14 -fa DejaVuSansMono -e 'bash " + tempFilePath + "'";
                    process.StartInfo.UseShellExecute = false;
                    process.Start();
                    // Waiting here keeps the temp script on disk until the terminal running it has
                    // closed.
                    process.WaitForExit();

                    // Delete the temp file
                    File.Delete(tempFilePath);
                }
            }
        }

        private static bool IsSafeForShell(string user, string executablePath)
        {
            // A null user passes, and so does an empty one, since the pattern allows zero
            // characters; a name containing a space, such as "a b", fails.
            if (user != null && !Regex.IsMatch(user, "^[A-Za-z0-9._-]*$"))
                return false;
            // A null path passes; otherwise any quote, dollar sign, backtick, backslash or line
            // break rejects it.
            return executablePath == null || executablePath.IndexOfAny(new[] { '\'', '"', '$', '`', '\\', '\r', '\n' }) < 0;
        }
    }
}
