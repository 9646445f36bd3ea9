using System.Text.RegularExpressions;

namespace TradeAssistant.Core;

/// <summary>Short replies can be saved, but must not be silently converted into commercial facts.</summary>
public static class MessageRelevance
{
    /// <summary>
    /// Only a whole reply made of courtesy phrases matches; the timeout bounds evaluation on long
    /// input.
    /// </summary>
    public static bool IsCourtesy(string text)
        => Regex.IsMatch(text.Trim(),
            "^(好的|好|收到|明白|我问问|等一下|稍等|晚点说|晚点给你|你有什么要问的[？?]?|谢谢|ok(?:ay)?|thanks|thank you|got it|will check)[。.!！\\s]*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static bool IsActionable(AssistCandidate c, string text)
    {
        if (IsCourtesy(text)) return false;
        // Text already labelled as needing explanation is kept but not treated as a fact.
        if (c.Field == "Other" && c.Label == "尚需解释的原文") return false;
        return true;
    }
}
