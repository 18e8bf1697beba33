/*
 * Compiles gitignore-style exclusion rules into case-insensitive regular expressions. Each rule is
 * sorted into one of two lists: rules with a slash are matched against the relative path, and all
 * others against the bare name. Ausgeschlossen reports a hit from either list, and Keine is an
 * empty rule set that excludes nothing.
 */
using System.Text.RegularExpressions;

namespace FileBunker.Kern;

/// <summary>
/// Pfadausnahmen nach .gitignore-Art: * und ? innerhalb eines Namens, ** über Ordner hinweg.
/// Regeln mit / gelten für den relativen Pfad, alle anderen für den Namen.
/// </summary>
public sealed class Ausnahmen
{
    public static readonly Ausnahmen Keine=new(Array.Empty<string>());

    private readonly List<Regex> _namen=new();
    private readonly List<Regex> _pfade=new();

    public Ausnahmen(IEnumerable<string> regeln)
    {
        foreach(var r in regeln)
        {
            // Backslashes become slashes and outer slashes are removed, so "/build/" turns into
            // the name rule "build".
            var p=r.Trim().Replace('\\','/').Trim('/');
            // Blank lines and lines starting with # are ignored.
            if(p.Length==0||p.StartsWith('#'))continue;
            // The optional leading group lets a path rule match at any depth; for example,
            // "bin/Debug" also matches "src/bin/Debug".
            if(p.Contains('/'))
                _pfade.Add(new Regex("^(?:.*/)?"+Muster(p)+"$",
                    RegexOptions.IgnoreCase|RegexOptions.CultureInvariant));
            else
                _namen.Add(new Regex("^"+Muster(p)+"$",
                    RegexOptions.IgnoreCase|RegexOptions.CultureInvariant));
        }
    }

    public bool Leer=>_namen.Count==0&&_pfade.Count==0;

    public bool Ausgeschlossen(string relativ,string name)
        =>_namen.Any(r=>r.IsMatch(name))||_pfade.Any(r=>r.IsMatch(relativ));

    private static string Muster(string regel)
    {
        var s=new System.Text.StringBuilder();
        for(int i=0;i<regel.Length;i++)
        {
            var c=regel[i];
            // A double star becomes ".*" and may cross folders; a single star or a ? stays within
            // one segment.
            if(c=='*'&&i+1<regel.Length&&regel[i+1]=='*'){s.Append(".*");i++;}
            else if(c=='*')s.Append("[^/]*");
            else if(c=='?')s.Append("[^/]");
            else s.Append(Regex.Escape(c.ToString()));
        }
        return s.ToString();
    }
}
