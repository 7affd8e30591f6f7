/*
 * Runs an eight-page wizard that reverses recent data changes on a local SQL Server database by
 * reading its transaction log. The step field picks the page that ShowStep draws. NextClicked runs
 * the current page's async work: reading sizes, optionally copying the database, preparing
 * analysis storage, scanning the log, building a preview, and running a rollback test or a commit.
 * It moves to the next page only when that work succeeds. Choices from earlier pages live in
 * fields, and picking something new on an earlier page clears the state that depended on it. A
 * busy flag, a session-wide cancellation source and one linked source per operation together
 * control the buttons, the activity panel and window closing.
 */
using System.Diagnostics;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RecoveryWizard;

public partial class MainWindow : Window
{
    private const string WebsiteUrl = "https://www.mssqllogundo.example/";
    /// <summary>
    /// Set true only when ConnectAsync finds an engine major version at or above the minimum.
    /// UpdateStorageMode uses it to keep Next disabled on page 1, and any edit to the connection
    /// fields resets it.
    /// </summary>
    private bool connectionTested;
    /// <summary>
    /// Major version parsed from the discovered server version, or 0 if the text does not parse.
    /// ShowStep enables the VSS copy mode only when this is 16 or higher.
    /// </summary>
    private int engineMajor;
    /// <summary>
    /// Set just before a commit is sent. From then on, page 7 shows the commit result, Back and
    /// Close are hidden, and Next closes the window.
    /// </summary>
    private bool applyAttempted;
    /// <summary>
    /// Data and log sizes of the working database, read on page 2. They fill the size rows on the
    /// operation-mode page and the analysis estimate on page 4.
    /// </summary>
    private DatabaseSizes? assessment;
    /// <summary>
    /// Incremented by every AnalysisSelectionChanged call. An async size read writes its rows only
    /// if its captured number still equals this, so a slow earlier read cannot overwrite the rows
    /// for a newer selection.
    /// </summary>
    private int sizeRequest;
    /// <summary>
    /// Message from the last failed connection test. ShowStep shows it as the page 1 status in
    /// place of the server summary.
    /// </summary>
    private string? connectionError;
    /// <summary>
    /// Scan read back from analysis storage on page 4, or produced on page 5. When it is set, page
    /// 5 offers to reuse it and Next no longer reads "Analyze log".
    /// </summary>
    private LogTimeline? savedTimeline;
    /// <summary>
    /// Parsed on page 6. It forms part of the preview cache key and is shown in the page 7 summary.
    /// </summary>
    private DateTime restorePoint;
    /// <summary>
    /// Indexed by the step field. Entry 0 is the welcome page, which the tracker skips, so the
    /// tracker shows seven numbered entries.
    /// </summary>
    private static readonly (string Title, string Description)[] Steps =
    [
        ("Recover from an accidental data change", ""),
        ("Connect", "Connect to the local SQL Server instance that hosts your databases."),
        ("Database", "Select the database you want to recover."),
        ("Operation mode", "Choose how to work with the selected database."),
        ("Analysis database", "Choose where to store the transaction log analysis."),
        ("Analyze log", "Review the storage and transaction log options."),
        ("Restore point", "Choose the date and time to recover to using the SQL Server clock."),
        ("Recover", "Review the proposed row changes before testing recovery.")
    ];
    /// <summary>
    /// Parallel to Steps and indexed by step. After a commit attempt, ShowStep replaces the page 7
    /// text.
    /// </summary>
    private static readonly string[] PageHelp =
    [
        "",
        "",
        "Please select the database you want to restore.",
        "Both copy modes require Windows administrator access. VSS briefly pauses writes to the selected database. Stopping SQL Server disconnects users across the instance until it restarts. Direct recovery commits changes to the selected database.",
        "The wizard adds _Analysis to the database name when creating the analysis database. You can also select an existing writable database.",
        "The space estimate is based on the transaction log. If a saved scan exists, you can reuse it or scan the current log again.",
        "Choose a date and time within the log range. Recovery reverses supported transactions committed after that point.",
        "A rollback test verifies that your data returns to its original state. Commit makes the recovery changes permanent, then verifies them from a fresh connection. The foreign key option temporarily defers eligible constraints on affected tables and validates them before commit."
    ];
    /// <summary>
    /// Ranges from 0 (welcome) to 7 (recover). NextClicked and BackClicked change it, and each
    /// change is followed by ShowStep.
    /// </summary>
    private int step;
    /// <summary>
    /// Blocks repeated Next clicks, foreign key toggles and window closing while async work runs.
    /// </summary>
    private bool busy;
    private string? connectionString;
    /// <summary>
    /// Caches previews by restore point and foreign key option. Toggling the option back, or
    /// regenerating with the same time, reuses a preview instead of decoding and storing it again.
    /// The cache is cleared whenever the database, storage or scan changes.
    /// </summary>
    private readonly Dictionary<(DateTime Point, bool Defer), LogUndoPreview> previews = [];
    /// <summary>
    /// Database that analysis and recovery run against. In direct mode it is the selected database;
    /// otherwise it is the attached copy.
    /// </summary>
    private DatabaseInfo? copy;
    private DatabaseInfo? selectedDatabase;
    /// <summary>
    /// Kept together with preparedMode, so returning to page 3 with the same mode reuses the copy
    /// instead of creating another. Both are cleared when another database is selected or on
    /// reconnect.
    /// </summary>
    private DatabaseInfo? preparedCopy;
    private DatabaseCopyMode? preparedMode;
    /// <summary>
    /// List entry whose name matches the prepared storage, so page 4 preselects it on a revisit.
    /// </summary>
    private DatabaseInfo? existingStorage;
    private AnalysisStorage? storage;
    /// <summary>
    /// Set only for SQL login. The window owns the read-only password and disposes it on reconnect
    /// and on close.
    /// </summary>
    private SqlCredential? credential;
    private SecureString? password;
    /// <summary>
    /// Cancelled when the window closes, so the update check, size reads and any operation linked
    /// to it stop.
    /// </summary>
    private readonly CancellationTokenSource session = new();
    private List<DatabaseInfo> databases = [];
    private string? connectedServer;
    private RecoveryBatch? batch;
    private RecoveryResult? result;
    private LogUndoPreview? logPreview;
    /// <summary>
    /// Linked source that the cancel button cancels for the current operation; null when no
    /// operation can be cancelled.
    /// </summary>
    private CancellationTokenSource? cancellableOperation;
    /// <summary>
    /// Ticks every second to refresh the elapsed time. activityClock measures from the first
    /// ShowActivity of an operation.
    /// </summary>
    private readonly DispatcherTimer activityTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch activityClock = new();

