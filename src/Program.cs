/*
 * Builds the main form, shows it in standalone mode and runs the message loop on it, so closing
 * that form ends the application.
 */
using System;
using System.Windows.Forms;

namespace PromptDictionary
{
    internal static class Program
    {
        /// <summary>
        /// 起動。最初の引数は辞書ファイルのパス（promptdict: で始まる起動URLのときは既定の辞書）。
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            string path = args.Length > 0 && !UrlProtocol.IsLaunchArg(args[0]) ? args[0] : null;
            var form = new PromptDictForm(path);
            form.ShowStandalone();
            Application.Run(form);
        }
    }
}
