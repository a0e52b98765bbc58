/*
 * Describes one prerequisite whose Result is 1 when met; IsInstalled replaces the result for .NET
 * Framework entries with a check against the installed framework.
 */
using System;

namespace WebInstaller.Model
{
    public class Prerequisite
    {
        public int Result { get; set; }

        public string Name { get; set; }

        public string Link { get; set; }

        public string LinkName { get; set; }

        /// <summary>
        /// Names without ".NET Framework" keep preResult unchanged; .NET entries give 1 when
        /// compatible, otherwise 8.
        /// </summary>
        public static int IsInstalled(String name, int preResult)
        {
            if (!name.Contains(".NET Framework"))
            {
                return preResult;
            }
            else
            {
                if (IsDotNetSatisfied(name))
                {
                    return 1;
                }

                return 8;
            }
        }

        private static Boolean IsDotNetSatisfied(String name)
        {
            // for example: converts  "Microsoft .NET Framework 4.8" to "NET48" and parse to enum.
            DotNetUtils.DotNetRelease dotNetRelease;
            // "Microsoft .NET Framework 4.7.2" becomes "NET472". If parsing fails, the enum's
            // default value is passed to IsCompatible.
            Enum.TryParse(name.Replace("Microsoft .NET Framework ", "NET").Replace(".", ""), out dotNetRelease);

            return DotNetUtils.IsCompatible(dotNetRelease);
        }
    }
}
