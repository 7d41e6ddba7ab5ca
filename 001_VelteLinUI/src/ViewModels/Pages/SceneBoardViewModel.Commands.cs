/*
 * Completes a canvas drag by saving each moved item's transform and putting back the pre-drag
 * position of any item that could not be saved. The moves that succeed are recorded as one undo
 * step. The finally block clears the drag origins, ends the resize flag, recalculates the board
 * size and runs any deferred workspace reload, so drag state is reset even when saving throws.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneBoardViewModel
{
    private async Task MoveCanvasItemsAsync()
    {
        var failures = new List<string>();

        var placements = new List<(CanvasItemViewModel Item, Placement After)>();

        try
        {
            foreach (var (item, before) in _moveOrigins.ToArray())
            {
                // Items taken off the canvas during the drag are skipped, with no error and no
                // undo entry.
                if (!CanvasItems.Contains(item))
                {
                    continue;
                }

                if (!CanResizeItem(item))
                {
                    ErrorMessage = "Öğe başka bir kullanıcı tarafından kilitlendi.";
                }
                else
                {
                    await PersistCanvasTransformAsync(item);
                }

                // ErrorMessage acts as the per-item failure signal. Whatever it holds after the
                // lock check or the save is collected and then cleared, so the next item starts
                // clean.
                if (!string.IsNullOrEmpty(ErrorMessage))
                {
                    failures.Add(ErrorMessage);
                    ErrorMessage = null;
                    // Revert
                    item.SetCanvasPosition(before.X, before.Y);
                }
                else
                {
                    var after = Placement.Of(item) with { X = before.X, Y = before.Y };
                    placements.Add((item, after));
                }
            }

            // One undo step for the whole drag (all moved items).
            RecordPlacements("Taşıma", placements);
        }
        finally
        {
            _moveOrigins.Clear();

            _isCanvasResizing = false;
            RecalculateBoardSize();

            if (_reloadAfterMove)
            {
                _reloadAfterMove = false;
                await ReloadWorkspaceSafeAsync();
            }
        }

        if (failures.Count > 0)
        {
            // Only the failure count and the first collected message are reported.
            ErrorMessage = $"{failures.Count} öğe taşınamadı: {failures[0]}";
        }
    }
}
