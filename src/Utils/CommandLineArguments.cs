using System;
using System.Linq;

namespace Launcher.Utils
{
    /// <summary>
    /// The launcher is started as "launcher company module [arguments]", the arguments '&amp;'-separated,
    /// e.g. "productId=7&amp;launchAttemptId=9"; with no arguments it patches every installed module.
    /// </summary>
    public static class CommandLineArguments
    {
        public static string Company { get; private set; }
        public static string Module { get; private set; }
        public static string[] ModuleArguments { get; private set; } = new string[0];
        public static string ModuleArgumentsString { get; private set; } = string.Empty;

        /// <summary>
        /// The launcher's own arguments, to start the updated launcher with.
        /// </summary>
        public static string LauncherArgumentsString { get; private set; } = string.Empty;

        /// <summary>
        /// True when a company and a module are given.
        /// </summary>
        public static bool CacheCommandLineArgs()
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            LauncherArgumentsString = string.Join(" ", args);
            if (args.Length < 2)
                return false;

            Company = args[0];
            Module = args[1];
            ModuleArgumentsString = string.Join("&", args.Skip(2));
            ModuleArguments = ModuleArgumentsString.Split('&', StringSplitOptions.RemoveEmptyEntries);
            return true;
        }
    }
}
