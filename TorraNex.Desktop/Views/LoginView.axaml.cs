/*
 * Builds the login screen entirely in code as a two-column grid: a scrolling introduction on the
 * left, and on the right a card holding sign-in, registration, recovery-key and reset panels whose
 * visibility is bound to mode flags on the DataContext. Inputs, buttons and error texts bind by
 * property path to that DataContext, and colors and font sizes come from resource keys. Enter in
 * either sign-in field runs the view model's sign-in command. Pointer handlers on one paragraph
 * hit-test its text layout so that a fixed character range acts as a link opened by the operating
 * system.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TorraNex.Desktop.ViewModels;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;

namespace TorraNex.Desktop.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// Must equal the character count of the underlined link run's text, which is 15, or the
    /// clickable range will not match what is underlined.
    /// </summary>
    private const int JalvoVikLinkLength = 15;

    /// <summary>
    /// Text of the paragraph's first run. The underlined link run is added directly after it, so
    /// the link's text positions begin at this string's length.
    /// </summary>
    private const string JalvoVikParagraphPrefix =
        "We build desktop software for organizations that expect disciplined engineering, predictable behavior, and a professional standard of delivery. It is developed by ";

    /// <summary>
    /// The link starts right after this prefix, so the prefix must match the paragraph text
    /// character for character, or hit-testing targets the wrong span.
    /// </summary>
    private static readonly int JalvoVikLinkStartIndex = JalvoVikParagraphPrefix.Length;

    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the view in code; the name scope is attached and completed only after every control
    /// exists.
    /// </summary>
    private void InitializeComponent()
    {
        static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));

        static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path) =>
            target.Bind(property, new Binding(path));

        static TextBlock BodyText(string text)
        {
            var block = new TextBlock { Text = text };
            block.Classes.Add("bodyGrey");
            return block;
        }

        static TextBlock Heading(string text, string fontSizeKey)
        {
            var block = new TextBlock { Text = text, FontWeight = FontWeight.Bold };
            BindResource(block, TextBlock.FontSizeProperty, fontSizeKey);
            BindResource(block, TextBlock.ForegroundProperty, "AppHeadingBrush");
            return block;
        }

        static TextBlock Subheading(string text, bool wrap)
        {
            var block = BodyText(text);
            BindResource(block, TextBlock.FontSizeProperty, "AppFontSizeWorkspaceSubheading");
            if (wrap)
            {
                block.TextWrapping = TextWrapping.Wrap;
            }
            return block;
        }

        static TextBlock FieldLabel(string text)
        {
            var label = new TextBlock { Text = text };
            BindResource(label, TextBlock.ForegroundProperty, "AppLabelBrush");
            BindResource(label, TextBlock.FontSizeProperty, "AppFontSizeLink");
            return label;
        }

        static TextBox FieldInput()
        {
            var input = new TextBox();
            input.Classes.Add("fieldInput");
            return input;
        }

        static Border InputShell(Control child)
        {
            var shell = new Border { Child = child };
            shell.Classes.Add("inputShell");
            return shell;
        }

        static StackPanel Field(string label, Control input)
        {
            var field = new StackPanel { Spacing = 6 };
            field.Children.Add(FieldLabel(label));
            field.Children.Add(InputShell(input));
            return field;
        }

        static TextBlock ErrorText(string textPath, string visiblePath)
        {
            var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            BindPath(error, TextBlock.TextProperty, textPath);
            BindResource(error, TextBlock.ForegroundProperty, "AppErrorBrush");
            BindPath(error, Visual.IsVisibleProperty, visiblePath);
            return error;
        }

        static Button PrimaryButton(string content, string commandPath)
        {
            var button = new Button { Content = content };
            button.Classes.Add("primaryButton");
            BindPath(button, Button.CommandProperty, commandPath);
            return button;
        }

        static Button LinkButton(string content, string commandPath)
        {
            var button = new Button { Content = content };
            button.Classes.Add("linkBtn");
            BindPath(button, Button.CommandProperty, commandPath);
            return button;
        }

        static Button BackToSignInButton(string commandPath)
        {
            var button = LinkButton("Back to sign in", commandPath);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            BindResource(button, TemplatedControl.ForegroundProperty, "AppLinkBrush");
            return button;
        }

        static TextBlock LinkText(string text)
        {
            var block = new TextBlock { Text = text, TextDecorations = TextDecorations.Underline };
            BindResource(block, TextBlock.ForegroundProperty, "AppTextLinkBrush");
            return block;
        }

        static Button TextLinkButton(string commandPath, string text)
        {
            var button = new Button();
            button.Classes.Add("textLink");
            BindPath(button, Button.CommandProperty, commandPath);
            button.Padding = new Thickness(0);
            button.Cursor = new Cursor(StandardCursorType.Hand);
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Content = LinkText(text);
            return button;
        }

        static Grid ConsentRow(string checkedPath, string commandPath, string linkText)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

            var check = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(check, 0);
            BindPath(check, ToggleButton.IsCheckedProperty, checkedPath);
            check.Classes.Add("rememberChk");
            row.Children.Add(check);

            var text = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4
            };
            Grid.SetColumn(text, 1);
            var prefix = new TextBlock
            {
                Text = "I have read and accept the ",
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(prefix, TextBlock.ForegroundProperty, "AppBodyBrush");
            BindResource(prefix, TextBlock.FontSizeProperty, "AppFontSizeLink");
            text.Children.Add(prefix);
            text.Children.Add(TextLinkButton(commandPath, linkText));
            row.Children.Add(text);

            return row;
        }

        var nameScope = new NameScope();

        BindResource(this, TemplatedControl.BackgroundProperty, "AppPageBgBrush");

        var rootGrid = new Grid
        {
            Name = "RootGrid",
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            MinHeight = 640
        };
        nameScope.Register("RootGrid", rootGrid);
        Content = rootGrid;

        // Left column: product introduction
        var heroScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetColumn(heroScroll, 0);
        BindResource(heroScroll, TemplatedControl.BackgroundProperty, "AppHeroBgBrush");
        rootGrid.Children.Add(heroScroll);

        var heroBorder = new Border();
        heroBorder.Bind(Layoutable.MinHeightProperty, new Binding("Bounds.Height") { Source = rootGrid });
        heroScroll.Content = heroBorder;

        var heroStack = new StackPanel
        {
            Margin = new Thickness(56, 48, 48, 48),
            MaxWidth = 560,
            Spacing = 28,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        heroBorder.Child = heroStack;

        var badge = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(1)
        };
        BindResource(badge, Border.BackgroundProperty, "AppBadgeBgBrush");
        BindResource(badge, Border.BorderBrushProperty, "AppBadgeBorderBrush");
        heroStack.Children.Add(badge);

        var badgeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        badge.Child = badgeRow;

        var badgeDot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        BindResource(badgeDot, Shape.FillProperty, "AppBadgeDotBrush");
        badgeRow.Children.Add(badgeDot);

        var badgeLabel = new TextBlock { Text = "WELCOME BACK" };
        badgeLabel.Classes.Add("labelCaps");
        BindResource(badgeLabel, TextBlock.ForegroundProperty, "AppBadgeLabelBrush");
        badgeRow.Children.Add(badgeLabel);

        var heroTitle = new TextBlock { Text = "Inventory and sites for modern construction teams" };
        heroTitle.Classes.Add("h1");
        heroStack.Children.Add(heroTitle);

        heroStack.Children.Add(BodyText("TorraNex gives your company one place to track stock across sites, manage catalog items, and collaborate with operators and admins—offline first, on your own devices."));

        var featureSection = new StackPanel { Spacing = 12 };
        var featureCaption = new TextBlock { Text = "WHAT YOU CAN DO" };
        featureCaption.Classes.Add("labelCaps");
        featureSection.Children.Add(featureCaption);
        var featureList = new StackPanel { Spacing = 10 };
        featureList.Children.Add(BodyText("• Run multiple companies and switch sites from the shell."));
        featureList.Children.Add(BodyText("• Keep quantities per site with transfers, discards, and full audit history."));
        featureList.Children.Add(BodyText("• Export CSV and Excel for reporting and reconciliations."));
        featureList.Children.Add(BodyText("• Control access with per-company roles and recovery-key password reset."));
        featureSection.Children.Add(featureList);
        heroStack.Children.Add(featureSection);

        var developerSection = new StackPanel { Spacing = 12 };
        var developerCaption = new TextBlock { Text = "DEVELOPED BY QUILLSTONE LABS" };
        developerCaption.Classes.Add("labelCaps");
        developerSection.Children.Add(developerCaption);

        var developerParagraph = BodyText(string.Empty);
        developerParagraph.Text = null;
        developerParagraph.PointerPressed += OnJalvoVikParagraphPointerPressed;
        developerParagraph.PointerMoved += OnJalvoVikParagraphPointerMoved;
        developerParagraph.Inlines!.Add(new Run { Text = JalvoVikParagraphPrefix });
        var developerLink = new Run { Text = "Quillstone Labs", TextDecorations = TextDecorations.Underline };
        BindResource(developerLink, TextElement.ForegroundProperty, "AppTextLinkBrush");
        developerParagraph.Inlines.Add(developerLink);
        developerParagraph.Inlines.Add(" ");
        developerParagraph.Inlines.Add(new Run { Text = "." });
        developerSection.Children.Add(developerParagraph);
        heroStack.Children.Add(developerSection);

        var footerLinks = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            Margin = new Thickness(0, 32, 0, 0)
        };
        footerLinks.Children.Add(LinkButton("Privacy policy", "OpenPrivacyPolicyCommand"));
        footerLinks.Children.Add(LinkButton("Terms of Service", "OpenTermsOfServiceCommand"));
        var contactButton = LinkButton("Contact Us", "OpenLinkCommand");
        contactButton.CommandParameter = "contact";
        footerLinks.Children.Add(contactButton);
        heroStack.Children.Add(footerLinks);

        // Right column: forms
        var formPanel = new Panel();
        Grid.SetColumn(formPanel, 1);
        BindResource(formPanel, Panel.BackgroundProperty, "AppPanelBgBrush");
        rootGrid.Children.Add(formPanel);

        var formColumn = new StackPanel
        {
            MaxWidth = 440,
            Margin = new Thickness(32, 48, 56, 48),
            Spacing = 20,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        formPanel.Children.Add(formColumn);

        var card = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(40, 44, 40, 44),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 20 50 0 #28000000")
        };
        BindResource(card, Border.BackgroundProperty, "AppCardBgBrush");
        BindResource(card, Border.BorderBrushProperty, "AppCardBorderBrush");
        formColumn.Children.Add(card);

        var cardStack = new StackPanel { Spacing = 0 };
        card.Child = cardStack;

        // Sign in
        var signInPanel = new StackPanel { Spacing = 24 };
        BindPath(signInPanel, Visual.IsVisibleProperty, "IsSignInMode");
        cardStack.Children.Add(signInPanel);

        var signInHeader = new StackPanel { Spacing = 8 };
        signInHeader.Children.Add(Heading("Sign in", "AppFontSizeLoginHero"));
        signInHeader.Children.Add(Subheading("Sign in with your work email. Use the recovery flow if you forgot your password.", false));
        signInPanel.Children.Add(signInHeader);

        var signInFields = new StackPanel { Spacing = 16 };
        signInPanel.Children.Add(signInFields);

        var emailInput = FieldInput();
        emailInput.PlaceholderText = "you@company.com";
        BindPath(emailInput, TextBox.TextProperty, "Email");
        BindPath(emailInput, InputElement.IsEnabledProperty, "IsNotBusy");
        emailInput.KeyDown += OnSignInFieldKeyDown;
        signInFields.Children.Add(Field("Email", emailInput));

        var passwordRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var passwordInput = FieldInput();
        Grid.SetColumn(passwordInput, 0);
        BindPath(passwordInput, TextBox.PasswordCharProperty, "PasswordMaskChar");
        BindPath(passwordInput, TextBox.TextProperty, "Password");
        passwordInput.PlaceholderText = "Password";
        passwordInput.Padding = new Thickness(14, 12, 4, 12);
        passwordInput.VerticalContentAlignment = VerticalAlignment.Center;
        BindPath(passwordInput, InputElement.IsEnabledProperty, "IsNotBusy");
        passwordInput.KeyDown += OnSignInFieldKeyDown;
        passwordRow.Children.Add(passwordInput);

        var revealButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0)
        };
        Grid.SetColumn(revealButton, 1);
        revealButton.Classes.Add("passwordRevealBtn");
        BindPath(revealButton, Button.CommandProperty, "TogglePasswordVisibilityCommand");
        BindPath(revealButton, InputElement.IsEnabledProperty, "IsNotBusy");
        var eyeCanvas = new Canvas { Width = 24, Height = 24 };
        eyeCanvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M2.036 12.322a1.012 1.012 0 0 1 0-.639C3.423 7.51 7.36 4.5 12 4.5c4.638 0 8.573 3.007 9.963 7.178.07.207.07.431 0 .639C20.577 16.49 16.64 19.5 12 19.5c-4.638 0-8.573-3.007-9.963-7.178Z")
        });
        eyeCanvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            StrokeLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M15 12a3 3 0 1 1-6 0 3 3 0 0 1 6 0Z")
        });
        revealButton.Content = new Viewbox { Width = 20, Height = 16, Stretch = Stretch.Uniform, Child = eyeCanvas };
        passwordRow.Children.Add(revealButton);

        signInFields.Children.Add(Field("Password", passwordRow));

        var rememberRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var rememberCheck = new CheckBox { Content = "Remember me" };
        Grid.SetColumn(rememberCheck, 0);
        rememberCheck.Classes.Add("rememberChk");
        BindPath(rememberCheck, ToggleButton.IsCheckedProperty, "RememberMe");
        BindPath(rememberCheck, InputElement.IsEnabledProperty, "IsNotBusy");
        rememberRow.Children.Add(rememberCheck);
        var forgotButton = LinkButton("Forgot password?", "ToggleResetModeCommand");
        Grid.SetColumn(forgotButton, 1);
        BindResource(forgotButton, TemplatedControl.ForegroundProperty, "AppLinkBrush");
        BindPath(forgotButton, InputElement.IsEnabledProperty, "IsNotBusy");
        rememberRow.Children.Add(forgotButton);
        signInPanel.Children.Add(rememberRow);

        signInPanel.Children.Add(ErrorText("ErrorMessage", "HasError"));

        var signInButton = new Button();
        signInButton.Classes.Add("primaryButton");
        signInButton.Classes.Add("signInPrimaryButton");
        BindPath(signInButton, Button.CommandProperty, "SignInCommand");
        signInButton.IsDefault = true;
        BindPath(signInButton, InputElement.IsHitTestVisibleProperty, "IsNotBusy");

        var signInContent = new Panel();
        var idleContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(idleContent, Visual.IsVisibleProperty, "IsNotBusy");
        var idleText = new TextBlock { Text = "Sign in", VerticalAlignment = VerticalAlignment.Center };
        BindResource(idleText, TextBlock.ForegroundProperty, "AppPrimaryFgBrush");
        idleContent.Children.Add(idleText);
        signInContent.Children.Add(idleContent);

        var busyContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindPath(busyContent, Visual.IsVisibleProperty, "IsBusy");
        var busyText = new TextBlock { Text = "Signing in…", VerticalAlignment = VerticalAlignment.Center };
        BindResource(busyText, TextBlock.ForegroundProperty, "AppPrimaryFgBrush");
        busyContent.Children.Add(busyText);
        signInContent.Children.Add(busyContent);

        signInButton.Content = signInContent;
        signInPanel.Children.Add(signInButton);

        // Create account
        var registerPanel = new StackPanel { Spacing = 20 };
        BindPath(registerPanel, Visual.IsVisibleProperty, "IsRegisterMode");
        cardStack.Children.Add(registerPanel);

        registerPanel.Children.Add(Heading("Create account", "AppFontSizeLoginHero"));
        registerPanel.Children.Add(Subheading("Use your work email and a strong password. You will receive a recovery key—store it safely.", false));

        var registerEmailInput = FieldInput();
        registerEmailInput.PlaceholderText = "you@company.com";
        BindPath(registerEmailInput, TextBox.TextProperty, "RegisterEmail");
        registerPanel.Children.Add(Field("Email", registerEmailInput));

        var registerPasswordInput = FieldInput();
        registerPasswordInput.PasswordChar = '•';
        BindPath(registerPasswordInput, TextBox.TextProperty, "RegisterPassword");
        registerPasswordInput.PlaceholderText = "Password";
        registerPanel.Children.Add(Field("Password", registerPasswordInput));

        var registerConfirmInput = FieldInput();
        registerConfirmInput.PasswordChar = '•';
        BindPath(registerConfirmInput, TextBox.TextProperty, "RegisterConfirmPassword");
        registerConfirmInput.PlaceholderText = "Confirm";
        registerPanel.Children.Add(Field("Confirm password", registerConfirmInput));

        var consentSection = new StackPanel { Spacing = 12 };
        consentSection.Children.Add(ConsentRow("AcceptTerms", "OpenTermsOfServiceCommand", "Terms of Service"));
        consentSection.Children.Add(ConsentRow("AcceptPrivacy", "OpenPrivacyPolicyCommand", "Privacy Policy"));
        registerPanel.Children.Add(consentSection);

        registerPanel.Children.Add(ErrorText("RegisterErrorMessage", "HasRegisterError"));
        registerPanel.Children.Add(PrimaryButton("Create account", "RegisterCommand"));
        registerPanel.Children.Add(BackToSignInButton("ToggleRegisterModeCommand"));

        // Recovery key display
        var recoveryKeyPanel = new StackPanel { Spacing = 20 };
        BindPath(recoveryKeyPanel, Visual.IsVisibleProperty, "IsRecoveryKeyMode");
        cardStack.Children.Add(recoveryKeyPanel);

        recoveryKeyPanel.Children.Add(Heading("Save your recovery key", "AppFontSizeLoginPanelTitle"));
        recoveryKeyPanel.Children.Add(Subheading("Copy this key now. It cannot be shown again and is required to reset your password.", true));

        var recoveryKeyOutput = FieldInput();
        BindPath(recoveryKeyOutput, TextBox.TextProperty, "RecoveryKey");
        recoveryKeyOutput.IsReadOnly = true;
        recoveryKeyOutput.TextWrapping = TextWrapping.Wrap;
        recoveryKeyOutput.MinHeight = 80;
        recoveryKeyPanel.Children.Add(InputShell(recoveryKeyOutput));

        recoveryKeyPanel.Children.Add(PrimaryButton("Continue to sign in", "ContinueToSignInCommand"));

        // Reset password
        var resetPanel = new StackPanel { Spacing = 20 };
        BindPath(resetPanel, Visual.IsVisibleProperty, "IsResetMode");
        cardStack.Children.Add(resetPanel);

        resetPanel.Children.Add(Heading("Reset password", "AppFontSizeLoginHero"));
        resetPanel.Children.Add(Subheading("Enter your recovery key and choose a new password.", true));

        var resetKeyInput = FieldInput();
        resetKeyInput.PlaceholderText = "Recovery key";
        resetKeyInput.TextWrapping = TextWrapping.Wrap;
        BindPath(resetKeyInput, TextBox.TextProperty, "ResetRecoveryKey");
        resetPanel.Children.Add(InputShell(resetKeyInput));

        var resetPasswordInput = FieldInput();
        resetPasswordInput.PasswordChar = '•';
        resetPasswordInput.PlaceholderText = "New password";
        BindPath(resetPasswordInput, TextBox.TextProperty, "ResetNewPassword");
        resetPanel.Children.Add(InputShell(resetPasswordInput));

        resetPanel.Children.Add(ErrorText("ErrorMessage", "HasError"));
        resetPanel.Children.Add(PrimaryButton("Reset password", "ResetPasswordCommand"));
        resetPanel.Children.Add(BackToSignInButton("ToggleResetModeCommand"));

        // Register prompt below the card
        var registerPrompt = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 4
        };
        BindPath(registerPrompt, Visual.IsVisibleProperty, "IsSignInMode");
        var registerPromptText = new TextBlock { Text = "New to TorraNex? " };
        BindResource(registerPromptText, TextBlock.ForegroundProperty, "AppBodyBrush");
        BindResource(registerPromptText, TextBlock.FontSizeProperty, "AppFontSizeWorkspaceSubheading");
        registerPromptText.VerticalAlignment = VerticalAlignment.Center;
        registerPrompt.Children.Add(registerPromptText);
        var registerLink = new Button();
        registerLink.Classes.Add("textLink");
        BindPath(registerLink, Button.CommandProperty, "ToggleRegisterModeCommand");
        registerLink.Content = LinkText("Create an account");
        registerPrompt.Children.Add(registerLink);
        formColumn.Children.Add(registerPrompt);

        // Corner badge
        var cornerBadge = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 32, 32)
        };
        BindResource(cornerBadge, Border.BackgroundProperty, "AppCornerBgBrush");
        BindResource(cornerBadge, Border.BorderBrushProperty, "AppCornerBorderBrush");
        var cornerText = new TextBlock
        {
            Text = "B",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold
        };
        BindResource(cornerText, TextBlock.ForegroundProperty, "AppCornerTextBrush");
        BindResource(cornerText, TextBlock.FontSizeProperty, "AppFontSizeWorkspaceSubheading");
        cornerBadge.Child = cornerText;
        formPanel.Children.Add(cornerBadge);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    ///     Enter in Username or Password triggers sign-in without relying on TextBox command collisions.
    /// </summary>
    private void OnSignInFieldKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Enter is left unhandled unless the DataContext is a LoginViewModel in sign-in mode.
        if (DataContext is not LoginViewModel vm || !vm.IsSignInMode)
            return;

        // While a sign-in is already running, Enter is ignored, so repeated presses do not start
        // overlapping attempts.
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
        // Before the block has a text layout there is nothing to hit-test, so the cursor falls
        // back to the default.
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
        // Only a left-button press opens the link.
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

        // The press is marked handled even if the launch threw, because that exception is
        // swallowed above.
        e.Handled = true;
    }

    private static bool IsHitInJalvoVikLink(TextHitTestResult hit)
    {
        // Points outside the text still map to a nearest position, so those would otherwise count
        // as link hits.
        if (!hit.IsInside)
            return false;
        var p = hit.TextPosition;
        // Half-open range: with length 15, text positions start through start + 14 count as the
        // link.
        return p >= JalvoVikLinkStartIndex && p < JalvoVikLinkStartIndex + JalvoVikLinkLength;
    }
}
