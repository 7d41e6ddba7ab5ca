using System;

namespace VelteLin.UI.ViewModels.Comments;

/// <summary>
/// Comment timestamps for humans: a relative label for the list, and the
/// exact minute for the mouseover.
/// </summary>
public static class RelativeTime
{
  public static string Format(string iso)
  {
    if (!TryParse(iso, out DateTimeOffset moment))
    {
      return string.Empty;
    }

    // A future timestamp gives a negative age and so reads as "az önce".
    TimeSpan age = DateTimeOffset.Now - moment;
    if (age.TotalSeconds < 45)
    {
      return "az önce";
    }

    if (age.TotalMinutes < 60)
    {
      // Truncated, not rounded: 59.9 minutes shows "59 dk önce".
      return $"{(int)age.TotalMinutes} dk önce";
    }

    if (age.TotalHours < 24)
    {
      return $"{(int)age.TotalHours} sa önce";
    }

    if (age.TotalDays < 7)
    {
      return $"{(int)age.TotalDays} gün önce";
    }

    // Past a week, a date reads truer than a bare day count.
    return moment.ToLocalTime().ToString("d MMM yyyy");
  }

  public static string FormatExact(string iso)
  {
    return TryParse(iso, out DateTimeOffset moment)
      ? moment.ToLocalTime().ToString("d MMMM yyyy HH:mm")
      : string.Empty;
  }

  private static bool TryParse(string iso, out DateTimeOffset moment)
  {
    moment = default;
    // A blank or unparseable string makes both labels empty rather than throwing; parsing uses the
    // current culture.
    return !string.IsNullOrWhiteSpace(iso)
      && DateTimeOffset.TryParse(iso, out moment);
  }
}
