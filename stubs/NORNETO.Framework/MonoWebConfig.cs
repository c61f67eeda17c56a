// Part of the stand-ins for running the module under Mono. Mono's System.Web reads its encoder
// setting through WebConfigurationManager on the first HttpUtility call, and that replaces the
// process's configuration system, so ConfigurationManager no longer sees the host's App.config
// (connection string, app key). Setting the encoder when this framework assembly loads keeps the
// host's configuration in force, as it is on .NET.
using System.Web.Util;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace NORNETO.Framework
{
    internal static class MonoWebConfig
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepHostConfiguration()
        {
            HttpEncoder.Current = new HttpEncoder();
        }
    }
}
