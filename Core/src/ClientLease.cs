/*
 * Guards an addon store by first refusing to run while the game or the main launcher is running,
 * then holding client.lock open exclusively until disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
namespace BrabeRex.Lite {
    public sealed class ClientLease:IDisposable { readonly FileStream lease;
        /// <summary>
        /// Only checked on Windows; processes whose name cannot be read are skipped rather than
        /// failing the scan.
        /// </summary>
        public static void CheckProcesses() { if(Environment.OSVersion.Platform != PlatformID.Win32NT)return; foreach(var process in Process.GetProcesses()) using(process) { string name; try { name=process.ProcessName; } catch(InvalidOperationException) { continue; } catch(System.ComponentModel.Win32Exception) { continue; } if(name.Equals("Wow",StringComparison.OrdinalIgnoreCase) || name.Equals("brabeRex Launcher",StringComparison.OrdinalIgnoreCase) || name.Equals("brabeRex-Launcher",StringComparison.OrdinalIgnoreCase))throw new IOException("Закройте игру и основной лаунчер, включая значок в трее."); } }
        /// <summary>
        /// FileShare.None makes a second lease on the same store fail while this one is open;
        /// Dispose releases it.
        /// </summary>
        public ClientLease(string store){CheckProcesses();Directory.CreateDirectory(store);lease=new FileStream(FileInspection.Resolve(store,"client.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);} public void Dispose()=>lease.Dispose();}
}
