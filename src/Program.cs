/*
 * Extracts a gzip-compressed script embedded in the executable and runs it with Windows PowerShell
 * under administrator rights. Main either prints the payload's SHA-256 for the --verify-package
 * switch, or, when not elevated, relaunches the same executable through the runas verb and passes
 * back that copy's exit code; the elevated copy calls Install. Install copies the decompressed
 * payload into a fresh folder under Program Files, runs it, and deletes the folder afterwards.
 * Errors reach the user through Fail as a message box and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

internal static class Program
{
    private const string AppName = "3£";

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // The hash covers the decompressed script, not the gzip bytes, and prints as uppercase
            // hex with no separators.
            if (args.Length == 1 && args[0] == "--verify-package")
            {
                using (Stream payload = OpenPayload())
                using (SHA256 sha256 = SHA256.Create())
                {
                    Console.WriteLine(BitConverter.ToString(sha256.ComputeHash(payload)).Replace("-", ""));
                }
                return 0;
            }

            if (args.Length != 0)
            {
                throw new ArgumentException("Open this installer without command-line arguments.");
            }

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    // The relaunch passes no arguments, so the elevated copy gets past the
                    // argument check and reaches Install.
                    ProcessStartInfo start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location);
                    start.UseShellExecute = true;
                    start.Verb = "runas";
                    using (Process installer = Process.Start(start))
                    {
                        installer.WaitForExit();
                        return installer.ExitCode;
                    }
                }
            }

            return Install();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Native error 1223 from the elevation request becomes the exit code with no message
            // box; any other Win32 error shows one.
            if (ex.NativeErrorCode == 1223)
            {
                return ex.NativeErrorCode;
            }
            return Fail(ex.Message);
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    private static int Install()
    {
        // ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process; the special
        // folder is the fallback when it is unset.
        string programFiles = Environment.GetEnvironmentVariable("ProgramW6432")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // A new GUID per run makes the staging folder unique, and FileMode.CreateNew below fails
        // rather than overwrite an existing script.
        string staging = Path.Combine(programFiles, "3EWindows-Setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            string script = Path.Combine(staging, "3£Windows.ps1");
            using (Stream payload = OpenPayload())
            using (FileStream output = new FileStream(script, FileMode.CreateNew, FileAccess.Write))
            {
                payload.CopyTo(output);
            }

            string powerShell = Path.Combine(
                Environment.SystemDirectory,
                "WindowsPowerShell\\v1.0\\powershell.exe");
            // The quotes keep the script path as one argument if it contains spaces.
            string arguments = "-NoProfile -ExecutionPolicy RemoteSigned -File \"" + script + "\"";
            Console.WriteLine("Installing " + AppName + " for Windows...");

            ProcessStartInfo start = new ProcessStartInfo(powerShell, arguments);
            start.UseShellExecute = false;
            start.WorkingDirectory = staging;
            using (Process setup = Process.Start(start))
            {
                setup.WaitForExit();
                if (setup.ExitCode != 0)
                {
                    return Fail("Setup stopped with exit code " + setup.ExitCode + ". See the setup window for details.");
                }
            }

            return 0;
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the setup result or an
            // exception already in flight.
            try { Directory.Delete(staging, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static Stream OpenPayload()
    {
        Stream resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("3EWindows.Setup.gz");
        if (resource == null)
        {
            throw new InvalidDataException("The installer payload is missing.");
        }
        // Disposing the returned GZipStream also disposes the resource stream beneath it.
        return new GZipStream(resource, CompressionMode.Decompress);
    }

    private static int Fail(string message)
    {
        // Fail always returns 1, after the user dismisses the box.
        MessageBox.Show(message, AppName + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
    }
}
