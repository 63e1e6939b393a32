/*
 * Every command funnels through Run, which trims the typed path and calls one service method with
 * the session's company id, user id and active role. It then puts either a success text with the
 * path or the exception's message on the status line. Section visibility is computed from the
 * active role on each read, so Refresh raises change notifications for it. The report export
 * passes the From and To dates through AuditTrailViewModel's day helpers. A cleared date becomes
 * DateTimeOffset.MinValue or MaxValue, leaving that side open.
 */
using TorraNex.Core.Enums;
using TorraNex.Core.Security;
using TorraNex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TorraNex.Desktop.ViewModels;

/// <summary>
/// Files typed by path: the inventory workbook and the catalog lists (categories, sites, items)
/// use <see cref="FilePath"/>, the stock audit report <see cref="ReportPath"/>.
/// </summary>
public partial class ImportExportViewModel : ViewModelBase
{
    private readonly ISessionManager _session;
    private readonly ImportExportAppService _io;
    private readonly UiCultureService _ui;

    public string BadgeText => _ui.T("NavImportExport");
    public string Subtitle => _ui.T("ImportExportSubtitle");
    public string ExportButtonText => _ui.T("ImportExportExport");
    public string ImportButtonText => _ui.T("ImportExportImport");
    public string FileSectionTitle => _ui.T("ImportExportFileSection");
    public string FilePathPlaceholder => _ui.T("ImportExportFilePathPlaceholder");
    public string ReportSectionTitle => _ui.T("ImportExportReportSection");
    public string FromDateLabel => _ui.T("AuditTrailFromDate");
    public string ToDateLabel => _ui.T("AuditTrailToDate");
    public string ReportPathLabel => _ui.T("ImportExportReportPath");
    public string ReportPathPlaceholder => _ui.T("ImportExportReportPathPlaceholder");
    public string DataSectionTitle => _ui.T("ImportExportDataSection");
    public string DataSectionDescription => _ui.T("ImportExportDataSectionDescription");
    public string CategoriesTitle => _ui.T("ImportExportCategories");
    public string SitesTitle => _ui.T("ImportExportSites");
    public string ItemsTitle => _ui.T("ImportExportItems");

    // Each section follows the rule its service calls check.
    public bool IsFileSectionVisible => Permissions.CanExportInventory(Role);
    public bool IsReportSectionVisible => Permissions.CanViewAuditTrail(Role);
    public bool IsDataSectionVisible => Permissions.CanManageCompanySettings(Role);

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private string _reportPath = "";
    /// <summary>
    /// Defaults to the last thirty local days through today, the same starting range as the audit
    /// trail page.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _fromDate = DateTimeOffset.Now.Date.AddDays(-30);
    [ObservableProperty] private DateTimeOffset? _toDate = DateTimeOffset.Now.Date;

    public ImportExportViewModel(ISessionManager session, ImportExportAppService io, UiCultureService ui)
    {
        _session = session;
        _io = io;
        _ui = ui;
    }

    /// <summary>
    /// Read from the current session each time, so a change of active role is picked up on the next
    /// notification; a session is assumed to exist.
    /// </summary>
    private UserRole Role => _session.Current!.ActiveRole;

    /// <summary>
    /// The three visibility flags are plain computed properties, so they are re-announced here in
    /// case the role changed since the page was last shown.
    /// </summary>
    public void Refresh()
    {
        StatusMessage = null;
        OnPropertyChanged(nameof(IsFileSectionVisible));
        OnPropertyChanged(nameof(IsReportSectionVisible));
        OnPropertyChanged(nameof(IsDataSectionVisible));
    }

    /// <summary>
    /// The lambda adapts the five-argument export call to Run's four-argument shape, passing null
    /// as the last argument.
    /// </summary>
    [RelayCommand]
    private void ExportFile() => Run(FilePath, "ImportExportExported", (c, u, r, p) => _io.ExportInventoryExcel(c, u, r, p, null));

    /// <summary>
    /// Import reads from the same FilePath box that the inventory export writes to.
    /// </summary>
    [RelayCommand]
    private void ImportFile() => Run(FilePath, "ImportExportImported", _io.ImportInventoryFromFile);

    /// <summary>The From and To days are both included, in local time.</summary>
    [RelayCommand]
    private void ExportReport() => Run(ReportPath, "ImportExportExported", (c, u, r, p) => _io.ExportAuditTrailExcel(c, u, r, p,
        AuditTrailViewModel.LocalDayStart(FromDate) ?? DateTimeOffset.MinValue,
        AuditTrailViewModel.LocalDayEnd(ToDate) ?? DateTimeOffset.MaxValue, null));

    /// <summary>
    /// The catalog list methods match Run's delegate shape, so they are passed directly as method
    /// groups.
    /// </summary>
    [RelayCommand]
    private void ExportCategories() => Run(FilePath, "ImportExportExported", _io.ExportCategoriesExcel);

    [RelayCommand]
    private void ImportCategories() => Run(FilePath, "ImportExportImported", _io.ImportCategoriesFromFile);

    [RelayCommand]
    private void ExportSites() => Run(FilePath, "ImportExportExported", _io.ExportSitesExcel);

    [RelayCommand]
    private void ImportSites() => Run(FilePath, "ImportExportImported", _io.ImportSitesFromFile);

    [RelayCommand]
    private void ExportItems() => Run(FilePath, "ImportExportExported", _io.ExportItemsExcel);

    [RelayCommand]
    private void ImportItems() => Run(FilePath, "ImportExportImported", _io.ImportItemsFromFile);

    /// <summary>
    /// Calls the service for the session's company and role; the outcome, or the error's message,
    /// goes to the status line.
    /// </summary>
    private void Run(string path, string doneKey, Action<Guid, Guid, UserRole, string> op)
    {
        var s = _session.Current!;
        // Trimmed so spaces typed around the path are dropped; the trimmed path is also what the
        // success message shows.
        path = path.Trim();
        try
        {
            op(s.GetRequiredCompanyId(), s.UserId, s.ActiveRole, path);
            // The localized text for doneKey receives the path as its first format argument, e.g.
            // the file just written or read.
            StatusMessage = string.Format(_ui.T(doneKey), path);
        }
        catch (Exception ex)
        {
            // Any failure, including a refusal from the service's own role check, ends up on the
            // status line and is not thrown further.
            StatusMessage = ex.Message;
        }
    }
}
