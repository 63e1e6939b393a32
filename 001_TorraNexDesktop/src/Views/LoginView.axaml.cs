using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Markup.Xaml;
using TorraNex.Desktop.ViewModels;

namespace TorraNex.Desktop.Views;

public partial class LoginView : UserControl
{
    private const int JalvoVikLinkLength = 9;

    private const string JalvoVikParagraphPrefix =
        "We build desktop software for organizations that expect disciplined engineering, predictable behavior, and a professional standard of delivery. It is developed by ";

    /// <summary>
    /// The link starts right after this prefix, so the prefix must match the paragraph text
    /// character for character, or hit-testing targets the wrong span.
    /// </summary>
    private static readonly int JalvoVikLinkStartIndex = JalvoVikParagraphPrefix.Length;

    public LoginView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    ///     Enter in Username or Password triggers sign-in without relying on TextBox command collisions.
    /// </summary>
    private void OnSignInFieldKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (DataContext is not LoginViewModel vm || !vm.ShowStandardSignInUi)
            return;

        if (vm.IsSigningIn)
            return;

        if (vm.SignInCommand.CanExecute(null))
            vm.SignInCommand.Execute(null);

        // Enter is consumed even when the command cannot execute.
        e.Handled = true;
    }

    private void OnJalvoVikParagraphPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not TextBlock textBlock)
            return;
        if (textBlock.TextLayout is not { } layout)
        {
            textBlock.Cursor = Cursor.Default;
            return;
        }

        var pt = e.GetPosition(textBlock);
        var hit = layout.HitTestPoint(pt);
        textBlock.Cursor = IsHitInJalvoVikLink(hit) ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
    }

    private void OnJalvoVikParagraphPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not TextBlock textBlock)
            return;
        if (!e.GetCurrentPoint(textBlock).Properties.IsLeftButtonPressed)
            return;
        if (textBlock.TextLayout is not { } layout)
            return;

        var pt = e.GetPosition(textBlock);
        var hit = layout.HitTestPoint(pt);
        if (!IsHitInJalvoVikLink(hit))
            return;

        try
        {
            // UseShellExecute makes the operating system open the address with its default handler
            // rather than running it as a program.
            Process.Start(new ProcessStartInfo("https://jalvovik.io") { UseShellExecute = true });
        }
        catch
        {
            // ignore
        }

        e.Handled = true;
    }

    private static bool IsHitInJalvoVikLink(TextHitTestResult hit)
    {
        // Points outside the text still map to a nearest position, so those would otherwise count
        // as link hits.
        if (!hit.IsInside)
            return false;
        var p = hit.TextPosition;
        // Half-open range: with length 9, text positions start through start + 8 count as the
        // link.
        return p >= JalvoVikLinkStartIndex && p < JalvoVikLinkStartIndex + JalvoVikLinkLength;
    }
}
