/*
 * Shows a badge with a label and an optional Material icon, and styles its surface by switching
 * style classes on `BadgeSurface`. Changes to `Tone` or `IsSummary` go through `OnPropertyChanged`
 * to `UpdateTone`. That method sets the "summary" class, maps three alias strings onto standard
 * tone names, and turns on at most one of four tone classes. The constructor also calls
 * `UpdateTone` after `InitializeComponent`, so the starting values get their classes.
 */
using Avalonia;
using Avalonia.Controls;
using Material.Icons;
using Material.Icons.Avalonia;

namespace VelteLin.UI.Controls
{
    public partial class ProfileBadge : UserControl
    {
        public static readonly StyledProperty<string> LabelProperty =
            AvaloniaProperty.Register<ProfileBadge, string>(nameof(Label), string.Empty);

        /// <summary>
        /// Besides the four tone class names, three alias strings are accepted and mapped in
        /// `UpdateTone`.
        /// </summary>
        public static readonly StyledProperty<string> ToneProperty =
            AvaloniaProperty.Register<ProfileBadge, string>(nameof(Tone), "info");

        public static readonly StyledProperty<MaterialIconKind> IconProperty =
            AvaloniaProperty.Register<ProfileBadge, MaterialIconKind>(nameof(Icon), MaterialIconKind.Badge);

        public static readonly StyledProperty<bool> ShowIconProperty =
            AvaloniaProperty.Register<ProfileBadge, bool>(nameof(ShowIcon), defaultValue: true);

        public static readonly StyledProperty<bool> IsSummaryProperty =
            AvaloniaProperty.Register<ProfileBadge, bool>(nameof(IsSummary));

        public bool IsSummary
        {
            get => GetValue(IsSummaryProperty);
            set => SetValue(IsSummaryProperty, value);
        }

        public string Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string Tone
        {
            get => GetValue(ToneProperty);
            set => SetValue(ToneProperty, value);
        }

        public MaterialIconKind Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool ShowIcon
        {
            get => GetValue(ShowIconProperty);
            set => SetValue(ShowIconProperty, value);
        }

        public ProfileBadge()
        {
            InitializeComponent();
            // A property left at its default raises no change, so the default "info" class is set
            // here.
            UpdateTone();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ToneProperty || change.Property == IsSummaryProperty)
            {
                UpdateTone();
            }
        }

        private void UpdateTone()
        {
            // Guards calls made before the named surface exists; the constructor's later call
            // applies the classes then.
            if (BadgeSurface is null)
            {
                return;
            }

            BadgeSurface.Classes.Set("summary", IsSummary);

            var normalizedTone = Tone switch
            {
                "çevrimiçi" => "success",
                "molada" => "warning",
                "odak" => "info",
                _ => Tone
            };

            // Every class is set either true or false, so a previous tone is cleared. For example,
            // "molada" maps to "warning" and clears the other three, while an unknown tone such as
            // "x" clears all four.
            foreach (var tone in new[] { "success", "info", "danger", "warning" })
            {
                BadgeSurface.Classes.Set(tone, tone == normalizedTone);
            }
        }
    }
}
