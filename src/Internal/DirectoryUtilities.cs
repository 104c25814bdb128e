using System;
using System.IO;

namespace NationalInstruments.VeriStand.Internal
{
    internal static class DirectoryUtilities
    {
        /// <summary>
        /// Where the client API's shared data lives (the macro schema under "Workspace Macro", the settings file):
        /// the folder of the library, which its data files are copied beside.
        /// </summary>
        public static string CommonApplicationData => Path.GetDirectoryName(new Uri(typeof(DirectoryUtilities).Assembly.CodeBase).LocalPath);
    }
}
