/*
 * Command-line installer for a credential provider DLL. With a single -install:<version> argument
 * it registers the provider, then copies matching DLLs from an architecture folder beside the
 * executable into System32, then records the version. With -uninstall it removes the registry
 * entries and the DLL. All registry work goes through RegistryHelper.
 */
using System;
using System.IO;

namespace ProviderInstaller
{
    class Program
    {
        private static string version_ = "VERSION";
        /// <summary>
        /// Named group VERSION captures the text after -install: up to the first comma, so
        /// -install:2.1.0 gives 2.1.0 and -install:2.1,x gives 2.1. A bare -install: does not
        /// match, because at least one character is required.
        /// </summary>
        private static string pattern_ = @"-install:(?<" + version_ + @">[^,]+)";

        static void Main(string[] args)
        {
            if (1 != args.Length)
            {
                Console.WriteLine("no arguement");
                System.Threading.Thread.Sleep(2 * 1000);
                return;
            }

            bool isOS64Bit = Environment.Is64BitOperatingSystem;

            Console.WriteLine("ARGUMENT[0] = {0}", args[0]);
            if (args[0].StartsWith("-install:"))
            {
                System.Text.RegularExpressions.Regex regEx = new System.Text.RegularExpressions.Regex(pattern_);

                if (!regEx.IsMatch(args[0]))
                {
                    Console.WriteLine("Installed failed");
                    return;
                }

                // The registration result is not checked, so the file copy runs even if the
                // registry writes fail.
                RegistryHelper.write_provider_reg();

                System.Reflection.Assembly exe = System.Reflection.Assembly.GetEntryAssembly();
                string sourceDirectory = Path.GetDirectoryName(exe.Location);
                // The OS bitness, not the process bitness, picks the x64 or x86 subfolder.
                if (isOS64Bit)
                    sourceDirectory += "\\x64";
                else
                    sourceDirectory += "\\x86";

                Console.WriteLine(string.Format("CurrentDir : {0}", sourceDirectory));

                string[] files = Directory.GetFiles(sourceDirectory);
                foreach (string s in files)
                {
                    string fileName = Path.GetFileName(s).ToLower();
                    // Only this test uses the lowercased name, so Provider.DLL matches while the
                    // destination keeps its original casing.
                    if (fileName.EndsWith(@"provider.dll"))
                    {
                        string destFile = Path.Combine(@"C:\Windows\System32", Path.GetFileName(s));

                        try
                        {
                            // File.Copy without overwrite throws when the target exists, so the
                            // old file is deleted first. A failure on one file is logged and the
                            // loop moves on.
                            if (File.Exists(destFile))
                                File.Delete(destFile);

                            File.Copy(s, destFile);

                            Console.WriteLine("copy {0} to {1}", s, destFile);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("copy {0} error : {1}", s, ex.Message);
                        }
                    }
                }

                System.Text.RegularExpressions.Match m = regEx.Match(args[0]);

                string productVersion = m.Groups[version_].Value;
                RegistryHelper.write_installer_reg(productVersion);

                System.Threading.Thread.Sleep(3 * 1000);
            }
            else if (1 == args.Length)
            {
                // Case-insensitive comparison; any other argument only reaches the final pause.
                if (args[0].ToLower() == "-uninstall")
                {
                    RegistryHelper.delete_provider_reg();
                    RegistryHelper.delete_installer_reg();

                    System.Threading.Thread.Sleep(2 * 1000);
                }
            }

            System.Threading.Thread.Sleep(2 * 1000);
        }
    }
}
