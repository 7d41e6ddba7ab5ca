/*
 * Handles dragging episode rows between season cards. Drag enter and over allow Move only when the
 * data holds a readable payload, and they mark the season under the pointer with a drop-target
 * class. Drag leave clears that class, and drop resolves the episode and target season, then calls
 * the view model's move command. The episode is looked up from the payload first, then from the
 * visual tree around the event source. The season is found from the source's card ancestry, then
 * by checking season containers against the position. Sabotage-note add, Enter-to-add and delete
 * events go to view model commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.Core.Models;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

// Stays out of the build (README): the season drag-and-drop and sabotage-note handlers of another
// design of this page, over an EpisodeItemViewModel, Episode, SabotageNote and EpisodeDragPayload
// (AnimeId) and MoveEpisode, BeginDrag, AddSabotage and DeleteSabotage commands that no file holds.
public partial class EpisodesView : UserControl
{
    private void RegisterDropHandlers()
    {
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        ClearDropSeasonTargets();
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not EpisodesViewModel vm)
            return;

        // Cleared first, so the highlight also disappears on drops that fail.
        ClearDropSeasonTargets();

        if (!TryGetDropEpisode(e, vm, out var item))
        {
            vm.StatusText = "Could not read the episode drag payload.";
            vm.IsError = true;
            return;
        }

        // A season found at the drop point takes precedence over the card that encloses the
        // source.
        if (TryGetSeasonDropTarget(e, out var targetSeasonKey))
        {
            vm.MoveEpisodeCommand.Execute((item.Episode, targetSeasonKey));
            return;
        }

        if (e.Source is Visual sourceVisual
            && sourceVisual.FindAncestorOfType<Border>() is { Name: "SeasonCard" } seasonCard)
        {
            // If the card's DataContext is not a season, this falls back to the season that
            // already holds the item, which moves it into its own season.
            var target = seasonCard.DataContext is SeasonGroupViewModel sourceSeason
                ? sourceSeason
                : vm.Seasons.FirstOrDefault(s => s.Episodes.Contains(item));

            if (target is not null)
            {
                vm.MoveEpisodeCommand.Execute((item.Episode, target.Key));
                return;
            }
        }

        // Any other drop only shows a hint, so IsError is reset.
        vm.StatusText = "Bırak: bölümü hedef sezonun üzerine bırakın.";
        vm.IsError = false;
    }

    private void OnAddSabotage(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: EpisodeItemViewModel item } top)
            return;

        if (DataContext is not EpisodesViewModel vm)
            return;

        // The editor's live text is preferred; the bound NewSabotageNoteText is used when no
        // editor is found.
        var text = FindInlineEditor(top)?.Text ?? item.NewSabotageNoteText;
        vm.AddSabotageCommand.Execute((item.Episode, text));
    }

    private void OnNoteKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: EpisodeItemViewModel item } top)
            return;

        if (e.Key != Key.Enter)
            return;

        // FindInlineEditor returns the sender itself when it is the note editor.
        var text = FindInlineEditor(top)?.Text ?? top.Text;
        item.NewSabotageNoteText = text ?? string.Empty;
        // Whitespace-only text is stored but not submitted, and the key is left unhandled.
        if (string.IsNullOrWhiteSpace(item.NewSabotageNoteText))
            return;

        if (DataContext is not EpisodesViewModel vm)
            return;

        vm.AddSabotageCommand.Execute((item.Episode, item.NewSabotageNoteText));
        // Marked handled only after a note was submitted.
        e.Handled = true;
    }

    private void OnDeleteSabotage(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SabotageNote note } || DataContext is not EpisodesViewModel vm)
            return;

        vm.DeleteSabotageCommand.Execute(note);
    }

    private void OnDragEpisode(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not EpisodesViewModel vm)
            return;

        if (sender is not Visual visual)
            return;

        var point = e.GetCurrentPoint(visual);
        // Only a left-button press starts a drag.
        if (!point.Properties.IsLeftButtonPressed)
            return;

        // e.Source is tried first because it is the element actually pressed; the sender is the
        // fallback.
        if (TryGetEpisodeItem(e.Source ?? sender, out var item))
        {
            e.Handled = true;
            vm.BeginDragCommand.Execute(item.Episode);
        }
    }

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        ApplyAllowedDropEffect(e);
        UpdateSeasonHighlight(sender, e);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        ApplyAllowedDropEffect(e);
        UpdateSeasonHighlight(sender, e);
    }

    private void UpdateSeasonHighlight(object? sender, DragEventArgs e)
    {
        ClearDropSeasonTargets();

        if (TryGetSeasonDropTarget(e, out var seasonKey))
        {
            HighlightSeasonDrop(seasonKey);
        }
    }

    private static void ApplyAllowedDropEffect(DragEventArgs e)
    {
        e.Handled = true;
        // The effect depends only on whether the payload can be read, not on whether the pointer
        // is over a season.
        if (TryReadDropPayload(e.DataTransfer, out _, out _))
            e.DragEffects = DragDropEffects.Move;
        else
            e.DragEffects = DragDropEffects.None;
    }

    private bool TryGetDropEpisode(
        DragEventArgs e,
        EpisodesViewModel vm,
        out EpisodeItemViewModel item)
    {
        // The payload is tried first, then the source's data context and ancestors, then its
        // descendants.
        if (TryReadDropPayload(e.DataTransfer, out _, out var episode)
            && episode is not null
            && TryFindEpisodeItem(vm, episode, out item))
        {
            return true;
        }

        if (e.Source is Control src && TryGetEpisodeItem(src, out item))
            return true;

        if (e.Source is Avalonia.Visual visual
            && FindDescendant(visual, c => c.DataContext is EpisodeItemViewModel result) is { DataContext: EpisodeItemViewModel resolved })
        {
            item = resolved;
            return true;
        }

        // The out value is meaningful only when true is returned.
        item = null!;
        return false;
    }

    public static bool TryReadDropPayload(
        IDataTransfer? transfer,
        out int animeId,
        out Episode episode)
    {
        animeId = 0;
        episode = null!;

        if (transfer is null)
            return false;

        var idItem = transfer.TryGetValue(EpisodeDragPayload.AnimeIdFormat);
        // The id is taken only when it parses and is positive; otherwise animeId stays 0.
        if (idItem is { Length: > 0 } && long.TryParse(idItem, out var rawId) && rawId > 0)
            animeId = (int)rawId;

        // Falls back to plain text when the episode format is absent.
        var payload = transfer.TryGetValue(EpisodeDragPayload.EpisodeFormat)
                      ?? transfer.TryGetValue(DataFormat.Text);

        if (!string.IsNullOrWhiteSpace(payload) &&
            EpisodeDragPayload.TryParseEpisode(payload, out episode!))
        {
            return true;
        }

        // An id alone counts as success with episode left null, which is why TryGetDropEpisode
        // checks episode for null.
        return animeId > 0;
    }

    private bool TryFindEpisodeItem(
        EpisodesViewModel vm,
        Episode target,
        out EpisodeItemViewModel item)
    {
        foreach (var season in vm.Seasons)
        {
            // Matches by AnimeId and EpisodeNumber, because the payload episode is a separately
            // parsed object.
            if (season.Episodes.FirstOrDefault(ep =>
                    ep.Episode.AnimeId == target.AnimeId
                    && ep.Episode.EpisodeNumber == target.EpisodeNumber) is { } found)
            {
                item = found;
                return true;
            }
        }

        item = null!;
        return false;
    }

    private bool TryGetEpisodeItem(object? source, out EpisodeItemViewModel item)
    {
        if (source is Control control && control.DataContext is EpisodeItemViewModel direct)
        {
            item = direct;
            return true;
        }

        // FindAncestorOfType<Control> gives only the nearest control ancestor; the loop below
        // walks the whole visual parent chain.
        if (source is Control control2 && control2.FindAncestorOfType<Control>() is { DataContext: EpisodeItemViewModel ancestor })
        {
            item = ancestor;
            return true;
        }

        var node = source as Visual;
        while (node is not null)
        {
            if (node.DataContext is EpisodeItemViewModel episode)
            {
                item = episode;
                return true;
            }

            node = node.GetVisualParent();
        }

        item = null!;
        return false;
    }

    private bool TryGetSeasonDropTarget(DragEventArgs e, out string seasonKey)
    {
        if (TryGetSeasonKeyFromSource(e.Source, out seasonKey))
            return true;

        if (e.Source is Visual visual
            && FindSeasonCardFromPoint(visual, e.GetPosition(visual)) is { } hit)
        {
            seasonKey = hit;
            return true;
        }

        seasonKey = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns the first season container whose Bounds contain the position and that holds a
    /// Border.
    /// </summary>
    private string? FindSeasonCardFromPoint(Visual origin, Point position)
    {
        var seasonItems = this.FindControl<StackPanel>("ListingContent");
        if (seasonItems is null)
            return null;

        foreach (var container in seasonItems.GetVisualDescendants())
        {
            if (container is not ContentPresenter { DataContext: SeasonGroupViewModel season })
                continue;

            var bounds = container.Bounds;
            if (!bounds.Contains(position))
                continue;

            var border = container.FindDescendantOfType<Border>();

            if (border is not null)
            {
                return season.Key;
            }
        }

        return null;
    }

    private bool TryGetSeasonKeyFromSource(object? source, out string seasonKey)
    {
        if (source is Control { Name: "SeasonCard" } seasonCard
            && seasonCard.DataContext is SeasonGroupViewModel card)
        {
            seasonKey = card.Key;
            return true;
        }

        if (source is Visual visual && visual.FindAncestorOfType<Border>() is { Name: "SeasonCard" } border
            && border.DataContext is SeasonGroupViewModel season)
        {
            seasonKey = season.Key;
            return true;
        }

        if (source is Visual seasonVisual)
        {
            if (FindAncestorSeason(seasonVisual) is { } current)
            {
                seasonKey = current.Key;
                return true;
            }
        }

        seasonKey = string.Empty;
        return false;
    }

    private static SeasonGroupViewModel? FindAncestorSeason(Visual visual)
    {
        Visual? node = visual;
        while (node is not null)
        {
            if (node.DataContext is SeasonGroupViewModel vm)
                return vm;

            node = node.GetVisualParent();
        }

        return null;
    }

    private void HighlightSeasonDrop(string seasonKey)
    {
        var listing = this.FindControl<StackPanel>("ListingContent");
        if (listing is null)
            return;

        foreach (var container in listing.GetVisualDescendants())
        {
            // Only the first container with the matching key is marked; the loop breaks after it.
            if (container is not ContentPresenter { DataContext: SeasonGroupViewModel season } || season.Key != seasonKey)
                continue;

            if (container.FindDescendantOfType<Border>() is { Name: "SeasonCard" } card)
            {
                card.Classes.Add("drop-target");
            }

            break;
        }
    }

    private void ClearDropSeasonTargets()
    {
        var listing = this.FindControl<StackPanel>("ListingContent");
        if (listing is null)
            return;

        // Every card that carries the class is cleared, so a stale highlight from an earlier
        // target cannot linger.
        foreach (var card in listing.GetVisualDescendants()
                     .OfType<Border>()
                     .Where(border => border.Name == "SeasonCard" && border.Classes.Contains("drop-target")))
        {
            card.Classes.Remove("drop-target");
        }
    }

    private TextBox? FindInlineEditor(Control top)
    {
        // The note editor is identified by its placeholder text.
        if (top is TextBox { PlaceholderText: "Sabotage not yaz…" } box)
            return box;

        // Searches under the nearest ancestor control for the first editor with that placeholder.
        var column = top.FindAncestorOfType<Control>();
        return column?.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(b => b.PlaceholderText == "Sabotage not yaz…");
    }
}