    public MainWindow()
    {
        InitializeComponent();
        // Runs the update check after the window loads, so a slow network does not delay the first
        // page.
        Loaded += CheckForUpdateOnStartup;
        activityTimer.Tick += (_, _) => UpdateElapsed();
        Server.Text = RecoveryBatch.LocalEndpoint;
        // Draws the welcome page, step 0.
        ShowStep();
    }

    private async void CheckForUpdateOnStartup(object sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the session token, so closing the window cancels the check and the resulting
            // OperationCanceledException is swallowed below.
            var latest = await SolvetecUpdateClient.GetLatestVersionAsync(session.Token);
            if (SolvetecUpdateClient.IsNewer(latest, AppVersion.Current))
            {
                Status.Text = $"Version {latest} is available.{Environment.NewLine}{WebsiteButton.ToolTip}";
                // Modeless, so the wizard stays usable while the notice is open.
                new UpdateAvailableWindow(AppVersion.Current, latest) { Owner = this }.Show();
            }
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or InvalidDataException or IOException)
        {
            // A network problem must never prevent recovery.
        }
    }

    /// <summary>
    /// Rebuilds every page element from the fields. It runs after each step change, after each page
    /// 7 result and after a foreign key toggle. It ends with SetBusy(false) so the enabled states
    /// match the redrawn page.
    /// </summary>
    private void ShowStep()
    {
        RestorePicker.IsOpen = false;
        var current = Steps[step];
        var helpText = step == 7 && applyAttempted ? "Review the commit and verification result." : PageHelp[step];
        // The scroll position resets only when the help text changes, so redrawing the same page
        // keeps the reader's place.
        if (PageHelpText.Text != helpText)
        {
            PageHelpText.Text = helpText;
            PageHelpScroll.ScrollToTop();
        }
        HelpPane.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
        ConnectionHelp.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        PageHelpText.Visibility = step == 1 ? Visibility.Collapsed : Visibility.Visible;
        StepTitle.Text = step == 1 ? "Connect to SQL Server" : current.Title;
        StepTitle.FontSize = step == 1 ? 26 : 22;
        StepTitle.Margin = step == 1 ? new Thickness(0, 0, 0, 17) : new Thickness(0, 0, 0, 6);
        StatusFrame.Background = step == 1 ? Brushes.Honeydew : null;
        StatusFrame.CornerRadius = new CornerRadius(6);
        StatusFrame.Padding = step == 1 ? new Thickness(12) : new Thickness(0);
        PageContent.Visibility = Visibility.Visible;
        ContentScroll.ScrollToTop();
        // True only on page 7 after a verified commit. Every tracker marker then shows a check,
        // and the confetti button appears.
        var verified = step == 7 && result?.Outcome == RecoveryOutcome.CommittedVerified;
        StepTracker.ItemsSource = Steps
            .Skip(1)
            .Select((item, index) =>
            {
                // number is the Steps index, because entry 0 was skipped. On step 3, entries 1 to
                // 3 are green, 1 and 2 show checks, and 3 shows "3". The right line of entry 2 is
                // green but that of entry 3 is grey. Entry 7 has no right line.
                var number = index + 1;
                var active = number <= step;
                return new
                {
                    item.Title,
                    Marker = number < step || verified ? "✓" : number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Foreground = active ? "White" : "#242A28",
                    Background = active ? "#008442" : "White",
                    BorderBrush = active ? "#008442" : "#A5ACAA",
                    LeftLine = number == 1 ? "Transparent" : active ? "#008442" : "#A5ACAA",
                    RightLine = number == Steps.Length - 1 ? "Transparent" : number < step ? "#008442" : "#A5ACAA",
                    TitleForeground = active ? "#006B35" : "#242A28",
                    TitleWeight = active ? "SemiBold" : "Normal"
                };
            })
            .ToArray();
        Description.Text = current.Description;
        Description.Visibility = step == 0 || step == 1 ? Visibility.Collapsed : Visibility.Visible;
        WelcomeFields.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
        ConnectionFields.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        DatabaseFields.Visibility = step is 2 or 4 ? Visibility.Visible : Visibility.Collapsed;
        RestoreDatabases.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Databases.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        StorageModes.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        UpdateStorageMode();
        OperationFields.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        // Below major version 16 the VSS option is disabled. If it was still checked, for example
        // after reconnecting to an older server, direct mode is selected so page 3 never submits a
        // disabled choice.
        VssCopyMode.IsEnabled = engineMajor >= 16;
        VssVersionNotice.Visibility = VssCopyMode.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
        if (!VssCopyMode.IsEnabled && VssCopyMode.IsChecked == true)
            DirectMode.IsChecked = true;
        OperationSizes.ItemsSource = assessment is null ? null : SizeRows(assessment);
        AnalysisSizeSection.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        AnalysisFields.Visibility = step == 5 ? Visibility.Visible : Visibility.Collapsed;
        // Filled only on page 5, after page 4 has prepared the storage.
        AnalysisSummary.ItemsSource = step == 5 && storage is not null
            ? new SizeRow[]
            {
                new(FormatSize(storage.OnlineLogBytes), "Online log in use"),
                new(FormatSize(storage.EstimatedBytes), "Estimated analysis space"),
                new(FormatSize(storage.AvailableBytes), "Free on limiting volume")
            }
            : null;
        SavedScanChoice.Visibility = savedTimeline is null ? Visibility.Collapsed : Visibility.Visible;
        PlanFields.Visibility = step == 6 ? Visibility.Visible : Visibility.Collapsed;
        PreviewFields.Visibility = step == 7 && result is null ? Visibility.Visible : Visibility.Collapsed;
        // Page 7 relies on batch, logPreview and copy, which LoadPreviewAsync and the earlier
        // pages have set.
        if (step == 7)
        {
            // The two verified outcomes get fixed titles. Any other outcome reads as a commit
            // result once a commit was attempted, and as a rollback test result otherwise. With no
            // result yet the title stays "Recover".
            var title = result?.Outcome switch
            {
                RecoveryOutcome.RollbackVerified => "Rollback test passed",
                RecoveryOutcome.CommittedVerified => "Recovery complete",
                _ when applyAttempted => "Commit result",
                _ when result is not null => "Rollback test result",
                _ => current.Title
            };
            StepTitle.Text = title;
            if (result is not null)
                Description.Visibility = Visibility.Collapsed;
            BatchSql.Text = batch!.Sql;
            SqlDetails.IsExpanded = false;
            IReadOnlyList<LogUndoRow> previewRows = logPreview!.Rows;
            // Counts distinct table and key pairs. For example, three changes to one row plus one
            // change to another row give "4 change(s) across 2 row(s)".
            var affectedRows = previewRows.Select(row => (row.Table, row.Key)).Distinct().Count();
            BatchIdentity.Text = $"{copy!.Name}\nRestore point   {restorePoint:yyyy-MM-dd HH:mm:ss.fff}\n{previewRows.Count} change(s) across {affectedRows} row(s)";
            // Lists the rows in reverse of the preview's order. A null value on either side is
            // shown as "Row absent", meaning the row does not exist in that state.
            RecoveryRows.ItemsSource = previewRows
                .Reverse()
                .Select(row => new
                {
                    Location = $"dbo.{row.Table} · {row.Key}",
                    Current = row.CurrentValue ?? "Row absent",
                    Restored = row.RestoredValue ?? "Row absent"
                })
                .ToArray();
            ForeignKeySummary.Text = logPreview.ForeignKeys.Count == 0
                ? null
                : "Foreign keys to validate before commit: " + string.Join(", ", logPreview.ForeignKeys);
        }
        if (step == 2)
        {
            // Rebinding and restoring the selection keeps the earlier choice when the user comes
            // back to page 2.
            RestoreDatabases.ItemsSource = databases;
            RestoreDatabases.SelectedItem = selectedDatabase;
        }
        if (step == 4)
        {
            SuggestedStorageName.Text = AnalysisStorage.DefaultName(copy!.Name);
            // The list leaves out the working database itself and read-only databases, since the
            // analysis must be written to a separate, writable database.
            Databases.ItemsSource = databases
                .Where(database => database.Id != copy.Id && !database.IsReadOnly)
                .ToList();
            Databases.SelectedItem = existingStorage;
            // Refreshes the size rows for the current selection without waiting for a user event.
            AnalysisSelectionChanged(this, new RoutedEventArgs());
        }
        // On page 7 the verified outcomes get fixed texts, and any other outcome shows the
        // result's own message. On page 1 a failure message takes priority over the server
        // summary.
        Status.Text = step switch
        {
            1 => connectionError ?? connectedServer,
            2 when databases.Count == 0 => "No accessible user databases found.",
            7 => result?.Outcome == RecoveryOutcome.CommittedVerified
                ? "The recovery was committed. A fresh connection verified every restored row."
                : result?.Outcome == RecoveryOutcome.RollbackVerified
                    ? "The test was rolled back, and every row was verified in its original state. Select Commit to make the proposed changes permanent."
                    : result?.Message,
            _ => null
        };
        UpdateConnectionBanner();
        Celebration.Visibility = Visibility.Collapsed;
        PlayConfettiButton.Visibility = verified ? Visibility.Visible : Visibility.Collapsed;
        WebsiteButton.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Back is hidden on the welcome page and once page 7 has reached a final state. That state
        // is a commit attempt or a result whose rollback verification is still pending.
        BackButton.Visibility = step == 0 || step == 7 && (applyAttempted || result?.Outcome == RecoveryOutcome.RollbackVerificationPending)
            ? Visibility.Collapsed : Visibility.Visible;
        NextButton.Content = step switch
        {
            0 => "_Start",
            5 when savedTimeline is null => "_Analyze log",
            6 => "_Generate preview",
            7 when applyAttempted || result?.Outcome == RecoveryOutcome.RollbackVerificationPending => "_Close",
            7 when result?.Outcome == RecoveryOutcome.RollbackVerified => "_Commit",
            7 => "_Test with rollback",
            _ => "_Continue"
        };
        // After a passed rollback test, Enter no longer presses Next, so the commit needs an
        // explicit click on Commit.
        NextButton.IsDefault = step != 7 || result?.Outcome != RecoveryOutcome.RollbackVerified;
        CloseButton.Visibility = step == 7 && (applyAttempted || result?.Outcome == RecoveryOutcome.RollbackVerificationPending)
            ? Visibility.Collapsed
            : Visibility.Visible;
        SetBusy(false);
        // Confetti plays automatically only when the system allows client-area animations;
        // otherwise the user can play it with the button.
        if (verified && SystemParameters.ClientAreaAnimation)
            PlayConfetti();
    }

    private void StorageModeChanged(object sender, RoutedEventArgs e)
    {
        // The radio-button handlers are attached before this panel is created.
        if (CopySelection is null)
            return;
        UpdateStorageMode();
        AnalysisSelectionChanged(sender, e);
    }

    /// <summary>
    /// Besides showing or hiding the copy selection, this is where Next's enabled state is
    /// computed: disabled while busy, and on page 1 until a connection test has passed.
    /// </summary>
    private void UpdateStorageMode()
    {
        CopySelection.Visibility = step == 4 && CreateStorageMode.IsChecked == true
            ? Visibility.Collapsed
            : Visibility.Visible;
        CopySelection.Margin = step == 4 ? new Thickness(20, 3, 0, 0) : new Thickness(0);
        NextButton.IsEnabled = !busy && (step != 1 || connectionTested);
    }

    private async void NextClicked(object sender, RoutedEventArgs e)
    {
        if (busy)
            return;
        // In a final page 7 state, Next reads Close. Close runs before SetBusy(true), so OnClosing
        // does not block it.
        if (step == 7 && (applyAttempted || result?.Outcome == RecoveryOutcome.RollbackVerificationPending))
        {
            Close();
            return;
        }
        SetBusy(true);
        try
        {
            switch (step)
            {
                case 2:
                    // Sizes are read before any field changes. If the read throws, the previous
                    // selection and its copy stay as they were.
                    if (RestoreDatabases.SelectedItem is not DatabaseInfo working)
                        throw new InvalidOperationException("Select a working database.");
                    assessment = await AnalysisStorage.ReadSizesAsync(connectionString!, credential, working, session.Token);
                    previews.Clear();
                    DeferForeignKeys.IsChecked = false;
                    // A different database makes any prepared copy useless, so the copy is dropped
                    // and the mode resets to direct. Storage is reset and create mode re-selected
                    // on every pass.
                    if (selectedDatabase != working)
                    {
                        preparedCopy = null;
                        preparedMode = null;
                        DirectMode.IsChecked = true;
                    }
                    selectedDatabase = working;
                    copy = working;
                    existingStorage = null;
                    storage = null;
                    CreateStorageMode.IsChecked = true;
                    break;
                case 3:
                    // With neither copy mode checked, the work runs directly on the selected
                    // database.
                    var mode = VssCopyMode.IsChecked == true ? DatabaseCopyMode.Vss
                        : StoppedCopyMode.IsChecked == true ? DatabaseCopyMode.ServerStopped
                        : (DatabaseCopyMode?)null;
                    if (mode is null)
                    {
                        copy = selectedDatabase!;
                        break;
                    }
                    if (preparedCopy is not null && preparedMode == mode)
                    {
                        copy = preparedCopy;
                        break;
                    }
                    // The copy request is prepared before any confirmation, so validation errors
                    // appear before the user is asked to accept downtime.
                    var request = await LocalDatabaseCopy.PrepareAsync(
                        connectionString!, credential, selectedDatabase!, mode.Value, session.Token);
                    // If the user declines the stop, return leaves the step unchanged. The finally
                    // block still clears the activity panel and the busy state.
                    if (mode == DatabaseCopyMode.ServerStopped && MessageBox.Show(
                        this,
                        "Stop local SQLEXPRESS and its running dependent services now? This disconnects users until the files are copied and the services restart.",
                        "Confirm SQL Server downtime", MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                        return;
                    ShowActivity(
                        "Creating a separate database",
                        mode == DatabaseCopyMode.Vss
                            ? "Capturing the snapshot, copying files, and attaching the copy."
                            : "Stopping SQL Server, copying files, restarting SQL Server, and attaching the copy.");
                    // No cancellation token is passed and no cancel button is offered while the
                    // copy is created.
                    preparedCopy = await LocalDatabaseCopy.CreateAsync(
                        connectionString!, credential, request, mode.Value);
                    preparedMode = mode;
                    copy = preparedCopy;
                    break;
                case 4:
                    previews.Clear();
                    var create = CreateStorageMode.IsChecked == true;
                    var selected = Databases.SelectedItem as DatabaseInfo;
                    if (!create && selected is null)
                        throw new InvalidOperationException("Select a separate analysis database.");
                    // Create mode looks for a database that already has the default analysis name,
                    // compared case-insensitively. If one exists it is reused; if none does,
                    // selected stays null and PrepareAsync creates it.
                    if (create)
                    {
                        var suggested = AnalysisStorage.DefaultName(copy!.Name);
                        selected = databases.FirstOrDefault(database =>
                            string.Equals(database.Name, suggested, StringComparison.OrdinalIgnoreCase));
                    }
                    Status.Text = "Checking analysis storage…";
                    storage = await AnalysisStorage.PrepareAsync(connectionString!, credential, copy!, selected, session.Token);
                    // After PrepareAsync has created a new database, the list is read again so the
                    // new database can be found by name.
                    if (selected is null)
                        (_, databases) = await SqlDiscovery.ConnectAsync(connectionString!, credential, session.Token);
                    existingStorage = databases.SingleOrDefault(db => db.Name == storage.Name);
                    // If this storage already holds a scan for the working database, reuse is
                    // checked by default on page 5.
                    savedTimeline = await storage.ReadTimelineAsync(connectionString!, credential, copy!, session.Token);
                    ReuseScan.IsChecked = savedTimeline is not null;
                    break;
                case 5:
                    // Reusing the saved scan skips the log read entirely and only sets up the
                    // restore range.
                    if (savedTimeline is not null && ReuseScan.IsChecked == true)
                    {
                        SetRestoreRange(savedTimeline);
                        break;
                    }
                    previews.Clear();
                    var analysisCancellation = BeginCancelableOperation();
                    ShowActivity("Analyzing the transaction log", "Reading available transactions and saving the scan.");
                    // The flag tells the scan whether a saved scan already exists for this
                    // database.
                    var timeline = await storage!.ScanAndStoreAsync(
                        connectionString!, credential, copy!, savedTimeline is not null, analysisCancellation);
                    SetRestoreRange(timeline);
                    savedTimeline = timeline;
                    break;
                case 6:
                    // The restore point is parsed first, so bad text throws an ArgumentException
                    // before any work starts.
                    restorePoint = ReadRestorePoint();
                    var defer = DeferForeignKeys.IsChecked == true;
                    var preparationCancellation = BeginCancelableOperation();
                    ShowActivity("Preparing recovery preview", "Decoding transactions committed after the selected time.");
                    await LoadPreviewAsync(defer, preparationCancellation);
                    // The previous result and commit flag are cleared only after the preview
                    // loads, so a failure leaves the earlier page 7 state intact.
                    result = null;
                    applyAttempted = false;
                    break;
                case 7:
                    // A verified rollback test turns this click into the commit. Cancel stays
                    // hidden until SQL Server confirms the commit. The callback then switches the
                    // panel to the verification checklist and offers to stop verification.
                    if (result?.Outcome == RecoveryOutcome.RollbackVerified)
                    {
                        var applyCancellation = BeginCancelableOperation();
                        CancelOperationButton.Visibility = Visibility.Collapsed;
                        ShowActivity("Applying the tested batch", "Waiting for confirmation from SQL Server.");
                        applyAttempted = true;
                        result = await batch!.ApplyAsync(applyCancellation, () =>
                        {
                            ShowActivity(
                                "Committed · verifying",
                                "SQL Server confirmed the commit. Checking the restored rows from a fresh connection.",
                                verifying: true);
                            CancelOperationButton.Content = "_Stop verification";
                            CancelOperationButton.Visibility = Visibility.Visible;
                        });
                    }
                    else
                    {
                        var testCancellation = BeginCancelableOperation();
                        CancelOperationButton.Content = "_Stop test";
                        ShowActivity("Rollback test in progress", "The tested change runs inside a transaction on the working copy.");
                        // Stop test remains available until the rollback begins; the callback then
                        // hides it.
                        result = await batch!.TestAsync(testCancellation, () =>
                        {
                            CancelOperationButton.Visibility = Visibility.Collapsed;
                            ShowActivity("Rollback in progress", "Waiting for SQL Server and fresh verification.");
                        });
                    }
                    // Page 7 redraws itself with the result. The return skips step++.
                    ShowStep();
                    return;
            }
            // The step advances only when the current case finishes without an exception.
            step++;
            ShowStep();
        }
        catch (InvalidOperationException error)
        {
            Status.Text = error.Message;
        }
        catch (SqlException error)
        {
            // SqlException numbers in the listed ranges have their message shown as is. Any other
            // number is shown only as a generic text that includes the number.
            Status.Text = error.Number is >= 51300 and <= 51302 or >= 51400 and <= 51403 or >= 51100 and <= 51102
                ? error.Message
                : $"SQL Server request failed (error {error.Number}). Check database access and log visibility.";
        }
        catch (ArgumentException error)
        {
            Status.Text = error.Message;
        }
        catch (OperationCanceledException)
        {
            Status.Text = "Request cancelled.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status.Text = error.Message;
        }
        finally
        {
            // Runs on success, failure and the early return alike: the operation source is
            // released and the activity panel is hidden before the state check below.
            EndCancelableOperation();
            HideActivity();
            // An apply never returns RollbackVerified, so this result means the commit attempt
            // threw. The page is redrawn with the error as the commit result, so Next reads Close.
            if (step == 7 && applyAttempted && result?.Outcome == RecoveryOutcome.RollbackVerified)
            {
                result = new RecoveryResult(RecoveryOutcome.CommitUncertain, Status.Text);
                ShowStep();
            }
            SetBusy(false);
        }
    }

    /// <summary>
    /// Builds the connection string from the form and discovers the server and its databases. A
    /// successful run discards every later choice that depended on the old connection.
    /// </summary>
    private async Task ConnectAsync()
    {
        var server = Server.Text.Trim();
        if (server.Length == 0)
            throw new ArgumentException("Enter a server name or instance.");
        // A port turns the server into "tcp:host,port". For example, "localhost" with 1433 becomes
        // "tcp:localhost,1433". A port outside 1 to 65535, or a server that already has an
        // instance name, a port or the lpc: prefix, is rejected.
        if (!string.IsNullOrWhiteSpace(Port.Text))
        {
            if (!ushort.TryParse(Port.Text.Trim(), out var port) || port == 0
                || server.Contains('\\') || server.Contains(',') || server.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "For a TCP port, enter a host name and a port from 1 to 65535.");
            }
            server = $"{(server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? "" : "tcp:")}{server},{port}";
        }
        // Only local endpoints are accepted; anything else fails before a connection is attempted.
        if (!RecoveryBatch.IsLocalEndpoint(server))
        {
            throw new ArgumentException(
                @"Use lpc:.\SQLEXPRESS or a loopback TCP address such as localhost with the SQL Server port.");
        }
        var windows = Authentication.SelectedIndex == 0;
        credential = null;
        // The previous password is disposed before the new one is read, so only the current one is
        // held.
        password?.Dispose();
        password = null;
        if (!windows)
        {
            password = SqlPassword.SecurePassword;
            if (SqlLogin.Text.Trim().Length == 0 || password.Length == 0)
                throw new ArgumentException("Enter the SQL login and password.");
            // SqlCredential requires a read-only SecureString.
            password.MakeReadOnly();
            credential = new SqlCredential(SqlLogin.Text.Trim(), password);
        }
        // The connection goes to master with mandatory encryption, an 8-second timeout, no
        // retries, no pooling and read-only intent. The server certificate is trusted without
        // validation only when that box is checked.
        connectionString = new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = "master",
            IntegratedSecurity = windows,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = TrustServerCertificate.IsChecked == true,
            ConnectTimeout = 8,
            ConnectRetryCount = 0,
            ApplicationName = "SQL Log Recovery discovery",
            Pooling = false,
            ApplicationIntent = ApplicationIntent.ReadOnly
        }.ConnectionString;
        var (discovered, discoveredDatabases) = await SqlDiscovery.ConnectAsync(
            connectionString, credential, session.Token);
        // A new connection invalidates the database list and every copy and storage choice made
        // from the old one.
        databases = discoveredDatabases;
        copy = null;
        selectedDatabase = null;
        preparedCopy = null;
        preparedMode = null;
        storage = null;
        existingStorage = null;
        connectedServer = $"{discovered.Name} · {discovered.Edition} · {discovered.Version} · {discovered.Authentication}";
        // An unparsable version gives 0, which fails the minimum check below.
        engineMajor = Version.TryParse(discovered.Version, out var discoveredVersion)
            ? discoveredVersion.Major : 0;
        connectionTested = engineMajor >= SyntheticLogUndo.MinimumEngineVersion;
        if (!connectionTested)
            connectedServer += "\nMSSQL LogUndo requires SQL Server 2016 or later.";
        else if (engineMajor != 17)
            connectedServer += "\nThis SQL Server version has not been validated. Recovery is available when the log records pass the decoder's checks.";
    }

    /// <summary>
    /// Sets the calendar bounds, the default restore point and the range labels from a scan. The
    /// selection and bounds are cleared first, so the new range is set on a blank calendar and not
    /// against the previous scan's dates.
    /// </summary>
    private void SetRestoreRange(LogTimeline timeline)
    {
        RestoreDate.SelectedDate = null;
        RestoreDate.DisplayDateStart = null;
        RestoreDate.DisplayDateEnd = null;
        var begin = timeline.Start;
        var end = timeline.End;
        RestoreDate.DisplayDateStart = begin.Date;
        RestoreDate.DisplayDateEnd = end.Date;
        // The default point is 1 ms before the latest commit, so that commit falls after the point
        // and would be reversed. For example, a commit at 10:15:30.250 gives 10:15:30.249. With no
        // commit times, the point is the log start, and it never falls before that start.
        var latestCommit = timeline.Transactions.Max(entry => entry.Committed);
        var latestPoint = latestCommit?.AddMilliseconds(-1) ?? begin;
        if (latestPoint < begin)
            latestPoint = begin;
        RestoreDateTime.Text = FormatRestorePoint(latestPoint);
        LogBegin.Text = begin.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        LogEnd.Text = end.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void UpdateConnectionBanner()
    {
        // On page 1 the banner hides when there is no status, and it is green only when a test has
        // passed.
        StatusFrame.Visibility = step == 1 && string.IsNullOrEmpty(Status.Text)
            ? Visibility.Collapsed : Visibility.Visible;
        if (step == 1)
            StatusFrame.Background = connectionTested ? Brushes.Honeydew : Brushes.MistyRose;
    }

    /// <summary>
    /// Converts bytes to MiB with one decimal in the current culture; 1,572,864 bytes gives "1.5
    /// MiB".
    /// </summary>
    private static string FormatSize(long bytes) => $"{bytes / 1024.0 / 1024.0:N1} MiB";

    private static SizeRow[] SizeRows(DatabaseSizes sizes) =>
    [
        new(FormatSize(sizes.DataBytes), "Data files"),
        new(FormatSize(sizes.LogBytes), $"Log files ({FormatSize(sizes.UsedLogBytes)} in use)")
    ];

    /// <summary>
    /// Refreshes the page 4 size rows for the chosen analysis target. The guard also covers events
    /// raised before AnalysisSizes exists and events raised on other pages.
    /// </summary>
    private async void AnalysisSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (step != 4 || assessment is null || AnalysisSizes is null)
            return;
        var request = ++sizeRequest;
        var creating = CreateStorageMode.IsChecked == true;
        var selected = creating
            ? databases.FirstOrDefault(db => string.Equals(
                db.Name, AnalysisStorage.DefaultName(copy!.Name), StringComparison.OrdinalIgnoreCase))
            : Databases.SelectedItem as DatabaseInfo;
        // The estimate appears at once. The chosen database's own sizes are added when the async
        // read returns.
        AnalysisSizes.ItemsSource = creating || selected is not null
            ? new[] { new SizeRow(FormatSize(assessment.EstimatedAnalysisBytes), "Estimated analysis space") }
            : null;
        // No size read is needed without a target, or when the target is the working database
        // itself.
        if (selected is null || selected.Id == copy!.Id)
            return;
        try
        {
            var sizes = await AnalysisStorage.ReadSizesAsync(connectionString!, credential, selected, session.Token);
            // Results are applied only if no newer selection has started and the user is still on
            // page 4.
            if (request == sizeRequest && step == 4)
                AnalysisSizes.ItemsSource = SizeRows(sizes)
                    .Append(new SizeRow(FormatSize(assessment.EstimatedAnalysisBytes), "Estimated analysis space"))
                    .ToArray();
        }
        catch (Exception error) when (error is SqlException or InvalidOperationException or OperationCanceledException)
        {
            // A cancelled read leaves the estimate-only rows in place; other failures show the
            // size as unavailable.
            if (request == sizeRequest && step == 4 && error is not OperationCanceledException)
                AnalysisSizes.ItemsSource = new[] { new SizeRow("Unavailable", "Analysis database size") };
        }
    }

    /// <summary>
    /// Gets the preview for the current restore point and foreign key option. On a cache miss it
    /// decodes the log, stores the run in analysis storage and caches the preview. Caching happens
    /// only after storing succeeds, so a failed store is tried again next time.
    /// </summary>
    private async Task LoadPreviewAsync(bool defer, CancellationToken cancellation)
    {
        var key = (restorePoint, defer);
        if (!previews.TryGetValue(key, out var preview))
        {
            preview = await SyntheticLogUndo.GenerateAtAsync(connectionString!, copy!, restorePoint, defer, cancellation, credential);
            var run = AnalysisRun.Create(null, copy!, preview, restorePoint, defer);
            await storage!.StoreAsync(connectionString!, credential, run, preview, cancellation);
            previews.Add(key, preview);
        }
        // Both fields come from the same preview, so the SQL shown on page 7 is the batch that
        // will run.
        logPreview = preview;
        batch = preview.Batch;
    }

    private async void ForeignKeysChanged(object sender, RoutedEventArgs e)
    {
        // The option can change the preview only before a test has produced a result.
        if (busy || step != 7 || result is not null)
            return;
        var defer = DeferForeignKeys.IsChecked == true;
        SetBusy(true);
        try
        {
            ShowActivity("Updating recovery preview", "Checking the selected foreign key option.");
            await LoadPreviewAsync(defer, BeginCancelableOperation());
            ShowStep();
        }
        catch (Exception error) when (error is SqlException or InvalidOperationException or OperationCanceledException)
        {
            // On failure the check box is reverted to match the preview still shown. If the
            // reversal raises this handler again, busy is still true, so that call returns at
            // once.
            DeferForeignKeys.IsChecked = !defer;
            Status.Text = error is OperationCanceledException ? "Request cancelled." : error.Message;
        }
        finally
        {
            EndCancelableOperation();
            HideActivity();
            SetBusy(false);
        }
    }

    private static string FormatRestorePoint(DateTime value) =>
        value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);

    private bool TryReadRestorePoint(out DateTime value)
    {
        // Seconds are required, and the fraction is optional with up to three digits: "12:00:00"
        // and "12:00:00.5" both parse, the second as half a second.
        return DateTime.TryParseExact(RestoreDateTime.Text.Trim(),
            ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFF"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out value);
    }

    private DateTime ReadRestorePoint()
    {
        if (TryReadRestorePoint(out var value))
            return value;
        throw new ArgumentException("Enter a date and time as YYYY-MM-DD HH:mm:ss, with optional milliseconds.");
    }

    private void OpenRestorePickerClicked(object sender, RoutedEventArgs e)
    {
        if (RestorePicker.IsOpen)
        {
            CancelRestorePickerClicked(sender, e);
            return;
        }
        // The picker starts from the typed point if it parses, otherwise from the range start or
        // today. A date outside the scanned range is replaced by the range start.
        var value = TryReadRestorePoint(out var parsed) ? parsed : RestoreDate.DisplayDateStart ?? DateTime.Today;
        RestoreDate.SelectedDate = value.Date >= RestoreDate.DisplayDateStart && value.Date <= RestoreDate.DisplayDateEnd
            ? value.Date
            : RestoreDate.DisplayDateStart;
        if (RestoreDate.SelectedDate is { } displayed)
            RestoreDate.DisplayDate = displayed;
        RestoreHour.Text = value.ToString("HH", System.Globalization.CultureInfo.InvariantCulture);
        RestoreMinute.Text = value.ToString("mm", System.Globalization.CultureInfo.InvariantCulture);
        RestoreSecond.Text = value.ToString("ss", System.Globalization.CultureInfo.InvariantCulture);
        RestoreFraction.Text = value.ToString("fff", System.Globalization.CultureInfo.InvariantCulture);
        RestorePickerError.Text = null;
        RestorePicker.IsOpen = true;
    }

    private void CancelRestorePickerClicked(object sender, RoutedEventArgs e)
    {
        RestorePicker.IsOpen = false;
        RestoreDateTime.Focus();
    }

    private void ApplyRestorePickerClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            RestoreDateTime.Text = FormatRestorePoint(ReadPickerPoint());
            RestorePicker.IsOpen = false;
            RestoreDateTime.Focus();
        }
        catch (ArgumentException error)
        {
            RestorePickerError.Text = error.Message;
        }
    }

    private DateTime ReadPickerPoint()
    {
        // The fraction is padded on the right, so "5" means 500 ms, not 5. NumberStyles.None
        // rejects signs and spaces, and a four-digit fraction fails the 999 limit.
        var fraction = RestoreFraction.Text.Trim().PadRight(3, '0');
        if (RestoreDate.SelectedDate is not { } date
            || !int.TryParse(RestoreHour.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var hour) || hour is < 0 or > 23
            || !int.TryParse(RestoreMinute.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minute) || minute is < 0 or > 59
            || !int.TryParse(RestoreSecond.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var second) || second is < 0 or > 59
            || !int.TryParse(fraction, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var milliseconds) || milliseconds is < 0 or > 999)
        {
            throw new ArgumentException("Select a date and enter a valid 24-hour time.");
        }
        // Adds the time of day to midnight of the selected date.
        return date.Date + new TimeSpan(0, hour, minute, second, milliseconds);
    }

    private void CelebrationClicked(object sender, RoutedEventArgs e)
    {
        PlayConfetti();
    }

    /// <summary>
    /// Launches 52 animated pieces from the bottom centre of a canvas placed below the status
    /// frame, then clears them. The button stays disabled until cleanup runs.
    /// </summary>
    private void PlayConfetti()
    {
        Brush[] colors =
        [
            Brushes.SeaGreen,
            Brushes.MediumSeaGreen,
            Brushes.Gold,
            Brushes.CornflowerBlue,
            Brushes.Coral
        ];
        PlayConfettiButton.IsEnabled = false;
        Celebration.Children.Clear();
        // Layout is forced so the status frame's position and the canvas size are current before
        // they are measured.
        ContentScroll.UpdateLayout();
        var statusBottom = StatusFrame
            .TranslatePoint(new Point(0, StatusFrame.ActualHeight), ContentScroll).Y;
        Celebration.Margin = new Thickness(0, Math.Max(0, statusBottom), 0, 0);
        Celebration.Visibility = Visibility.Visible;
        Celebration.UpdateLayout();
        var width = Celebration.ActualWidth;
        var height = Celebration.ActualHeight;
        for (var index = 0; index < 52; index++)
        {
            var random = Random.Shared;
            var rotation = new RotateTransform(random.Next(360));
            var confetto = new Rectangle
            {
                Width = random.Next(4, 8),
                Height = random.Next(6, 11),
                Fill = colors[index % colors.Length],
                RenderTransform = rotation,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            Celebration.Children.Add(confetto);

            var duration = TimeSpan.FromMilliseconds(random.Next(1200, 2050));
            var startX = width / 2 + random.Next(-8, 9);
            // peakY is between 45% and 98% of the canvas height, so each piece stays on the
            // canvas.
            var peakY = height * (0.45 + random.NextDouble() * 0.53);
            var verticalMotion = new DoubleAnimationUsingKeyFrames { Duration = duration };
            for (var frame = 0; frame <= 16; frame++)
            {
                var progress = frame / 16.0;
                // Rises from the centered burst, peaks above it, then falls to land.
                var relativeY = 4 * peakY * progress * (1 - progress);
                verticalMotion.KeyFrames.Add(new LinearDoubleKeyFrame(height - relativeY, KeyTime.FromPercent(progress)));
            }
            var finalX = random.NextDouble() * width;
            confetto.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(startX, finalX, duration));
            confetto.BeginAnimation(Canvas.TopProperty, verticalMotion);
            // Opacity stays full for the first 75% of each piece's flight and then fades to zero.
            var visibility = new DoubleAnimationUsingKeyFrames { Duration = duration };
            visibility.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromPercent(0)));
            visibility.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.75)));
            visibility.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
            confetto.BeginAnimation(OpacityProperty, visibility);
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(rotation.Angle, rotation.Angle + random.Next(-430, 431), duration));
        }

        // A no-op opacity animation serves as a 2200 ms timer. Every piece lasts at most 2049 ms,
        // so all have finished when its Completed handler clears the canvas.
        var cleanup = new DoubleAnimation(1, 1, TimeSpan.FromMilliseconds(2200));
        cleanup.Completed += (_, _) =>
        {
            Celebration.Children.Clear();
            Celebration.Visibility = Visibility.Collapsed;
            PlayConfettiButton.IsEnabled = true;
        };
        Celebration.BeginAnimation(OpacityProperty, cleanup);
    }

    private void ConnectionChanged(object sender, RoutedEventArgs e)
    {
        // Any edit invalidates the tested connection. The NextButton check skips events raised
        // before the window's controls exist.
        connectionTested = false;
        connectedServer = null;
        connectionError = null;
        if (NextButton is not null && step == 1)
        {
            Status.Text = null;
            UpdateConnectionBanner();
            // Recomputes Next's enabled state, so it turns off until the next successful test.
            UpdateStorageMode();
        }
    }

    private async void TestConnectionClicked(object sender, RoutedEventArgs e)
    {
        connectionTested = false;
        connectionError = null;
        Status.Text = null;
        UpdateConnectionBanner();
        SetBusy(true);
        try
        {
            await ConnectAsync();
            Status.Text = connectedServer;
            UpdateConnectionBanner();
        }
        catch (Exception error) when (error is SqlException or ArgumentException or InvalidOperationException)
        {
            // For SQL errors only the error number is shown.
            connectionError = error is SqlException sql
                ? $"Connection test failed (SQL Server error {sql.Number})."
                : error.Message;
            Status.Text = connectionError;
            UpdateConnectionBanner();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void AuthenticationChanged(object sender, SelectionChangedEventArgs e)
    {
        ConnectionChanged(sender, e);
        // Index 1 is SQL login, which needs the login fields.
        if (SqlLoginFields is not null)
            SqlLoginFields.Visibility = Authentication.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetBusy(bool value)
    {
        busy = value;
        UpdateStorageMode();
        CloseButton.IsEnabled = !value;
        // Back stays disabled on the welcome page, after a commit attempt and while a rollback
        // verification is pending.
        BackButton.IsEnabled = !value && step > 0 && !applyAttempted
                               && result?.Outcome != RecoveryOutcome.RollbackVerificationPending;
        ConnectionFields.IsEnabled = !value;
        DatabaseFields.IsEnabled = !value;
        PlanFields.IsEnabled = !value;
        PreviewFields.IsEnabled = !value;
        AnalysisFields.IsEnabled = !value;
    }

    private void BackClicked(object sender, RoutedEventArgs e)
    {
        // Leaving page 7 discards the test result, so returning shows the preview again. The
        // cached preview and batch are kept.
        if (step == 7)
            result = null;
        step--;
        ShowStep();
    }

    private void WebsiteClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execute opens the address with the system's default handler. The returned
            // process handle is disposed at once.
            using (Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true }))
            {
            }
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Status.Text = $"Open this address in your browser: {WebsiteUrl}";
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private CancellationToken BeginCancelableOperation()
    {
        // The token is linked to the session, so closing the window cancels the operation too. The
        // button text and enabled state reset for each operation.
        cancellableOperation = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        CancelOperationButton.IsEnabled = true;
        CancelOperationButton.Content = "_Cancel operation";
        CancelOperationButton.Visibility = Visibility.Visible;
        return cancellableOperation.Token;
    }

    private void EndCancelableOperation()
    {
        CancelOperationButton.Visibility = Visibility.Collapsed;
        // Releases the linked source, so a later cancel click has nothing to cancel until the next
        // operation begins.
        cancellableOperation?.Dispose();
        cancellableOperation = null;
    }

    private void CancelOperationClicked(object sender, RoutedEventArgs e)
    {
        // The button is disabled so a second click cannot repeat the request. The notice goes to
        // whichever area is visible.
        CancelOperationButton.IsEnabled = false;
        if (ActivityPanel.Visibility == Visibility.Visible)
            ActivityDetail.Text = "Stopping. Waiting for SQL Server…";
        else
            Status.Text = "Cancelling. Waiting for SQL Server…";
        cancellableOperation?.Cancel();
    }

    private void ShowActivity(string title, string detail, bool verifying = false)
    {
        ActivityTitle.Text = title;
        ActivityDetail.Text = detail;
        Status.Text = null;
        ActivityPanel.Visibility = Visibility.Visible;
        PageContent.Visibility = Visibility.Collapsed;
        ContentScroll.ScrollToTop();
        TimedActivity.Visibility = verifying ? Visibility.Collapsed : Visibility.Visible;
        VerificationChecklist.Visibility = verifying ? Visibility.Visible : Visibility.Collapsed;
        // The clock restarts only when it is stopped. Successive phases of one operation, such as
        // commit and then verification, therefore share one elapsed time.
        if (!activityClock.IsRunning)
        {
            activityClock.Restart();
            activityTimer.Start();
        }
        UpdateElapsed();
    }

    /// <summary>
    /// Formats the elapsed time as hours, minutes and seconds; the backslashes escape the colons in
    /// the format string.
    /// </summary>
    private void UpdateElapsed() => ElapsedText.Text = $"Elapsed time   {activityClock.Elapsed:hh\\:mm\\:ss}";

    private void HideActivity()
    {
        activityTimer.Stop();
        // Resetting the clock makes the next operation start its elapsed time from zero.
        activityClock.Reset();
        ActivityPanel.Visibility = Visibility.Collapsed;
        PageContent.Visibility = Visibility.Visible;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused while busy, so no window teardown interrupts an operation in
        // progress.
        if (busy)
            e.Cancel = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels outstanding session work before the source and the password are disposed.
        session.Cancel();
        session.Dispose();
        password?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Value shown in the size lists: a formatted size and what it measures.
    /// </summary>
    private sealed record SizeRow(string Size, string Description);
}
