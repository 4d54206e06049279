/*
 * Facts about the running tool. The title comes from the entry assembly's AssemblyTitle, or its
 * name when it has none.
 */
using System.Reflection;

namespace RallaLin.Shared.Variables
{
    public static class EnvironmentVariables
    {
        /// <summary>
        /// The running tool's title without spaces, used in file names and registry keys.
        /// </summary>
        public static string CurrentTitleCompressed
        {
            get
            {
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = assembly.GetName().Name;
                }

                return title.Replace(" ", string.Empty);
            }
        }
    }
}
