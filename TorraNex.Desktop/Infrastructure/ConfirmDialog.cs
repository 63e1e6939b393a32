/*
 * Builds a modal confirmation window in code, shows it over the owner and returns whether the
 * confirm button was pressed. Both button handlers share one captured local flag: confirm sets it
 * and then closes the window, while cancel, or closing the window any other way, leaves it false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorraNex.Desktop.Infrastructure;

/// <summary>Confirmation dialog that follows the theme.</summary>
public static class ConfirmDialog
{
    /// <param name="owner">Parent window.</param>
    /// <param name="title">Window title.</param>
    /// <param name="message">Main text (may span several lines).</param>
    /// <param name="confirmText">Text of the confirm button.</param>
    /// <param name="cancelText">Text of the cancel button.</param>
    /// <returns><c>true</c> when the user confirms.</returns>
    public static async Task<bool> AskAsync(
        Window? owner,
        string title,
        string message,
        string confirmText,
        string cancelText)
    {
        // Without an owner the window is never shown, and the answer counts as a refusal.
        if (owner is null) return false;

        // Stays false unless the confirm handler runs, so the title-bar close and cancel give the
        // same answer.
        var result = false;
        var win = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
        };

        // 392 is the 440 window width minus the 24 padding on each side, so text wraps at the
        // content edge.
        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 392,
            Margin = new Thickness(0, 0, 0, 8),
        };

        var btnCancel = new Button
        {
            Content = cancelText,
            MinWidth = 96,
            Margin = new Thickness(0, 0, 8, 0),
        };
        btnCancel.Click += (_, _) => win.Close();

        var btnOk = new Button
        {
            Content = confirmText,
            MinWidth = 96,
        };
        btnOk.Classes.Add("primaryButton");
        btnOk.Click += (_, _) =>
        {
            // Set before Close, so the flag is already true when the awaited ShowDialog resumes.
            result = true;
            win.Close();
        };

        win.Content = new Border
        {
            Padding = new Thickness(24),
            Child = new StackPanel
            {
                Spacing = 20,
                Children =
                {
                    text,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { btnCancel, btnOk },
                    },
                },
            },
        };

        // Completes only after the window has closed, so result holds the final answer.
        await win.ShowDialog(owner);
        return result;
    }
}
