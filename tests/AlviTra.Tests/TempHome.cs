/*
 * Gives each test a private temp folder as its home by pointing HOME, XDG_DATA_HOME and
 * XDG_CONFIG_HOME at it. On Unix these variables are where .NET finds the user, local application
 * data and application data folders. Dispose restores the old values and deletes the folder.
 */
using System;
using System.IO;

namespace AlviTra.Tests
{
    /// <summary>
    /// Tests marked Collection("Environment") run one at a time and not alongside other
    /// collections, since they all change the same process environment.
    /// </summary>
    [CollectionDefinition("Environment", DisableParallelization = true)]
    public class EnvironmentCollection
    {
    }

    /// <summary>
    /// A temp folder as HOME, with Documents, LocalApplicationData and ApplicationData in it
    /// </summary>
    public sealed class TempHome : IDisposable
    {
        private static readonly string[] Variables = { "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME" };
        /// <summary>
        /// Field initializers run before the constructor body, so these are the values from before
        /// the overrides; a null entry means the variable was unset.
        /// </summary>
        private readonly string[] saved = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);

        /// <summary>
        /// Each instance gets a new folder with the 'alvitra' prefix under the system temp folder.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("alvitra").FullName;
        public string AlviTraDir => Path.Combine(Root, "Documents", "Telrebex", "AlviTra");
        public string LocalAppData => Path.Combine(Root, "local");
        public string AppData => Path.Combine(Root, "config");

        public TempHome()
        {
            Directory.CreateDirectory(Path.Combine(Root, "Documents"));
            Directory.CreateDirectory(LocalAppData);
            Directory.CreateDirectory(AppData);
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        }

        public string Folder(params string[] parts)
        {
            // Creates every missing level and returns the full path; a folder that already exists
            // is reused.
            return Directory.CreateDirectory(Path.Combine(Root, Path.Combine(parts))).FullName;
        }

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++)
            {
                // Setting a saved null removes the variable again.
                Environment.SetEnvironmentVariable(Variables[i], saved[i]);
            }
            // Deletes the folder recursively, along with everything the test wrote.
            Directory.Delete(Root, true);
        }
    }
}
