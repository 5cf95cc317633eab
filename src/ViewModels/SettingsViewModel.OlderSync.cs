using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using dalsaNo.Commands;
using dalsaNo.Data;
using dalsaNo.Helpers;
using dalsaNo.Properties;
using dalsaNo.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;

namespace dalsaNo.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
    {
        /// <summary>
        /// The toolkit generates a public WakeTime property from this field, with change
        /// notification; renaming the field renames the property that bindings use.
        /// </summary>
        [ObservableProperty]
        private string _wakeTime;

        // When enabled, schedule jobs (auto-close, PC wake) skip days where the shop has
        // no shifts scheduled. Useful for shops that close 1-2 random days per week
        // — avoids a pointless PC wake + "nobody open" warning on those days.
        [ObservableProperty]
        private bool _skipClosedDayPower;

        // When enabled, PcPowerScheduleService also configures Windows Task Scheduler
        // (schtasks) for wake + shutdown, so the machine powers down after the
        // shift closes without Firebase round-trip. Off by default because schtasks
        // requires admin elevation — turning this on will prompt for admin once.
        [ObservableProperty]
        private bool _windowsPowerFallbackEnabled;

        // Customer-facing display toggle. When ON, Desk register pushes cart state to
        // CustomerDisplayWindow (fullscreen secondary monitor) via CustomerDisplayBridge.
        // When OFF, Desk only updates its own right-side cart rail — useful for shops
        // without a second customer monitor or when the cashier wants to preview quietly.
        [ObservableProperty]
        private bool _customerDisplayEnabled;
        // Master toggle — show promo hero slideshow on Desk LEFT panel when cart empty.
        // Off = always show "Chào mừng quý khách" greeting. Independent of facebook QR.
        [ObservableProperty]
        private bool _customerDisplayShowPromos;
        // When ON, QR code visible on the Desk LEFT panel (customer below) — clicking
        // it opens the Facebook URL on the cashier's laptop. OFF = no QR anywhere on
        // the Desk laptop (only shows on customer iPad via CustomerDisplayWindow).
        [ObservableProperty]
        private bool _customerDisplayShowFacebookQr;
        // When ON, the cart-summary strip (line count + total) shows at the top of
        // the customer's left panel. OFF = greeting/promos only, no cart state.
        [ObservableProperty]
        private bool _customerDisplayShowCart;
        /// <summary>
        /// Left null until something assigns it, like every string field here, so readers of the
        /// generated property must handle null.
        /// </summary>
        [ObservableProperty]
        private string _customerDisplayFacebookUrl;
        /// <summary>
        /// Hint text for the customer display card, kept apart from the toggles so it can change
        /// without touching them.
        /// </summary>
        [ObservableProperty]
        private string _customerDisplayHint;

        // Tablet LAN sync — when ON, this dalsaNo instance debounces after any
        // settings/catalog change and syncs to all other registered stations.
        [ObservableProperty]
        private bool _stationLanSyncEnabled;

        /// <summary>
        /// Display text for the station card, kept apart from the role text so each can update on
        /// its own.
        /// </summary>
        [ObservableProperty]
        private string _stationStatusText;

        /// <summary>
        /// Display text only; the role rules that decide CanTransferData are not computed in this
        /// class.
        /// </summary>
        [ObservableProperty]
        private string _stationRoleText;
        // Only Main or (Register + lead) may transfer data to other stations; Server stations never push.
        [ObservableProperty]
        private bool _canTransferData;
        /// <summary>
        /// Generated ShowMakeMain is a plain flag; nothing in this class derives it from the
        /// station role.
        /// </summary>
        [ObservableProperty]
        private bool _showMakeMain;

        // The name + id of THIS laptop so the cashier knows which row to pick when
        // sharing with another dalsaNo. Always shown at the top of the Station
        // settings card (independent of pairing state).
        [ObservableProperty]
        private string _thisStationName;

        /// <summary>
        /// Shown next to ThisStationName so rows with the same name can still be told apart.
        /// </summary>
        [ObservableProperty]
        private string _thisStationId;

        /// <summary>
        /// Preformatted display text; it holds no count that other code can read back.
        /// </summary>
        [ObservableProperty]
        private string _stationSeatsText;

        // True when at least one other station has been seen by the master. Controls
        // whether the "RESET STATION DATA" wipe button is shown — there's no point in
        // a wipe when no peers exist.
        [ObservableProperty]
        private bool _hasStationPeers;

        // ── Cloud payroll sync ──────────────────────────────────────────────
        // Off by default. dalsaNo-side workers (nightly + per-shift-close) read
        // the payroll data and POST to Firebase. CloudPayrollStoreId is the Firebase
        // RTDB root key.
        [ObservableProperty]
        private bool _cloudPayrollSyncEnabled;

        /// <summary>
        /// Changing this value changes the Firebase root key the payroll workers write under.
        /// </summary>
        [ObservableProperty]
        private string _cloudPayrollStoreId;

        /// <summary>
        /// The username, phone and passcode below are separate bindable fields, and each one raises
        /// its own change notification.
        /// </summary>
        [ObservableProperty]
        private string _cloudPayrollUsername;

        /// <summary>
        /// Kept as a string, so leading zeros and a leading plus sign are preserved.
        /// </summary>
        [ObservableProperty]
        private string _cloudPayrollPhone;

        /// <summary>
        /// Exposed through a generated property like the other fields, so every change to it raises
        /// a change notification.
        /// </summary>
        [ObservableProperty]
        private string _cloudPayrollPasscode;

        // Scheduled cloud-push schedule. "Daily" | "PerShiftClose".
        [ObservableProperty]
        private string _cloudPayrollPushSchedule;

        // "Month" | "TwoWeek".
        [ObservableProperty]
        private string _cloudPayrollPeriodMode;

        /// <summary>
        /// Kept as a string; nothing in this class parses or checks its format, so any value
        /// reaches the worker unchanged.
        /// </summary>
        [ObservableProperty]
        private string _cloudPayrollNightlyTime;

        // Read-only status broadcast from the worker — green when last push OK, red otherwise.
        [ObservableProperty]
        private string _cloudPayrollLastPushText;

        // ── Auto-close shift (OFF by default — increases system risk) ──────
        // When enabled, Sau giờ đóng ca cửa hàng, nếu có ca AM/PM mở quá grace-timeout,
        // system auto-closes with $0 closing-balance and zero cash-counted.
        [ObservableProperty]
        private bool _autoShiftCloseEnabled;

        // Grace minutes given to wait past the next scheduled shift end before declaring
        // forget, so auto-close doesn't race the human closing the shift.
        [ObservableProperty]
        private int _autoShiftCloseGraceMinutes;

        // ── Mã vạch (Barcode) printer settings ──────────────────────────────

        // S340 — explicit printer name for label barcodes (separate from Printer1Name used by receipts).
        [ObservableProperty]
        private string _labelPrinterName;

        // S340 — typed wrapper autobound to the printer combobox. Drives LabelPrinterName
        // through OnSelectedLabelPrinterChanged.
        [ObservableProperty]
        private PrinterChoice _selectedLabelPrinter;

        // S340 — label type and size controls.
        [ObservableProperty]
        private string _labelType;

        /// <summary>
        /// Free-form string; nothing here restricts it to a fixed set of sizes.
        /// </summary>
        [ObservableProperty]
        private string _labelSize;

        // S340 — design mode. Maps to BarcodePrintHelper.LabelDesignMode:
        // "horizontal", "standard", "full".
        [ObservableProperty]
        private string _labelDesign;
    }
}
