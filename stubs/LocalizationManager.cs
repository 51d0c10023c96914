// Stand-in for the LocalizationManager helper library, which no registry serves: Load reads the calling
// plug-in's embedded translations/English.yml, "key: value" a line, into the game's localization.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            string resource = plugin.GetManifestResourceNames().Single(name => name.EndsWith("translations.English.yml"));
            using StreamReader reader = new StreamReader(plugin.GetManifestResourceStream(resource));
            while (reader.ReadLine() is string line)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    Localization.instance.AddWord(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
        }
    }
}
