// Stand-in for Burn's host program: builds a bundle from its arguments, loads the bootstrapper
// application named in BurnHost.exe.config through BootstrapperApplicationFactory, starts it and
// waits for it to quit.
// Usage: BurnHost [-action install|uninstall|repair|...] [-display full|passive|none|embedded]
//                 [-var Name=Value]... [-package Id=Absent|Present]...
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var l_engine = new BurnEngine();
            LaunchAction l_action = LaunchAction.Install;
            Display l_display = Display.Full;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string[] l_pair = args[i + 1].Split(new[] { '=' }, 2);
                // Burn itself takes switches such as /uninstall, /repair, /quiet and /passive;
                // this stub reads only flag and value pairs, where an unknown flag and its value
                // are skipped.
                switch (args[i])
                {
                    case "-action": l_action = (LaunchAction)Enum.Parse(typeof(LaunchAction), args[i + 1], true); break;
                    case "-display": l_display = (Display)Enum.Parse(typeof(Display), args[i + 1], true); break;
                    case "-var": l_engine.Variables[l_pair[0]] = l_pair.Length > 1 ? l_pair[1] : ""; break;
                    case "-package": l_engine.Packages.Add(new System.Collections.Generic.KeyValuePair<string, PackageState>(l_pair[0], (PackageState)Enum.Parse(typeof(PackageState), l_pair[1], true))); break;
                }
            }
            try
            {
                var l_application = l_engine.Load(l_action, l_display);
                Console.WriteLine("Loaded " + l_application.GetType().FullName);
                ((IBootstrapperApplication)l_application).OnStartup();
                l_engine.Quitted.WaitOne();
            }
            catch (Exception l_err)
            {
                Console.WriteLine("The bootstrapper application stopped: " + l_err);
                return 1;
            }
            Console.WriteLine("Exit code: " + l_engine.ExitCode);
            return l_engine.ExitCode ?? 0;
        }
    }
}
