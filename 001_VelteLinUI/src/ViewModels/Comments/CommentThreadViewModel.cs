/*
 * Drives one comments panel against whichever ICommentSource was last attached. Attach resets the
 * draft, popup and error, reloads the list and starts the directory load without awaiting it.
 * Submit, delete and reaction toggles call the source, then patch the local list instead of
 * reloading it. Submit and delete share IsBusy so they cannot overlap; the toggle does not touch
 * IsBusy. Every draft edit re-raises CanSubmit and recomputes the @mention candidates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Comments;

/// <summary>
/// One reusable comments panel — the same class serves a scene's board
/// comments and a standalone edit's share comments, by swapping the source.
/// </summary>
public partial class CommentThreadViewModel : ObservableObject
{
  /// <summary>
  /// Quick-react palette: a handful of one-click emojis on the picker button.
  /// </summary>
  public static readonly string[] QuickEmojis = { "👍", "🎉", "❤️", "👀", "🔥", "✅" };

  private readonly UserDirectory _directory;
  /// <summary>
  /// Null until Attach runs; every command returns early while it is null.
  /// </summary>
  private ICommentSource? _source;

  public CommentThreadViewModel(UserDirectory directory)
  {
    _directory = directory;
    Emojis = new ObservableCollection<string>(QuickEmojis);
  }

  public ObservableCollection<CommentItemViewModel> Comments { get; } = new();

  /// <summary>The quick-react emojis shown on each comment's picker button.</summary>
  public ObservableCollection<string> Emojis { get; }

  /// <summary>One-click candidates while a trailing <c>@name</c> token is being typed.</summary>
  public ObservableCollection<DirectoryUserViewModel> MentionCandidates { get; } = new();

  [ObservableProperty]
  private string _draft = string.Empty;

  [ObservableProperty]
  private bool _isBusy;

  [ObservableProperty]
  private bool _showMentionPopup;

  [ObservableProperty]
  private string _errorMessage = string.Empty;

  public bool HasComments => Comments.Count > 0;

  /// <summary>
  /// Example: three comments give "YORUMLAR (3)".
  /// </summary>
  public string CountLabel => Comments.Count == 0 ? "YORUMLAR" : $"YORUMLAR ({Comments.Count})";

  /// <summary>
  /// Computed, so OnDraftChanged and OnIsBusyChanged raise it.
  /// </summary>
  public bool CanSubmit => !IsBusy && !string.IsNullOrWhiteSpace(Draft);

  /// <summary>Point the panel at a new owner and load its comments.</summary>
  public void Attach(ICommentSource source)
  {
    _source = source;
    // Clearing the draft runs OnDraftChanged, which also empties the mention candidates.
    Draft = string.Empty;
    ShowMentionPopup = false;
    ErrorMessage = string.Empty;
    Refresh();
    // The task is discarded, so the comments built by Refresh use the directory as it stands at
    // that moment.
    _ = _directory.EnsureLoadedAsync();
  }

  public void Refresh()
  {
    Comments.Clear();
    // With no source the panel simply ends up empty.
    foreach (SceneBoardComment comment in _source?.Load() ?? Array.Empty<SceneBoardComment>())
    {
      Comments.Add(new CommentItemViewModel(comment, _directory));
    }

    RaiseListChanged();
  }

  [RelayCommand]
  private async Task SubmitAsync()
  {
    string content = Draft.Trim();
    // IsBusy is checked again because the command can still be invoked while a call is in flight.
    if (_source == null || content.Length == 0 || IsBusy)
    {
      return;
    }

    IsBusy = true;
    ErrorMessage = string.Empty;
    try
    {
      // Mentions are resolved from the trimmed text actually being posted, so names deleted from
      // the draft are not sent.
      IReadOnlyList<string> mentions =
        MentionParser.ResolveMentionedIds(content, _directory.Users);
      SceneBoardComment? comment = await _source.AddAsync(content, mentions);
      // A null result adds nothing, yet the draft is still cleared below.
      if (comment != null)
      {
        Comments.Add(new CommentItemViewModel(comment, _directory));
        RaiseListChanged();
      }

      Draft = string.Empty;
      ShowMentionPopup = false;
    }
    catch (Exception ex)
    {
      // On failure the draft is left intact, because the reset lines were skipped.
      ErrorMessage = ex.Message;
    }
    finally
    {
      IsBusy = false;
    }
  }

  [RelayCommand]
  private async Task DeleteAsync(CommentItemViewModel? item)
  {
    if (_source == null || item == null || IsBusy)
    {
      return;
    }

    IsBusy = true;
    ErrorMessage = string.Empty;
    try
    {
      await _source.DeleteAsync(item.Id);
      // The row is removed only after the source delete succeeds.
      Comments.Remove(item);
      RaiseListChanged();
    }
    catch (Exception ex)
    {
      ErrorMessage = ex.Message;
    }
    finally
    {
      IsBusy = false;
    }
  }

  [RelayCommand]
  private async Task ToggleReactionAsync(ReactionRequest? request)
  {
    if (_source == null || request?.Comment == null || string.IsNullOrWhiteSpace(request.Emoji))
    {
      return;
    }

    CommentItemViewModel target = request.Comment;
    // The picker closes before the await, so it does not stay open while the call runs.
    target.ClosePicker();
    try
    {
      SceneBoardComment? comment =
        await _source.ToggleReactionAsync(target.Id, request.Emoji);
      if (comment != null)
      {
        // Only this comment's pills are replaced; the rest of the list is untouched.
        target.ApplyReactions(comment.Reactions);
      }
    }
    catch (Exception ex)
    {
      ErrorMessage = ex.Message;
    }
  }

  [RelayCommand]
  private void InsertMention(DirectoryUserViewModel? user)
  {
    if (user == null)
    {
      return;
    }

    // Setting Draft re-runs the candidate search, which can reopen the popup for the text after
    // the new "@", so the popup is closed after the assignment, not before it.
    Draft = MentionParser.ReplaceActiveToken(Draft, user.DisplayName);
    ShowMentionPopup = false;
  }

  private void UpdateMentionCandidates(string draft)
  {
    string? token = MentionParser.ActiveToken(draft);
    if (token == null)
    {
      ShowMentionPopup = false;
      MentionCandidates.Clear();
      return;
    }

    MentionCandidates.Clear();
    foreach (DirectoryUserViewModel user in _directory.Search(token, 8))
    {
      MentionCandidates.Add(user);
    }

    // A bare "@" yields an empty token that still searches; the popup opens only when something
    // matched.
    ShowMentionPopup = MentionCandidates.Count > 0;
  }

  /// <summary>
  /// Generated hook for the Draft property.
  /// </summary>
  partial void OnDraftChanged(string value)
  {
    OnPropertyChanged(nameof(CanSubmit));
    UpdateMentionCandidates(value);
  }

  partial void OnIsBusyChanged(bool value)
  {
    OnPropertyChanged(nameof(CanSubmit));
  }

  private void RaiseListChanged()
  {
    OnPropertyChanged(nameof(HasComments));
    OnPropertyChanged(nameof(CountLabel));
  }
}
