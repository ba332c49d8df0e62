/*
 * Builds the visual for one root-folder entry in code: a grid holding a warning icon, the folder
 * path and a remove button. The path and missing flag bind to the row's own data item, while the
 * remove command comes from the data context of the nearest enclosing ItemsControl, with the path
 * passed as its parameter. Tooltip and accessible texts go through SetLocalized, which either
 * binds or sets the value that the text extension gives. The same serviceProvider is used for
 * every resource and text lookup.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;
using Tordavan.App.Controls;
using Tordavan.App.Localization;
using IconControl = Tordavan.App.Controls.Icon;

namespace Tordavan.App.Views;

public partial class MainWindow : Window
{
	private static object BuildRootFolderItem(IServiceProvider serviceProvider)
	{
		// Both Auto columns size to their content and the star column takes the rest, so a long
		// path is trimmed with an ellipsis.
		Grid grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
			Margin = new Thickness(0.0, 0.0, 0.0, 3.0)
		};

		Icon missingIcon = new Icon
		{
			Width = 11.0,
			Height = 11.0,
			Margin = new Thickness(0.0, 0.0, 5.0, 0.0),
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(missingIcon, 0);
		missingIcon.SetValue(IconControl.DataProperty, new StaticResourceExtension("IconTriangleAlert").ProvideValue(serviceProvider));
		// Hidden unless the row item's IsMissing is true.
		missingIcon.Bind(Visual.IsVisibleProperty, new Binding("IsMissing"));
		// A dynamic resource reference, so the warning colour follows later resource changes.
		missingIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TordavanWarn"));
		SetLocalized(missingIcon, ToolTip.TipProperty, "RootMissingTip", serviceProvider);
		grid.Children.Add(missingIcon);

		TextBlock pathText = new TextBlock
		{
			FontSize = 11.0,
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(pathText, 1);
		pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
		// The tooltip shows the full path, which matters when the text is trimmed.
		pathText.Bind(ToolTip.TipProperty, new Binding("Path"));
		grid.Children.Add(pathText);

		Button removeButton = new Button();
		Grid.SetColumn(removeButton, 2);
		removeButton.Classes.Add("quiet");
		SetLocalized(removeButton, ToolTip.TipProperty, "RemoveFolder", serviceProvider);
		// The row's DataContext is the folder item, so the command is taken from the
		// ItemsControl's DataContext instead.
		removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveFolderCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
			{
				AncestorType = typeof(ItemsControl)
			}
		});
		removeButton.Bind(Button.CommandParameterProperty, new Binding("Path"));
		// The button shows only an icon, so this gives it an accessible name.
		SetLocalized(removeButton, AutomationProperties.NameProperty, "RemoveFolder", serviceProvider);

		Icon removeIcon = new Icon
		{
			Width = 12.0,
			Height = 12.0
		};
		removeIcon.SetValue(IconControl.DataProperty, new StaticResourceExtension("IconX").ProvideValue(serviceProvider));
		removeButton.Content = removeIcon;
		grid.Children.Add(removeButton);

		return grid;
	}

	private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
	{
		object value = new TextExtension(key).ProvideValue(serviceProvider);
		// A binding result is attached with Bind. Any other value is set once as a fixed value.
		if (value is IBinding binding)
		{
			target.Bind(property, binding);
		}
		else
		{
			target.SetValue(property, value);
		}
	}
}
