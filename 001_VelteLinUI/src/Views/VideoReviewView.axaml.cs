/*
 * Keeps the video review view model told of this control's current width and height.
 */
using Avalonia.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class VideoReviewView : UserControl
{
	public VideoReviewView()
	{
		InitializeComponent();
		SizeChanged += (_, e) =>
		{
			if (DataContext is VideoReviewViewModel vm)
				vm.UpdateViewportSize(e.NewSize.Width, e.NewSize.Height);
		};
		// A view model set after layout misses earlier size changes, so it gets the current bounds
		// here.
		DataContextChanged += (_, _) =>
		{
			if (DataContext is VideoReviewViewModel vm)
				vm.UpdateViewportSize(Bounds.Width, Bounds.Height);
		};
	}
}
