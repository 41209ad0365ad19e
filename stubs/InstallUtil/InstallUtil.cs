// Stand-in for InstallUtil, the host of the installer custom actions. Mono's installutil.exe
// never gives its installers a Context (so no /name=value parameter reaches them) and calls
// Install for /u as well; this host does what the Windows installer does for the actions:
//   mono InstallUtil.exe [/u] ASSEMBLY [/name=value ...]
// Each [RunInstaller(true)] Installer gets an InstallContext holding the parameters; install
// runs Install then Commit, and Rollback on all of them when one fails; /u runs Uninstall.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallUtilStandIn
{
    public class Program
    {
        public static int Main(string[] pArgs)
        {
            bool uninstall = false;
            string assembly = null;
            List<string> parameters = new List<string>();
            foreach (string arg in pArgs)
            {
                if (arg == "/u" || arg == "/uninstall")
                    uninstall = true;
                else if (arg.StartsWith("/"))
                    parameters.Add(arg);
                else
                    assembly = arg;
            }
            if (assembly == null)
            {
                Console.Error.WriteLine("usage: mono InstallUtil.exe [/u] ASSEMBLY [/name=value ...]");
                return 1;
            }

            List<Installer> installers = new List<Installer>();
            foreach (Type type in Assembly.LoadFrom(assembly).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (typeof(Installer).IsAssignableFrom(type) && run != null && run.RunInstaller)
                {
                    Installer installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = new InstallContext();
                    foreach (string parameter in parameters)
                    {
                        int equals = parameter.IndexOf('=');
                        if (equals < 0)
                            installer.Context.Parameters[parameter.Substring(1)] = "true";
                        else
                            installer.Context.Parameters[parameter.Substring(1, equals - 1)] = parameter.Substring(equals + 1);
                    }
                    installers.Add(installer);
                }
            }

            Dictionary<Installer, IDictionary> states = new Dictionary<Installer, IDictionary>();
            try
            {
                foreach (Installer installer in installers)
                {
                    states[installer] = new Hashtable();
                    Console.WriteLine((uninstall ? "Uninstall: " : "Install: ") + installer.GetType().FullName);
                    if (uninstall)
                        installer.Uninstall(states[installer]);
                    else
                        installer.Install(states[installer]);
                }
                if (!uninstall)
                {
                    foreach (Installer installer in installers)
                        installer.Commit(states[installer]);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Failed: " + e.Message);
                if (!uninstall)
                {
                    foreach (Installer installer in states.Keys)
                    {
                        Console.WriteLine("Rollback: " + installer.GetType().FullName);
                        installer.Rollback(states[installer]);
                    }
                }
                return 1;
            }
            Console.WriteLine("Done.");
            return 0;
        }
    }
}
