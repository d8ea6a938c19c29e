// Stand-in, not the program's text. The real hidden strings of this holder are not known.
// Every property returns a placeholder chosen only by the kind of value its callers need:
// here the property's own name, since no caller parses these values.

namespace App.Awards;

public static class AppResources
{
    public static string SystemCheckAprsFi => nameof(SystemCheckAprsFi);
    public static string SystemCheckGithubOwnApp => nameof(SystemCheckGithubOwnApp);
    public static string SystemCheckNominatim => nameof(SystemCheckNominatim);
    public static string SystemCheckOpenMeteo => nameof(SystemCheckOpenMeteo);
    public static string SystemCheckSunspots => nameof(SystemCheckSunspots);
    public static string SystemCheckUsgsPathfinder => nameof(SystemCheckUsgsPathfinder);
}
