/*
 * Helpers for the task board view model: they add dashboard rows whose command opens a known task
 * or falls back to the content layout, hold static lookup data, escape CSV fields and index visual
 * media files by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Controls;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using WordOpenXml = DocumentFormat.OpenXml.Wordprocessing;
using LibVLCSharp.Shared;
using Markdig;
using MaterialIconKind = Material.Icons.MaterialIconKind;
using VelteLin.UI.ViewModels.Components;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;
using System.Text.RegularExpressions;
using DrawingOpenXml = DocumentFormat.OpenXml.Drawing;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// With no file the row reads missing with a muted tone; otherwise approval picks success or
    /// warning. Whether the task exists in _allTasks is checked when the command runs, not when the
    /// row is built.
    /// </summary>
    private void AddDashboardContentRow(string name, string? file,bool approved, string task) { DashboardContent.Add(new DashboardRow(name, file is null ? "Henüz yüklenmedi" : "Aktif dosya mevcut", file is null ? "Eksik" : approved ? "Onaylandı" : "Onay bekliyor", file is null ? "muted" : approved ? "success" : "warning", new AsyncRelayCommand(async () => { var match = task != null && _allTasks.Any(t => t.Id == task); if (match) await OpenDashboardTaskAsync(task!); else SetViewLayoutCommand.Execute("content"); }))); }
    /// <summary>
    /// Keys ignore case, so "PREVIEW" and "preview" give the same value.
    /// </summary>
    private static readonly Dictionary<string, string> AnimationGridTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Toon Boom"] = "toon_boom",
        ["Preview"] = "preview",
        ["Render"] = "render"
    };
    private static readonly TimeSpan CalendarRefreshInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Matches "1:23:456" (digits, two, three) or "12:05" and "1:02:30"; the word boundaries reject
    /// matches inside longer digit runs.
    /// </summary>
    private static readonly Regex BulkTimecodeRegex = new(@"\b(?:\d+:\d{2}:\d{3}|(?:\d{1,2}:)?\d{1,2}:\d{2})\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly byte[] PlaceholderPng = [137,80,78,71,13,10,26,10,0,0,0,13,73,72,68,82,0,0,0,1,0,0,0,1,8,2,0,0,0,144,119,83,222,0,0,0,12,73,68,65,84,8,215,99,248,207,192,0,0,0,3,0,1,0,5,254,212,239,0,0,0,0,73,69,78,68,174,66,96,130];

    /// <summary>
    /// Null becomes empty. Quoting happens only for a quote, comma, CR or LF, and inner quotes are
    /// doubled, so a"b,c becomes "a""b,c".
    /// </summary>
    internal static string EscapeCsvField(string value) { var text = value ?? string.Empty; return text.Contains('"') || text.Contains(',') || text.Contains('\n') || text.Contains('\r') ? "\"" + text.Replace("\"", "\"\"") + "\"" : text; }
    /// <summary>
    /// A later file with the same id replaces the earlier entry.
    /// </summary>
    private static void RegisterVisualFile(AppFile file, Dictionary<string, AppFile> byId) { if (string.IsNullOrWhiteSpace(file.Id) || !IsVisualMediaFile(file)) return; byId[file.Id] = file; }
}
