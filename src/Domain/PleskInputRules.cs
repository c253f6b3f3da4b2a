namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// Input screening shared by translation and credential validation, so a value editable in the
/// panel can never reach Plesk's request-corruption faults.
/// </summary>
public static class PleskInputRules
{
    // The two non-characters named by the sanitisation requirement.
    private const char NonCharacterFffe = '\uFFFE';
    private const char NonCharacterFfff = '\uFFFF';

    /// <summary>
    /// Whether a value is free of control characters, non-characters, and unpaired UTF-16
    /// surrogates, all of which abort the batch-export stage silently.
    /// </summary>
    public static bool IsSendable(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // char.IsControl is also true for tab, CR and LF, so multi-line or tabbed values are
            // refused too.
            if (char.IsControl(c) || c is NonCharacterFffe or NonCharacterFfff)
            {
                return false;
            }

            if (char.IsHighSurrogate(c))
            {
                // A high surrogate at the end of the string, or followed by anything but a low
                // surrogate, is unpaired.
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                {
                    return false;
                }

                // Skip the low half so it is not later rejected as a lone low surrogate.
                i++;
            }
            else if (char.IsLowSurrogate(c))
            {
                return false;
            }
        }

        return true;
    }
}
