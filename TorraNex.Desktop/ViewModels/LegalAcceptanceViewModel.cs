/*
 * Drives the screen where the current user accepts the Terms of Service and Privacy Policy. The
 * constructor reads an acceptance context from LegalAppService for the session's user and company.
 * It also joins both documents into one reading text and splits it into two book columns. The
 * badge, title, subtitle and highlight properties all branch on that context, so re-consent
 * wording appears only when it flags a policy update. Continue requires both checkboxes, records
 * acceptance for the same user and company, then asks RootViewModel to show the main shell.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorraNex.Desktop.Legal;
using TorraNex.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace TorraNex.Desktop.ViewModels;

public partial class LegalAcceptanceViewModel : ViewModelBase
{
    private readonly LegalAppService _legal;
    private readonly ISessionManager _session;
    private readonly IServiceProvider _sp;
    /// <summary>
    /// Fetched once in the constructor. The computed labels below raise no change notifications, so
    /// they keep showing the context as it was at construction.
    /// </summary>
    private readonly LegalAcceptanceUiContext _ctx;

    [ObservableProperty]
    private bool _termsChecked;

    [ObservableProperty]
    private bool _privacyChecked;

    /// <summary>Hide empty banner slot (Avalonia renders blank strings as a blank row).</summary>
    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// HasErrorMessage is computed, so without this relay, setting or clearing ErrorMessage would
    /// never update the banner's visibility binding.
    /// </summary>
    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasErrorMessage));

    /// <summary>Shows UPDATED POLICIES only when policy text changed (re-consent); otherwise REVIEW POLICIES.</summary>
    public string BadgeLabel =>
        _ctx.IsPolicyUpdateReConsent ? "UPDATED POLICIES" : "REVIEW POLICIES";

    /// <summary>New title only for policy re-consent; same page otherwise uses REVIEW POLICIES + “Review our policies”.</summary>
    public string HeroTitle =>
        _ctx.IsPolicyUpdateReConsent
            ? "Policies have been updated"
            : "Review our policies";

    public string HeroSubtitle =>
        _ctx.IsPolicyUpdateReConsent
            ? "We’ve updated our Terms of Service and/or Privacy Policy. Read across both columns like a book—start on the left, continue on the right—then review highlights and accept below."
            : "Read across both columns like a book: start on the left, continue on the right. When you’re ready, accept below.";

    /// <summary>Combined document spread into two book columns.</summary>
    public string BookColumnLeft { get; }

    public string BookColumnRight { get; }

    public bool ShowWhatsNewSection => ShowTermsHighlights || ShowPrivacyHighlights;

    /// <summary>
    /// A highlight block needs both re-consent and a bumped version for its own document. A
    /// re-consent that bumped only the privacy version shows just the privacy block.
    /// </summary>
    public bool ShowTermsHighlights =>
        _ctx.IsPolicyUpdateReConsent && _ctx.TermsVersionWasBumped;

    public bool ShowPrivacyHighlights =>
        _ctx.IsPolicyUpdateReConsent && _ctx.PrivacyVersionWasBumped;

    public string TermsHighlightBody =>
        HighlightOrGeneric(
            LegalChangeNotes.TermsBullets,
            "The Terms of Service have been revised. Review the full document below.");

    public string PrivacyHighlightBody =>
        HighlightOrGeneric(
            LegalChangeNotes.PrivacyBullets,
            "The Privacy Policy has been revised. Review the full document below.");

    public LegalAcceptanceViewModel(LegalAppService legal, ISessionManager session, IServiceProvider sp)
    {
        _legal = legal;
        _session = session;
        _sp = sp;
        var s = session.Current;
        _ctx = legal.GetAcceptanceUiContext(s.UserId, s.GetRequiredCompanyId());
        var combined = BuildCombinedReadingText();
        LegalReadingSplit.SplitIntoTwoColumns(combined, out var left, out var right);
        BookColumnLeft = left;
        BookColumnRight = right;
    }

    /// <summary>Terms first, then Privacy.</summary>
    private static string BuildCombinedReadingText()
    {
        // Trimming the bodies keeps exactly one blank line between each title and body and between
        // the two documents.
        var t = LegalDocuments.TermsTitle + "\n\n" + LegalDocuments.TermsBody.Trim();
        var p = LegalDocuments.PrivacyTitle + "\n\n" + LegalDocuments.PrivacyBody.Trim();
        return t + "\n\n" + p;
    }

    private static string HighlightOrGeneric(string bullets, string generic)
    {
        // A whitespace-only note such as "  \n" trims to empty, so the generic sentence is shown
        // instead.
        var b = bullets.Trim();
        return string.IsNullOrEmpty(b) ? generic : b;
    }

    [RelayCommand]
    private void Continue()
    {
        // Cleared first so that a stale message disappears once both boxes are checked.
        ErrorMessage = null;
        if (!TermsChecked || !PrivacyChecked)
        {
            ErrorMessage = "Accept both documents to continue.";
            return;
        }

        var s = _session.Current;
        // Acceptance is recorded before navigation, so if this call throws, the main shell is not
        // shown.
        _legal.RecordAcceptance(s.UserId, s.GetRequiredCompanyId());

        // RootViewModel is resolved from the provider on each call rather than held in a field.
        _sp.GetRequiredService<RootViewModel>().ShowMainShell();
    }
}
