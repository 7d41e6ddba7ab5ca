/*
 * Builds the display model for one posted comment and the small types its template binds to. The
 * constructor resolves the author through the user directory, sets ownership and mention flags,
 * formats both time labels, and splits the text into plain and mention segments. Reactions are
 * rebuilt by ApplyReactions, both at construction and whenever the thread replaces them after a
 * toggle. Each reaction pill carries a ReactionRequest naming its comment and emoji, which the
 * thread's toggle command receives as its parameter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Comments;

/// <summary>A single parsed seam of comment text — for mention highlighting.</summary>
public sealed class CommentSegment
{
  public CommentSegment(string text, bool isMention)
  {
    Text = text;
    IsMention = isMention;
  }

  public string Text { get; }

  public bool IsMention { get; }

  /// <summary>
  /// Inverse of IsMention, so a template can bind plain-text runs without a converter.
  /// </summary>
  public bool IsText => !IsMention;
}

/// <summary>One emoji's pill under a comment.</summary>
public sealed class CommentReactionViewModel
{
  public CommentReactionViewModel(
    CommentItemViewModel comment,
    CommentReactionSummary summary,
    UserDirectory directory)
  {
    Emoji = summary.Emoji;
    Count = summary.Count;
    Self = summary.Self;
    Request = new ReactionRequest(comment, summary.Emoji);
    // With no user ids the tooltip falls back to the emoji itself; otherwise it lists resolved
    // display names, e.g. two ids give "Ayla, Deniz".
    Tooltip = summary.UserIds.Count == 0
      ? summary.Emoji
      : string.Join(", ", summary.UserIds.Select(id => directory.Resolve(id, null).DisplayName));
  }

  public string Emoji { get; }

  public int Count { get; }

  public bool Self { get; }

  public string CountLabel => Count.ToString();

  public string Tooltip { get; }

  public ReactionRequest Request { get; }
}

/// <summary>Which comment and which emoji a reaction toggle is for.</summary>
public sealed class ReactionRequest
{
  public ReactionRequest(CommentItemViewModel comment, string emoji)
  {
    Comment = comment;
    Emoji = emoji;
  }

  public CommentItemViewModel Comment { get; }

  public string Emoji { get; }
}

/// <summary>A comment, already resolved against the directory for display.</summary>
public partial class CommentItemViewModel : ObservableObject
{
  private readonly UserDirectory _directory;

  /// <summary>
  /// Set by the template to open the emoji picker; the thread closes it through ClosePicker before
  /// sending a toggle.
  /// </summary>
  [ObservableProperty]
  private bool _isPickerOpen;

  public CommentItemViewModel(SceneBoardComment comment, UserDirectory directory)
  {
    _directory = directory;
    Id = comment.Id;
    Content = comment.Content;
    Author = directory.Resolve(comment.AuthorId, comment.AuthorName);
    // A blank author id never counts as own, even when the current user id is also blank.
    IsOwn = !string.IsNullOrWhiteSpace(comment.AuthorId)
      && comment.AuthorId == directory.CurrentUserId;
    TimeLabel = RelativeTime.Format(comment.CreatedAt);
    ExactTimeLabel = RelativeTime.FormatExact(comment.CreatedAt);
    // When there is no current user, a one-character NUL string is looked up instead of null.
    MentionsMe = comment.MentionedUserIds.Contains(directory.CurrentUserId ?? "\0");

    // Only names known to the directory become mention segments, longest names first; any other
    // @word stays in a plain run.
    foreach (CommentSegment segment in MentionParser.Segment(comment.Content, directory.Users))
    {
      Segments.Add(segment);
    }

    ApplyReactions(comment.Reactions);
  }

  public string Id { get; }

  public string Content { get; }

  public DirectoryUserViewModel Author { get; }

  /// <summary>Own comments get a remove affordance.</summary>
  public bool IsOwn { get; }

  public string TimeLabel { get; }

  public string ExactTimeLabel { get; }

  public bool MentionsMe { get; }

  public ObservableCollection<CommentSegment> Segments { get; } = new();

  public ObservableCollection<CommentReactionViewModel> Reactions { get; } = new();

  /// <summary>
  /// Each comment gets its own copy of the thread's static palette for its picker.
  /// </summary>
  public ObservableCollection<string> QuickEmojis { get; } =
    new(CommentThreadViewModel.QuickEmojis);

  public bool HasReactions => Reactions.Count > 0;

  public void ClosePicker()
  {
    IsPickerOpen = false;
  }

  public void ApplyReactions(IEnumerable<CommentReactionSummary> summaries)
  {
    // Clear-and-rebuild replaces the pills wholesale, so stale counts or Self flags never survive
    // a toggle.
    Reactions.Clear();
    foreach (CommentReactionSummary summary in summaries)
    {
      Reactions.Add(new CommentReactionViewModel(this, summary, _directory));
    }

    // HasReactions is computed, so it has to be raised by hand after the collection changes.
    OnPropertyChanged(nameof(HasReactions));
  }
}
