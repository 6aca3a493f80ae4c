using System;
using System.Windows.Forms;
namespace BrabeRex.Lite {
    internal static class Program {
        /// <summary>
        /// "--apply-update pid target work" installs a prepared update with no window; "--smoke [tab]" opens the window in smoke mode, on the given tab.
        /// </summary>
        [STAThread]
        static void Main(string[] args){
            if(args.Length>0&&args[0]=="--apply-update"){LiteUpdater.Apply(args);return;}
            Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            var smoke=args.Length>0&&args[0]=="--smoke";var form=new LauncherForm(smoke);
            if(smoke&&args.Length>1)form.SelectTab(int.Parse(args[1]));
            Application.Run(form);
        }
    }
}
