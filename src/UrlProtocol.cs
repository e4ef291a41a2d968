/*
 * Checks whether a command-line argument is a promptdict: launch URL, and registers or removes
 * that scheme under the current user's class keys. Register writes a display name, an empty "URL
 * Protocol" value, an icon and an open command, which passes the URL to the executable as "%1".
 * Both methods report success by returning null and failure by returning the exception message.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PromptDictionary
{
    /// <summary>
    /// promptdict: URL スキームの判定と登録。
    /// 登録先は HKCU＝管理者権限なしで <c>URL:PromptDictionary</c> の関連付けを行う。
    /// </summary>
    internal static class UrlProtocol
    {
        public const string SCHEME = "promptdict";

        private const string KEY = @"Software\Classes\" + SCHEME;

        public static bool IsLaunchArg(string arg)
        {
            // Case-insensitive prefix test on "promptdict:"; a null argument returns false.
            return arg != null && arg.StartsWith(SCHEME + ":", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>HKCU への登録。失敗時はメッセージを返す（null＝成功）。</summary>
        public static string Register()
        {
            try
            {
                string exe = Application.ExecutablePath;
                using (RegistryKey root = Registry.CurrentUser.CreateSubKey(KEY))
                {
                    root.SetValue("", "URL:PromptDictionary");
                    // An empty "URL Protocol" value is what Windows looks for to treat the key as
                    // a URL scheme handler.
                    root.SetValue("URL Protocol", "");
                    using (RegistryKey icon = root.CreateSubKey("DefaultIcon"))
                        icon.SetValue("", "\"" + exe + "\",0");
                    // Quoting "%1" delivers the whole URL as one argument even if it contains
                    // spaces.
                    using (RegistryKey cmd = root.CreateSubKey(@"shell\open\command"))
                        cmd.SetValue("", "\"" + exe + "\" \"%1\"");
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>登録解除（無ければ no-op）。失敗時はメッセージを返す。</summary>
        public static string Unregister()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KEY))
                {
                    // A missing key counts as already unregistered and returns success.
                    if (k == null) return null;
                }
                // Passing false means the key vanishing between the check and this delete does not
                // throw.
                Registry.CurrentUser.DeleteSubKeyTree(KEY, false);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
