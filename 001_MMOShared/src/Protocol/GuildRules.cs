namespace MMO.Shared.Protocol;

public static class GuildRules
{
    public const int EmblemCount = 8;
    public const int ColorCount = 8;
    public const int NameMinLength = 3;
    public const int NameMaxLength = 20;
    public const int MotdMaxLength = 200;

    // Letters joined by at most a space, hyphen or apostrophe: no leading,
    // trailing or doubled punctuation and no empty segment, so there is
    // exactly one spelling for every name.
    public static bool IsValidName(string name)
    {
        // The length check has to come first, because the later name[0] and last-character reads
        // assume at least one character.
        if (name == null || name.Length < NameMinLength || name.Length > NameMaxLength)
        {
            return false;
        }

        // Requiring letters at both ends means the loop never sees punctuation at either boundary.
        if (!char.IsLetter(name[0]) || !char.IsLetter(name[name.Length - 1]))
        {
            return false;
        }

        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // char.IsLetter accepts any Unicode letter, not only ASCII.
            var punct = c is ' ' || c is '\'' || c is '-';
            if (!char.IsLetter(c) && !punct)
            {
                return false;
            }

            // This rejects any two adjacent separators, for example "Ab -c".
            if (punct && i > 0
                      && name[i - 1] is (' ' or '\'' or '-'))
            {
                return false;
            }
        }

        return true;
    }
}
