/*
 * Runs the wrapper in a separate csharp process, in a folder holding only the wrapper assembly,
 * its config and the JSON library, with LD_LIBRARY_PATH removed. The test then checks the printed
 * results of connecting without the native library.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EraApiWrapper;
using Xunit;

namespace Security.Tests
{
    // the ERA wrapper (002) without the ServerApi library
    public class WrapperTests
    {
        [Fact]
        public void ConnectWithoutTheServerApiLibrary()
        {
            // own process: without the library on any search path (assembly copied to an empty folder, no LD_LIBRARY_PATH)
            string dir = Path.Combine(Path.GetTempPath(), "wrappertest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                foreach (var file in new[] { "EraApiWrapper.dll", "EraApiWrapper.dll.config", "Newtonsoft.Json.dll" })
                    File.Copy(Path.Combine(bin, file), Path.Combine(dir, file));

                // Prints Connect's result, the loaded flag and the liveness check, then
                // disconnects and prints done, so a call that fails shows up as missing lines.
                var start = new ProcessStartInfo("csharp", "-r:EraApiWrapper.dll -e \"print(EraApiWrapper.G2_Server.Connect(\\\"127.0.0.1\\\", 1, \\\"u\\\", \\\"p\\\")); "
                    + "print(EraApiWrapper.G2_LoadLibrary.loaded); print(EraApiWrapper.G2_Server.isConnectionAlive()); EraApiWrapper.G2_Server.Disconnect(); print(\\\"done\\\");\"")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                start.EnvironmentVariables.Remove("LD_LIBRARY_PATH");
                using (var p = Process.Start(start))
                {
                    string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // Standard output is read before standard error, and each line is trimmed of
                    // stray whitespace such as a carriage return before the four expected values
                    // are compared.
                    Assert.Equal(new[] { "ServerApiLoadFailure", "False", "False", "done" }, output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
                }
            }
            finally
            {
                // Removes the temporary folder and its copies even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
