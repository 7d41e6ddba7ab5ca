using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace VelteLin.UI.Views {
    
    
    /// <summary>
    /// DirectorPanelView
    /// </summary>
    public partial class DirectorPanelView : UserControl {
        
        private partial class XamlClosure_53
        {
            public static object Build_6(System.IServiceProvider param)
            {
                var panel = new StackPanel();
                panel.Classes.Add("panel-bar");

                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 12
                };

                var title = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                title.Bind(TextBlock.TextProperty, new Binding("ActiveFocusTitle"));
                header.Children.Add(title);

                var progressText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold
                };
                Grid.SetColumn(progressText, 1);
                progressText.Bind(TextBlock.TextProperty, new Binding("ActiveFocusProgressText"));
                header.Children.Add(progressText);

                panel.Children.Add(header);

                var progress = new ProgressBar();
                progress.Classes.Add("project-dashboard-progress");
                progress.Bind(ProgressBar.ValueProperty, new Binding("ActiveFocusProgress"));
                progress.Bind(Visual.IsVisibleProperty, new Binding("HasActiveFocusProgress"));
                progress.Bind(ToolTip.TipProperty, new Binding("ActiveFocusSampleCount")
                {
                    StringFormat = "Örnek sayısı: {0}"
                });
                panel.Children.Add(progress);

                return panel;
            }

            public static object Build_7(System.IServiceProvider param)
            {
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*,*")
                };
                row.Classes.Add("panel-comparison");

                var label = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                row.Children.Add(label);

                var current = new TextBlock();
                Grid.SetColumn(current, 1);
                current.Bind(TextBlock.TextProperty, new Binding("CurrentValue"));
                row.Children.Add(current);

                var previous = new TextBlock();
                Grid.SetColumn(previous, 2);
                previous.Bind(TextBlock.TextProperty, new Binding("PreviousValue"));
                row.Children.Add(previous);

                return row;
            }
        }
    }
}
