/*
 * Exposes a candidate sequence and a selection command as styled properties so that the control's
 * markup and its host can bind to them, while the constructor only loads that markup.
 */
using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class MentionSuggestions : UserControl
{
    /// <summary>
    /// Typed as non-generic IEnumerable so any collection can be bound, and the default value is
    /// null.
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> CandidatesProperty =
        AvaloniaProperty.Register<MentionSuggestions, IEnumerable?>(nameof(Candidates));

    public static readonly StyledProperty<ICommand?> SelectCommandProperty =
        AvaloniaProperty.Register<MentionSuggestions, ICommand?>(nameof(SelectCommand));

    public MentionSuggestions()
    {
        InitializeComponent();
    }

    public IEnumerable? Candidates
    {
        get => GetValue(CandidatesProperty);
        set => SetValue(CandidatesProperty, value);
    }

    public ICommand? SelectCommand
    {
        get => GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }
}
