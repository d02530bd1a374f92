// Stands in for the message box of the maker's UI library (VideoOS.Platform.UI.Controls): a modal
// window with an icon, a header, a message and the chosen buttons, returning the button pressed.
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.Platform.UI.Controls;

public class VideoOSMessageBox : Window
{
    /// <summary>The button sets a message box can show.</summary>
    public enum Buttons
    {
        OK,
        YesNo
    }

    /// <summary>The buttons a message box can return.</summary>
    public enum ResultButtons
    {
        OK,
        Yes,
        No
    }

    /// <summary>What the user did with the message box.</summary>
    public class Result
    {
        public ResultButtons Button { get; init; }
    }

    private ResultButtons _pressed;

    private VideoOSMessageBox(string title, string header, string message, Buttons buttons, ResultButtons primaryResultButton, VideoOSIconSourceBase? icon)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        MaxWidth = 560;
        // Closing the box without pressing a button gives the primary (default) button.
        _pressed = primaryResultButton;

        var buttonBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var results = buttons == Buttons.YesNo ? new[] { ResultButtons.Yes, ResultButtons.No } : new[] { ResultButtons.OK };
        foreach (var result in results)
        {
            var button = new Button { Content = result.ToString(), MinWidth = 80, Margin = new Thickness(4), IsDefault = result == primaryResultButton };
            button.Click += (_, _) =>
            {
                _pressed = result;
                Close();
            };
            buttonBar.Children.Add(button);
        }

        var text = new StackPanel { Margin = new Thickness(16) };
        text.Children.Add(new TextBlock { Text = header, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        var body = new DockPanel();
        DockPanel.SetDock(buttonBar, Dock.Bottom);
        body.Children.Add(buttonBar);
        if (icon != null)
        {
            var iconView = new ContentControl { Content = IconContent.Compose(icon, null), Margin = new Thickness(16, 16, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(iconView, Dock.Left);
            body.Children.Add(iconView);
        }
        body.Children.Add(text);
        Content = body;
    }

    /// <summary>Shows a modal message box over <paramref name="owner"/> and returns the button pressed.</summary>
    public static Result Show(Window? owner, string title, string header, string message, Buttons buttons,
        ResultButtons primaryResultButton, VideoOSIconSourceBase? icon)
    {
        var box = new VideoOSMessageBox(title, header, message, buttons, primaryResultButton, icon);
        if (owner is { IsLoaded: true })
        {
            box.Owner = owner;
            box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        box.ShowDialog();
        return new Result { Button = box._pressed };
    }
}
