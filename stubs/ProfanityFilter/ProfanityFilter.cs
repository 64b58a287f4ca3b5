// Stand-in for the ProfanityFilter package: only the member Torridor calls. Matches a small
// built-in English word list case-insensitively as substrings, which suits short random codes.
namespace ProfanityFilter;

public sealed class ProfanityFilter
{
    private static readonly string[] Words =
    [
        "anal", "anus", "arse", "ass", "bastard", "bitch", "bollock", "boner", "boob", "bugger",
        "butt", "chink", "clit", "cock", "coon", "crap", "cum", "cunt", "damn", "dick",
        "dildo", "dyke", "fag", "fuck", "fuk", "gook", "homo", "jizz", "kike", "knob",
        "milf", "nazi", "negro", "nigga", "nigger", "penis", "piss", "poop", "porn", "prick",
        "pube", "pussy", "rape", "scrotum", "sex", "shit", "slut", "smeg", "spic", "tit",
        "turd", "twat", "vagina", "wank", "whore", "wtf", "xxx"
    ];

    public bool ContainsProfanity(string term)
    {
        if (string.IsNullOrEmpty(term))
            return false;
        return Words.Any(word => term.Contains(word, StringComparison.OrdinalIgnoreCase));
    }
}
