// Stand-in for the ServerSync helper library, which no registry serves: it keeps the name, display name and
// versions it is given. Its version handshake runs over the game's network, which has no stand-in here.
namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;

        public ConfigSync(string name) => Name = name;

        public string DisplayName { get; set; }

        public string CurrentVersion { get; set; }

        public string MinimumRequiredVersion { get; set; }
    }
}
