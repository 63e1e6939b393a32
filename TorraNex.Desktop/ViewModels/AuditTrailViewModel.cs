using System.Collections.ObjectModel;
using System.Globalization;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorraNex.Desktop.ViewModels;

/// <summary>One stock audit event as the grid shows it.</summary>
public sealed record AuditTrailEntryRow(string WhenLocal, string ActorUser, string Action, string Entity, string Summary)
{
    public static AuditTrailEntryRow FromDto(AuditQueryAppService.AuditRowDto a) =>
        new(a.OccurredAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
            a.ActorUsername ?? "",
            a.ActionType,
            a.EntityType,
            a.Summary);
}

public partial class AuditTrailViewModel : ViewModelBase
{
    private readonly ISessionManager _session;
    private readonly AuditQueryAppService _audit;
    private readonly UiCultureService _ui;

    public string BadgeText => _ui.T("AuditTrail");
    public string Subtitle => _ui.T("AuditTrailSubtitle");
    public string HintText => _ui.T("AuditTrailHint");
    public string FromDateLabel => _ui.T("AuditTrailFromDate");
    public string ToDateLabel => _ui.T("AuditTrailToDate");
    public string SearchLabel => _ui.T("AuditTrailSearch");
    public string SearchPlaceholder => _ui.T("AuditTrailSearchPlaceholder");
    public string ApplyFilterLabel => _ui.T("AuditTrailApplyFilter");
    public string ResultsHeading => _ui.T("AuditTrailResults");
    public string WhenHeader => _ui.T("AuditTrailColWhen");
    public string ActorHeader => _ui.T("AuditTrailColActor");
    public string ActionHeader => _ui.T("AuditTrailColAction");
    public string EntityHeader => _ui.T("AuditTrailColEntity");
    public string SummaryHeader => _ui.T("AuditTrailColSummary");

    public ObservableCollection<AuditTrailEntryRow> Entries { get; } = new();

    /// <summary>Local calendar days, both included; a null date leaves that side open.</summary>
    [ObservableProperty] private DateTimeOffset? _fromDate = DateTimeOffset.Now.Date.AddDays(-30);
    [ObservableProperty] private DateTimeOffset? _toDate = DateTimeOffset.Now.Date;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string? _errorMessage;

    public AuditTrailViewModel(ISessionManager session, AuditQueryAppService audit, UiCultureService ui)
    {
        _session = session;
        _audit = audit;
        _ui = ui;
    }

    public void Refresh() => ApplyFilter();

    /// <summary>
    /// Reloads the newest events for the dates and text; the count says when the list stops at
    /// <see cref="AuditQueryAppService.StockAuditMaxRows"/>. A refused query empties the list and
    /// shows the service's message.
    /// </summary>
    [RelayCommand]
    private void ApplyFilter()
    {
        ErrorMessage = null;
        StatusText = "";
        Entries.Clear();
        var s = _session.Current!;
        try
        {
            var (rows, total) = _audit.Query(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole,
                LocalDayStart(FromDate), LocalDayEnd(ToDate), SearchText);
            foreach (var a in rows)
                Entries.Add(AuditTrailEntryRow.FromDto(a));
            StatusText = total > rows.Count
                ? string.Format(_ui.T("AuditTrailCountCapped"), rows.Count, total)
                : string.Format(_ui.T("AuditTrailCount"), rows.Count);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>Midnight at the start of the picked day, in local time.</summary>
    internal static DateTimeOffset? LocalDayStart(DateTimeOffset? day) =>
        day is { } d ? new DateTimeOffset(d.Date) : null;

    /// <summary>The last tick of the picked day, in local time.</summary>
    internal static DateTimeOffset? LocalDayEnd(DateTimeOffset? day) =>
        day is { } d ? new DateTimeOffset(d.Date.AddDays(1)).AddTicks(-1) : null;
}
