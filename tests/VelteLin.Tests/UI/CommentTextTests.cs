/*
 * Checks the text helpers behind comments with no server or UI: MentionParser's detection and
 * replacement of the token being typed, its resolving of posted mentions against a candidate list,
 * its splitting of text into mention and plain segments, and RelativeTime's age and date labels.
 */
using VelteLin.UI.ViewModels.Comments;

namespace VelteLin.Tests.UI;

public sealed class CommentTextTests
{
    private sealed record Person(string UserId, string DisplayName) : IMentionCandidate;

    private static readonly Person[] People = [new("u1", "Admin"), new("u2", "Admin Tan")];

    [Fact]
    public void The_draft_token_opens_only_after_a_space_and_a_pick_replaces_it()
    {
        Assert.Equal("ay", MentionParser.ActiveToken("hi @ay"));
        Assert.Equal("", MentionParser.ActiveToken("@"));
        Assert.Null(MentionParser.ActiveToken("mail foo@bar"));
        Assert.Null(MentionParser.ActiveToken("@ay\nsecond line"));
        Assert.Null(MentionParser.ActiveToken("@" + new string('a', 33)));

        Assert.Equal("hi @Ayşe Kaya ", MentionParser.ReplaceActiveToken("hi @ay", "Ayşe Kaya"));
        Assert.Equal("@Ayşe Kaya ", MentionParser.ReplaceActiveToken("", "Ayşe Kaya"));
    }

    [Fact]
    public void Posted_text_resolves_the_longest_names_once_and_splits_into_mention_seams()
    {
        // The expected ids show that the longer name "Admin Tan" wins over its prefix "Admin",
        // that matching ignores case, and that no id repeats.
        var ids = MentionParser.ResolveMentionedIds("@Admin Tan and @admin, not a@Admin Tan, @Admin Tanner", People);
        Assert.Equal(["u2", "u1"], ids);

        // Segmenting rewrites a mention typed in different case to the candidate's own spelling,
        // and leaves "@everyone", which names no candidate, in the plain text.
        var segments = MentionParser.Segment("hi @admin tan! @everyone", People);
        Assert.Equal(
            [("hi ", false), ("@Admin Tan", true), ("! @everyone", false)],
            segments.Select(s => (s.Text, s.IsMention)));
    }

    [Fact]
    public void Relative_times_step_from_seconds_to_a_date_and_bad_input_gives_no_label()
    {
        // Ago formats the moment that lies the given span before now as an ISO 8601 round-trip
        // string, so a negative span yields a future moment. That future moment still gets the
        // shortest label.
        static string Ago(TimeSpan age) => RelativeTime.Format((DateTimeOffset.Now - age).ToString("o"));

        Assert.Equal("az önce", Ago(TimeSpan.FromSeconds(10)));
        Assert.Equal("az önce", Ago(TimeSpan.FromMinutes(-5)));
        Assert.Equal("59 dk önce", Ago(TimeSpan.FromMinutes(59.9)));
        Assert.Equal("3 sa önce", Ago(TimeSpan.FromHours(3.5)));
        Assert.Equal("6 gün önce", Ago(TimeSpan.FromDays(6.9)));
        var old = DateTimeOffset.Now.AddDays(-30);
        Assert.Equal(old.ToString("d MMM yyyy"), RelativeTime.Format(old.ToString("o")));
        // FormatExact is given a UTC string, but the expected text is formatted from the local
        // value, so the label comes out in local time.
        Assert.Equal(old.ToString("d MMMM yyyy HH:mm"), RelativeTime.FormatExact(old.ToUniversalTime().ToString("o")));
        Assert.Equal("", RelativeTime.Format("not a date"));
        Assert.Equal("", RelativeTime.FormatExact(" "));
    }
}
