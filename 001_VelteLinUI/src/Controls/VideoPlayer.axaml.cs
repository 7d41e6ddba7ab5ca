/*
 * Plays video through a VideoPlaybackViewModel taken from the DataContext and turns left-button
 * drags on the seek bar into scrub sessions. A press starts a scrub only when the current view
 * model reports CanScrub, and that view model is remembered separately so a later DataContext
 * change cannot end the wrong session. A release commits the scrub. Capture loss, Escape,
 * detaching, a DataContext change or the view model clearing IsScrubbing cancel it. The previous
 * view model is closed when a different one replaces it or the control leaves the visual tree.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelteLin.UI.ViewModels.Components;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Controls;

public partial class VideoPlayer : UserControl
{
    public static readonly StyledProperty<System.Collections.Generic.IReadOnlyList<RevisionTimelineMarker>?> MarkersProperty =
        AvaloniaProperty.Register<VideoPlayer, System.Collections.Generic.IReadOnlyList<RevisionTimelineMarker>?>(nameof(Markers));

    public static readonly StyledProperty<System.Windows.Input.ICommand?> MarkerCommandProperty =
        AvaloniaProperty.Register<VideoPlayer, System.Windows.Input.ICommand?>(nameof(MarkerCommand));

    public static readonly StyledProperty<System.Windows.Input.ICommand?> OpenCommandProperty =
        AvaloniaProperty.Register<VideoPlayer, System.Windows.Input.ICommand?>(nameof(OpenCommand));

    public static readonly StyledProperty<bool> ShowExtendedControlsProperty =
        AvaloniaProperty.Register<VideoPlayer, bool>(nameof(ShowExtendedControls), false);

    public System.Collections.Generic.IReadOnlyList<RevisionTimelineMarker>? Markers
    {
        get => GetValue(MarkersProperty);
        set => SetValue(MarkersProperty, value);
    }

    public System.Windows.Input.ICommand? MarkerCommand
    {
        get => GetValue(MarkerCommandProperty);
        set => SetValue(MarkerCommandProperty, value);
    }

    public System.Windows.Input.ICommand? OpenCommand
    {
        get => GetValue(OpenCommandProperty);
        set => SetValue(OpenCommandProperty, value);
    }

    public bool ShowExtendedControls
    {
        get => GetValue(ShowExtendedControlsProperty);
        set => SetValue(ShowExtendedControlsProperty, value);
    }

    private VideoPlaybackViewModel? _owner;
    private VideoPlaybackViewModel? _scrubOwner;
    private IPointer? _scrubPointer;

    public VideoPlayer()
    {
        InitializeComponent();

        // Tunnelling with handledEventsToo set lets this run even when the seek bar itself marks
        // the press handled.
        SeekBar.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(SeekBar).Properties.IsLeftButtonPressed ||
                _owner is not { CanScrub: true })
            {
                return;
            }

            _scrubOwner = _owner;
            _scrubPointer = e.Pointer;
            _scrubOwner.BeginScrub();
            // Subscribing lets OnScrubStateChanged drop the session if the view model stops
            // scrubbing on its own.
            _scrubOwner.PropertyChanged += OnScrubStateChanged;
        }, RoutingStrategies.Tunnel, true);

        SeekBar.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left)
            {
                FinishScrub(commit: true);
            }
        }, RoutingStrategies.Tunnel, true);

        // Cancels without committing. After a release has already finished the scrub, _scrubOwner
        // is null and this does nothing.
        SeekBar.AddHandler(PointerCaptureLostEvent, (_, _) => FinishScrub(commit: false), RoutingStrategies.Bubble, true);

        SeekBar.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && _scrubOwner is not null)
            {
                CancelScrub();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, false);

        DetachedFromVisualTree += (_, _) =>
        {
            CancelScrub();
            _owner?.Close();
        };
        DataContextChanged += (_, _) =>
        {
            CancelScrub();
            var next = DataContext as VideoPlaybackViewModel;
            // Closing only on a real change keeps a re-set of the same view model from shutting
            // down its playback.
            if (!ReferenceEquals(_owner, next))
            {
                _owner?.Close();
            }

            _owner = next;
        };
    }

    /// <summary>
    /// The fields are cleared and the handler is removed before EndScrub, so property changes
    /// raised inside EndScrub cannot re-enter through OnScrubStateChanged and finish the scrub
    /// twice.
    /// </summary>
    private void FinishScrub(bool commit)
    {
        var owner = _scrubOwner;
        _scrubOwner = null;
        _scrubPointer = null;

        if (owner is not null)
        {
            owner.PropertyChanged -= OnScrubStateChanged;
        }

        owner?.EndScrub(commit);
    }

    private void OnScrubStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_scrubOwner is { IsScrubbing: false })
        {
            CancelScrub();
        }
    }

    private void CancelScrub()
    {
        // The pointer is saved first because FinishScrub clears it. Releasing capture afterwards
        // means any capture-lost event finds no session and does nothing.
        var pointer = _scrubPointer;
        FinishScrub(commit: false);
        pointer?.Capture(null);
    }
}
