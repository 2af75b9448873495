/*
 * Entry point: runs the custom bootstrapper UI through the WiX managed host, then returns 0.
 */
using WixToolset.BootstrapperApplicationApi;
using System.Reflection;

[assembly: AssemblyVersion("2.0.1.0")]

namespace FIDODeviceKeyManagerUI
{
    class Program
    {
        static int Main()
        {
            ManagedBootstrapperApplication.Run(new CustomBootstrapperApplication());
            return 0;
        }
    }
}
