/*
 * Registers and unregisters a COM in-process server as a Windows credential provider, keeps a
 * product-version value under its own HKLM key, and deletes the installed DLL on uninstall.
 * Registration writes an entry under the HKLM Credential Providers key plus a CLSID entry with
 * InprocServer32 under HKCR, all through set_registry_value, which creates any missing keys.
 * Removal goes through delete_reg and DeleteSubKey, and their failures are swallowed. A separate
 * helper writes a .url desktop shortcut.
 */
using System;
using Microsoft.Win32;
using System.IO;


namespace ProviderInstaller
{
    class RegistryHelper
    {
        #region installer registry entries writer/eraser

        private static string NFC_LOGIN_MODULE_NAME = "NFPCredentialProvider";
        /// <summary>
        /// One GUID names both the Credential Providers entry and the CLSID key, so the two
        /// registrations stay linked through it.
        /// </summary>
        private static Guid NFC_MODULE_GUID = new Guid("20089F9F-0DED-4DA8-A5BA-5BD5103DF696");
        private static string installer_key_path = @"SOFTWARE\BRIVERIA\BRIVERIA NFC LOGON";

        /// <summary>
        /// Stores the string as the ProductVersion value and creates the key if it is missing.
        /// </summary>
        public static bool write_installer_reg(string productVersion)
        {
            return set_registry_value(Registry.LocalMachine, installer_key_path, "ProductVersion", productVersion);
        }

        public static bool delete_installer_reg()
        {
            bool success = false;
            RegistryKey localmachine = Registry.LocalMachine;
            // DeleteSubKey throws if the key is missing or still has subkeys. Either case is
            // ignored, and the DLL deletion below still runs.
            try
            {
                localmachine.DeleteSubKey(installer_key_path);
                localmachine.Close();
            }
            catch
            { }

            string destFile = Path.Combine(@"C:\Windows\System32", "NFPCredentialProvider.dll");

            try
            {
                if (File.Exists(destFile))
                    File.Delete(destFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Delete {0} error : {1}", destFile, ex.Message);
            }

            return success;
        }
        #endregion

        #region write/delete provider registry entries along installer process
        public static bool write_provider_reg()
        {
            bool success = false;
            string subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{" + NFC_MODULE_GUID.ToString() + "}";

            // Each write runs only if the previous one succeeded. The result is true only when all
            // four succeed, and a failure partway leaves the earlier keys in place. An empty value
            // name sets the key's default value.
            if (set_registry_value(Registry.LocalMachine, subkey, "", NFC_LOGIN_MODULE_NAME))
            {
                string clsidSubkey = @"CLSID\{" + NFC_MODULE_GUID.ToString() + "}";
                if (set_registry_value(Registry.ClassesRoot, clsidSubkey, "", NFC_LOGIN_MODULE_NAME))
                {
                    string inprocServerSubkey = @"CLSID\{" + NFC_MODULE_GUID.ToString() + @"}\InprocServer32";
                    // The InprocServer32 default value holds only the DLL file name with no
                    // folder, matching the file that the installer copies into System32.
                    if (set_registry_value(Registry.ClassesRoot, inprocServerSubkey, "", NFC_LOGIN_MODULE_NAME + ".dll") && set_registry_value(Registry.ClassesRoot, inprocServerSubkey, "ThreadingModel", "Apartment"))
                    {
                        success = true;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Removes only the Credential Providers entry and leaves the CLSID keys under HKCR
        /// untouched. Any exception becomes false.
        /// </summary>
        public static bool delete_provider_reg()
        {
            bool success = false;
            try
            {
                success = delete_reg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers", "{" + NFC_MODULE_GUID.ToString() + "}");
            }
            catch
            { }

            return success;
        }
        
        #endregion

        #region helper

        /// <summary>
        /// Returns true when the parent key is absent, since there is nothing to delete. If the
        /// parent exists but keyName does not, DeleteSubKeyTree throws, and the message is printed
        /// and false returned.
        /// </summary>
        public static bool delete_reg(RegistryKey rootKey, string subkeyRelativePath, string keyName)
        {
            bool success = true;
            try
            {
                if (rootKey.OpenSubKey(subkeyRelativePath) != null)
                {
                    rootKey.OpenSubKey(subkeyRelativePath, true).DeleteSubKeyTree(keyName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                success = false;
            }
            return success;
        }

        public static bool set_registry_value(RegistryKey rootKey, string subkeyRelativePath, string scalarValueKey, string value)
        {
            bool success = true;

            try
            {
                RegistryKey key;
                // The key is opened writable so SetValue is allowed, and CreateSubKey also creates
                // any missing intermediate keys.
                key = rootKey.OpenSubKey(subkeyRelativePath, true);
                if (key == null)
                {
                    key = rootKey.CreateSubKey(subkeyRelativePath);
                }

                // Writes a string value. Any exception, such as lacking permission, yields false.
                key.SetValue(scalarValueKey, value);
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        public static bool create_shortcut_to_desktop(string targetExePath, string workingDir)
        {
            bool ret = false;
            // For C:\Apps\Tool.exe the last backslash is at index 7, so the name starts at 8. The
            // last dot is at 12, so the name is Tool. A path with no backslash or no dot returns
            // false.
            int nameStartIdx = targetExePath.LastIndexOf(@"\") + 1;
            if (nameStartIdx <= 0)
            {
                return ret;
            }
            int nameEndIdx = targetExePath.LastIndexOf(@".");
            if (nameEndIdx < 0)
            {
                return ret;
            }
            string fileName = targetExePath.Substring(nameStartIdx, nameEndIdx - nameStartIdx);

            // Removes any same-named shortcut on the current user's desktop. The new one is
            // written to the public desktop, overwriting an existing file there.
            string desktopPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string linkFilePath = System.IO.Path.Combine(desktopPath, fileName + ".url");
            if (File.Exists(linkFilePath))
            {
                try { File.Delete(linkFilePath); }
                catch { }
            }

            string publicLinkFilePath = string.Format(@"C:\Users\Public\Desktop\{0}", fileName + ".url");
            if (!File.Exists(publicLinkFilePath))
            {
                try { File.Delete(publicLinkFilePath); }
                catch { }
            }

            using (System.IO.StreamWriter sw = new StreamWriter(publicLinkFilePath, false))
            {
                sw.WriteLine(@"[InternetShortcut]");
                sw.WriteLine(@"URL=file:///" + targetExePath);
                sw.WriteLine("IconIndex=0");
                string icon = targetExePath.Replace('\\', '/');
                sw.WriteLine("IconFile=" + icon);
                sw.WriteLine(string.Format("{0}={1}", "WorkingDirectory", workingDir));
                sw.Flush();
                sw.Close();
            }
            ret = true;
            return ret;
        }
        #endregion
    }
}
