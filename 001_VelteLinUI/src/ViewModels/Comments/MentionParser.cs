using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VelteLin.UI.ViewModels.Comments;

/// <summary>
/// The @mention vocabulary, in one place: how a draft's in-progress
/// <c>@name</c> token is detected, how a pick replaces it, and how a posted
/// comment is split back into text and mention seams for rendering.
/// </summary>
public static class MentionParser
{
  /// <summary>
  /// The text after the last <c>@</c>, or null when the draft does not end in
  /// a mention. Empty-string tokens count — that is the <c>@|</c> moment the
  /// autocomplete exists for. A line break or more than 32 characters closes
  /// the token; an <c>@</c> typed mid-word ("foo@bar") does not open one.
  /// </summary>
  public static string? ActiveToken(string draft)
  {
    if (string.IsNullOrEmpty(draft))
    {
      return null;
    }

    int at = draft.LastIndexOf('@');
    if (at < 0)
    {
      return null;
    }

    // An @ preceded by a non-space is part of a word such as an address, not a mention.
    if (at > 0 && !char.IsWhiteSpace(draft[at - 1]))
    {
      return null;
    }

    string rest = draft[(at + 1)..];
    // Example: "@" followed by 33 characters gives null, so a long stray @ stops driving
    // autocomplete.
    if (rest.Contains('\n') || rest.Length > 32)
    {
      return null;
    }

    return rest;
  }

  /// <summary>Swap the active <c>@token</c> for <c>@name </c>.</summary>
  public static string ReplaceActiveToken(string draft, string displayName)
  {
    if (string.IsNullOrEmpty(draft))
    {
      return "@" + displayName + " ";
    }

    // With no @ the name is appended; otherwise the text from the last @ is replaced, e.g. "hi
    // @ay" with "Ayşe Kaya" becomes "hi @Ayşe Kaya ".
    int at = draft.LastIndexOf('@');
    return at < 0
      ? draft + "@" + displayName + " "
      : draft[..at] + "@" + displayName + " ";
  }

  /// <summary>
  /// User ids whose <c>@Name</c> actually appears in the content. Longest
  /// names match first, so <c>@Admin Tan</c> is not swallowed by a user named
  /// <c>Admin</c>.
  /// </summary>
  public static IReadOnlyList<string> ResolveMentionedIds(
    string content,
    IEnumerable<IMentionCandidate> users)
  {
    var ids = new List<string>();
    List<IMentionCandidate> candidates = OrderedByNameLength(users)
      .Where(u => !string.IsNullOrWhiteSpace(u.DisplayName) && !string.IsNullOrWhiteSpace(u.UserId))
      .ToList();

    for (int i = 0; i < content.Length; i++)
    {
      // Only an @ at the start or after whitespace opens a mention, matching the rule in
      // ActiveToken.
      if (content[i] != '@' || (i > 0 && !char.IsWhiteSpace(content[i - 1])))
      {
        continue;
      }

      IMentionCandidate? match = candidates.FirstOrDefault(
        u => MatchesName(content, i + 1, u.DisplayName));
      if (match != null)
      {
        // A repeated mention of one user adds the id once.
        if (!ids.Contains(match.UserId))
        {
          ids.Add(match.UserId);
        }

        // Skips the matched name so nothing inside it is read as the start of another mention; the
        // loop's i++ covers the @.
        i += match.DisplayName.Length;
      }
    }

    return ids;
  }

  /// <summary>
  /// The display path: text broken into plain runs and highlighted mention
  /// seams. Only recognised names get seamed — <c>@everything</c> stays
  /// plain text.
  /// </summary>
  public static IReadOnlyList<CommentSegment> Segment(
    string content,
    IEnumerable<IMentionCandidate> users)
  {
    if (string.IsNullOrEmpty(content))
    {
      return Array.Empty<CommentSegment>();
    }

    var names = OrderedByNameLength(users)
      .Select(u => u.DisplayName)
      .Where(n => !string.IsNullOrWhiteSpace(n))
      .ToList();

    var segments = new List<CommentSegment>();
    var run = new StringBuilder();

    for (int i = 0; i < content.Length;)
    {
      if (content[i] == '@' && (i == 0 || char.IsWhiteSpace(content[i - 1])))
      {
        // Names are tried longest first, so the first hit is the longest one that fits here.
        string? name = names.FirstOrDefault(name => MatchesName(content, i + 1, name));
        if (name != null)
        {
          if (run.Length > 0)
          {
            segments.Add(new CommentSegment(run.ToString(), false));
            run.Clear();
          }

          // The seam holds the directory's spelling of the name, not the casing typed in the
          // content.
          segments.Add(new CommentSegment("@" + name, true));
          // Advances past the @ plus the name; the whole match goes into one segment.
          i += name.Length + 1;
          continue;
        }
      }

      run.Append(content[i]);
      i++;
    }

    if (run.Length > 0)
    {
      segments.Add(new CommentSegment(run.ToString(), false));
    }

    return segments;
  }

  private static bool MatchesName(string content, int start, string name)
  {
    int end = start + name.Length;
    if (end > content.Length
      || string.Compare(content, start, name, 0, name.Length, StringComparison.CurrentCultureIgnoreCase) != 0)
    {
      return false;
    }

    // "@Admin Tan" must not match inside "@Admin Tanner".
    return end == content.Length || (!char.IsLetterOrDigit(content[end]) && content[end] != '_');
  }

  private static IEnumerable<IMentionCandidate> OrderedByNameLength(
    IEnumerable<IMentionCandidate> users)
  {
    // A null display name sorts as length 0, last, and is filtered out afterwards by the callers.
    return users.OrderByDescending(u => u.DisplayName?.Length ?? 0);
  }
}
