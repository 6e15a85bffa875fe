/*
 * Drives firmware programming from the UI by tracking whether a package is chosen and whether the
 * session is in Bootloader or Application state, and combining both into CanProgram. On each
 * session change it may pick the highest-versioned bundled .mbk that matches the unit's hardware
 * variant, unless the user has browsed to a file. ProgramAsync checks the file, the product and
 * the variant before touching the device, then stops telemetry and hands the flash to the owner's
 * update service with a progress reporter. On success it reconnects to read the new version, and
 * on failure it resumes telemetry. IsBusy blocks new programming and bundled re-selection while a
 * flash runs.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SELRIVANConsole.Models;

namespace SELRIVANConsole.ViewModels;

/// <summary>
/// Firmware programming for the standalone app: pre-selects a bundled package or lets the
/// user pick a local .mbk package, checks it against the connected unit, and installs it.
/// </summary>
public partial class UpdatesViewModel : ObservableObject
{
    /// <summary>
    /// This owner supplies the connection, log, update service and telemetry control, and all
    /// device work goes through it.
    /// </summary>
    private readonly MainViewModel _main;
    public ObservableCollection<FlashHistoryEntry> History { get; } = new();

    [ObservableProperty] private string _statusTitle = "Firmware";
    [ObservableProperty] private string _statusDetail = "Select a local .mbk package, then press Program to install.";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string? _selectedPackagePath;
    [ObservableProperty] private string _selectedPackageLabel = "No file selected";
    /// <summary>
    /// Only HasPackage carries the CanProgram notification attribute, so code that changes
    /// IsConnected or IsBusy raises CanProgram by hand.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanProgram))]
    private bool _hasPackage;
    /// <summary>
    /// Lets a later session change replace an automatic pick, but never a package the user browsed
    /// to.
    /// </summary>
    private bool _autoSelected;   // a pre-selected bundled package (vs one the user browsed)

    public bool CanProgram => HasPackage && IsConnected && !IsBusy;

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanProgram));

    public UpdatesViewModel(MainViewModel main) => _main = main;

    /// <summary>
    /// A unit counts as connected in either Bootloader or Application state, and a connected unit
    /// triggers an attempt to pre-select a bundled package.
    /// </summary>
    public void OnSessionChanged()
    {
        IsConnected = _main.Connection.State is ModuleSessionState.Bootloader
                              or ModuleSessionState.Application;
        if (IsConnected)
            TryPreselectBundledPackage();
        OnPropertyChanged(nameof(CanProgram));
    }

    /* Map the unit to its hardware variant: the boot banner first, else the module
       variant reported by the session. */
    private QuanoVex.HcVariant UnitVariant()
    {
        // A Mechanical unit is not an HC board — it never "detects" as HC.
        if (_main.Connection.Product == QuanoVex.SelrivanProduct.Mechanical)
            return QuanoVex.HcVariant.Unknown;
        // The boot banner takes precedence. Only when it yields Unknown is the session's
        // ModuleVariant mapped, and any value other than Rotary or NoRotary stays Unknown.
        var v = QuanoVex.VariantDetect.FromBootBanner(_main.Connection.BootBanner);
        if (v == QuanoVex.HcVariant.Unknown)
            v = _main.Connection.ModuleVariant switch
            {
                SELRIVANConsole.Services.ModuleVariant.Rotary   => QuanoVex.HcVariant.Rotary,
                SELRIVANConsole.Services.ModuleVariant.NoRotary => QuanoVex.HcVariant.NoRotary,
                _                                          => QuanoVex.HcVariant.Unknown,
            };
        return v;
    }

    private void TryPreselectBundledPackage()
    {
        // Skipped while a flash runs, or when the user has browsed to a package. An earlier
        // automatic pick can still be replaced, for example when a unit of the other variant is
        // connected.
        if (IsBusy || (HasPackage && !_autoSelected))
            return;
        var variant = UnitVariant();
        // A Mechanical unit, or an HC unit whose variant can't be told, gets no bundled pick.
        if (variant == QuanoVex.HcVariant.Unknown)
            return;
        try
        {
            // Bundled packages live in a Firmware folder beside the executable. If that folder is
            // missing, nothing changes.
            string dir = System.IO.Path.Combine(AppContext.BaseDirectory, "Firmware");
            if (!Directory.Exists(dir))
                return;
            // Unknown has already returned above, so only the two HC variants reach this mapping.
            var need = variant == QuanoVex.HcVariant.NoRotary
                ? QuanoVex.PackageTag.HcNoRotary : QuanoVex.PackageTag.HcRotary;
            string? best = null;
            // Because best == null is tested first, the first matching file is always taken, even
            // one whose version is 0.
            uint bestVer = 0;
            // Unreadable files are skipped, and files whose tag differs are ignored. The highest
            // FirmwareVersion wins, and a tie goes to the longer file name, so a.mbk and ab.mbk at
            // the same version give ab.mbk. With equal versions and equal name lengths, the file
            // enumerated first stays.
            foreach (var f in Directory.EnumerateFiles(dir, "*.mbk"))
            {
                QuanoVex.FirmwareImage img;
                try { img = QuanoVex.FirmwareImage.Read(f); } catch { continue; }
                if (img.Tag != need) continue;
                if (best == null || img.FirmwareVersion > bestVer
                    || (img.FirmwareVersion == bestVer
                        && Path.GetFileName(f).Length > Path.GetFileName(best).Length))
                { best = f; bestVer = img.FirmwareVersion; }
            }
            // With no match, or with the same file already selected (the path is compared
            // case-insensitively), the selection and status text stay untouched, so repeated
            // session changes don't log again.
            if (best == null || string.Equals(best, SelectedPackagePath,
                                               StringComparison.OrdinalIgnoreCase))
                return;
            SelectedPackagePath  = best;
            SelectedPackageLabel = Path.GetFileName(best)
                + $"  (bundled, {QuanoVex.VariantDetect.DisplayName(variant)})";
            HasPackage   = true;
            _autoSelected = true;
            StatusTitle  = "Firmware";
            // The version shows three bytes, from bits 16–23, 8–15 and 0–7. For example,
            // 0x00010203 prints as 1.2.3.
            StatusDetail = $"Bundled firmware {(bestVer >> 16) & 0xFF}.{(bestVer >> 8) & 0xFF}.{bestVer & 0xFF} "
                + $"for this {QuanoVex.VariantDetect.DisplayName(variant)} is selected. "
                +   "Press Program to install it, or Browse to choose another package.";
            _main.Log.Detail($"Pre-selected bundled package {best} for {variant}");
        }
        catch (Exception ex)
        {
            // Any failure here goes only to the detail log and leaves the current selection as it
            // was.
            _main.Log.Detail("Bundled package pre-select skipped: " + ex.Message);
        }
    }

    [RelayCommand]
    private void BrowsePackage()
    {
        // The file is not checked here. Format, product and variant checks all happen when Program
        // is pressed.
        var dlg = new OpenFileDialog
        {
            Filter = "WELRETEC firmware (*.mbk)|*.mbk|All files (*.*)|*.*",
            Title = "Select firmware package"
        };
        // Cancelling the dialog leaves the current selection and status unchanged.
        if (dlg.ShowDialog() != true)
            return;
        SelectedPackagePath  = dlg.FileName;
        SelectedPackageLabel = Path.GetFileName(dlg.FileName);
        HasPackage = true;
        // A browsed file clears the automatic flag, so later session changes never override the
        // user's choice.
        _autoSelected = false;
        StatusTitle  = "Firmware";
        StatusDetail = "Package selected. Connect the module and press Program when ready.";
        Progress     = 0;
        ProgressText = "";
        _main.Log.Info("Package selected");
        _main.Log.Detail("Selected package: " + dlg.FileName);
        OnPropertyChanged(nameof(CanProgram));
    }

    [RelayCommand]
    private void ClearPackage()
    {
        // Returns to the initial state, after which the next session change may pre-select a
        // bundled package again.
        SelectedPackagePath  = null;
        SelectedPackageLabel = "No file selected";
        HasPackage   = false;
        _autoSelected = false;
        Progress     = 0;
        ProgressText = "";
        StatusTitle  = "Firmware";
        StatusDetail = "Select a local .mbk package, then press Program to install.";
        OnPropertyChanged(nameof(CanProgram));
    }

    [RelayCommand]
    private async Task ProgramAsync()
    {
        // The file's existence is checked again at press time, since a selected file can be moved
        // or deleted afterwards.
        if (string.IsNullOrEmpty(SelectedPackagePath) || !File.Exists(SelectedPackagePath))
        {
            _main.Log.Warn("Choose a package first.");
            StatusDetail = "Select a local firmware package before programming.";
            return;
        }
        if (_main.Connection.Programmer == null || !_main.Connection.IsOpen)
        {
            _main.Log.Warn("Connect the module first.");
            StatusDetail = "Connect the module before programming.";
            return;
        }

        /* Refuse a product-mismatched package before anything happens — HC and Mechanical
           harnesses are different boards and different images. */
        var productErr = QuanoVex.ProductDetect.CheckPackageForUnit(
            SelectedPackagePath, _main.Connection.Product);
        // A non-null result is a user-facing refusal message, shown as the status text as it
        // stands.
        if (productErr != null)
        {
            _main.Log.Error(productErr);
            _main.Log.Detail($"Flash refused before start: unit {_main.Connection.Product}, "
                           + $"package {System.IO.Path.GetFileName(SelectedPackagePath)}");
            StatusTitle  = "Wrong package";
            StatusDetail = productErr;
            return;
        }

        QuanoVex.PackageInfo info;
        try
        {
            // Reading the image here both tests that the file parses and supplies the package
            // description used by the variant check. Any exception is reported as an invalid
            // package.
            info = QuanoVex.VariantDetect.Describe(
                SelectedPackagePath, QuanoVex.FirmwareImage.Read(SelectedPackagePath));
        }
        catch (Exception ex)
        {
            _main.Log.Error("This file is not a valid WELRETEC firmware package.");
            _main.Log.Detail("Package read failed: " + ex.Message);
            StatusTitle  = "Wrong package";
            StatusDetail = "This file is not a valid WELRETEC firmware package (.mbk).";
            return;
        }
        var unit = UnitVariant();
        // UnitVariant is always Unknown for Mechanical, so the variant check only applies to HC units. The
        // product check above already covers Mechanical.
        if (_main.Connection.Product != QuanoVex.SelrivanProduct.Mechanical)
        {
            // Receives both the raw boot banner and the derived unit variant. A non-null result is
            // refusal text, and nothing is sent to the device.
            var mismatch = QuanoVex.VariantDetect.CheckPackageVariant(info, _main.Connection.BootBanner, unit);
            if (mismatch != null)
            {
                _main.Log.Error(mismatch);
                _main.Log.Detail(
                    $"Flash refused before start: unit {unit} (banner '{_main.Connection.BootBanner}'), "
                    + $"package {System.IO.Path.GetFileName(SelectedPackagePath)} = {info.Variant} ({info.Source})");
                StatusTitle  = "Wrong package";
                StatusDetail = mismatch;
                return;
            }
        }
        // The programmer is told the unit's variant, which is Unknown for a Mechanical unit.
        _main.Connection.Programmer.KnownAppVariant = unit;
        // IsBusy is raised before telemetry stops, so CanProgram turns false and bundled
        // pre-selection is blocked for the whole flash.
        IsBusy = true;
        OnPropertyChanged(nameof(CanProgram));
        Progress = 0;
        ProgressText = "Preparing…";
        StatusTitle = "Programming…";
        StatusDetail = "Do not unplug the module until this finishes.";
        _main.StopTelemetryForFlash();   // release the stream before flashing
        try
        {
            /* Progress reported from this async method posts to the context captured at
             * construction — i.e. the UI thread — so the progress bar/texts update live. */
            var progress = new Progress<int>(p =>
            {
                // A value of 100 or more shows Finishing…, and lower values show the percentage,
                // so 42 gives Programming… 42%.
                Progress = p;
                ProgressText = p >= 100 ? "Finishing…" : $"Programming… {p}%";
            });
            // A false result covers both failures and refusals, and the branches below tell them
            // apart from the programmer's LastFailureWasAuth and LastError.
            bool ok = await _main.Updates.FlashLocalMbkAsync(_main.Connection.Programmer,
                                                             SelectedPackagePath, progress);
            // The local history is rebuilt from the update service after every completed attempt,
            // whether it succeeded or failed.
            History.Clear();
            foreach (var h in _main.Updates.History)
                History.Add(h);
            if (ok)
            {
                Progress = 100;
                ProgressText = "Complete";
                StatusTitle = "Programming complete";
                StatusDetail = "Reconnecting to refresh firmware version…";
                // The current port name is preferred, with the stored preferred port as the
                // fallback. If both are empty, the reconnect is skipped.
                string port = _main.Connection.PortName ?? _main.Connection.PreferredPort!;
                try
                {
                    _main.Telemetry.Stop();
                    _main.Connection.UpdateInProgress = false;
                    _main.Connection.Disconnect(false);
                    // After disconnecting, there is a fixed 600 ms pause before the port is opened
                    // again.
                    await Task.Delay(600);
                    if (!string.IsNullOrEmpty(port))
                    {
                        // Telemetry resumes only if the unit comes back in Application state. If
                        // it is still in another state, telemetry stays stopped.
                        await _main.Connection.ConnectAsync(port, QuanoVex.MemoryMap.Baud, true);
                        if (_main.Connection.State == ModuleSessionState.Application)
                            _main.ResumeTelemetryAfterFlash();
                    }
                    // A missing version is shown as an em dash.
                    string ver = _main.Connection.FirmwareVersion ?? "—";
                    StatusDetail = $"Running firmware {ver}.";
                    _main.Log.Success("Firmware now v" + ver);
                }
                catch (Exception reEx)
                {
                    // A failed reconnect does not undo success. The flash is still reported as
                    // complete, and the user is asked to reconnect by hand.
                    StatusDetail = "Programming complete. Disconnect and reconnect once to refresh the version.";
                    _main.Log.Detail("Post-flash reconnect: " + reEx.Message);
                    try { _main.ResumeTelemetryAfterFlash(); } catch { }
                }
            }
            else if (_main.Connection.Programmer?.LastFailureWasAuth == true)
            {
                // This branch is tested before the LastError branch, so an authentication failure
                // that also carries error text gets the handshake title rather than Wrong package.
                ProgressText = "Failed";
                StatusTitle = "Update handshake failed";
                StatusDetail = (_main.Connection.Programmer.LastError
                                ?? "The module did not accept the security handshake.")
                               + " Nothing was erased.";
                _main.ResumeTelemetryAfterFlash();
            }
            else if (_main.Connection.Programmer?.LastError is string refusal)
            {
                // Any other error text is treated as a refusal before programming began, hence the
                // status Not started.
                ProgressText = "Not started";
                StatusTitle = "Wrong package";
                StatusDetail = refusal;
                _main.ResumeTelemetryAfterFlash();
            }
            else
            {
                // A false result with no error text is reported as an unfinished flash.
                ProgressText = "Failed";
                StatusTitle = "Programming failed";
                StatusDetail = "Programming didn’t finish. Check the cable and try again.";
                _main.ResumeTelemetryAfterFlash();
            }
        }
        catch (Exception ex)
        {
            // An exception from the flash call skips the history refresh, and telemetry is resumed
            // as in the other failure paths.
            ProgressText = "Failed";
            StatusTitle = "Programming failed";
            StatusDetail = "Programming didn’t finish. Check the cable and try again.";
            _main.Log.Error("Programming failed.");
            _main.Log.Detail(ex.ToString());
            _main.ResumeTelemetryAfterFlash();
        }
        finally
        {
            // Always clears the busy state, whatever the outcome, so the Program button becomes
            // available again.
            IsBusy = false;
            OnPropertyChanged(nameof(CanProgram));
        }
    }
}
