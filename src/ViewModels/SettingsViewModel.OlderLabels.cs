/*
 * Holds the settings screen's bindable state for label printing, payment handles, receipts,
 * backups and data transfer. Each [ObservableProperty] field is turned by the toolkit's source
 * generator into a public property named without the underscore and with a capital first letter.
 * That property's setter raises change notification only when the value differs. Views bind to
 * these generated properties, so code should assign the properties, not the fields, or bindings
 * will not refresh.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels
{
    /// <summary>
    /// ViewModel cho màn Cài đặt (SettingsPage).
    /// </summary>
    public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
    {
        /// <summary>
        /// Besides LabelBarcodeFormat, the generator emits partial OnLabelBarcodeFormatChanging and
        /// OnLabelBarcodeFormatChanged hooks, which the class may implement to react to edits.
        /// </summary>
        [ObservableProperty]
        private string _labelBarcodeFormat;

        [ObservableProperty]
        private int _labelBarcodesPerFace;

        [ObservableProperty]
        private int _labelCopies;

        [ObservableProperty]
        private string _labelQuantityText;

        [ObservableProperty]
        private string _labelQuantityHint;

        [ObservableProperty]
        private string _labelPrintNote;

        [ObservableProperty]
        private bool _labelShowStoreName;

        [ObservableProperty]
        private bool _labelShowProductName;

        [ObservableProperty]
        private bool _labelShowPrice;

        [ObservableProperty]
        private bool _labelShowSku;

        [ObservableProperty]
        private bool _labelShowBarcodeText;

        /// <summary>
        /// Nullable, so a null value is allowed. An unfrozen WPF ImageSource belongs to the thread
        /// that created it.
        /// </summary>
        [ObservableProperty]
        private ImageSource? _labelPreview;

        [ObservableProperty]
        private string _labelPreviewHint;

        [ObservableProperty]
        private double _labelPreviewWidth;

        [ObservableProperty]
        private double _labelPreviewHeight;

        [ObservableProperty]
        private string _photoRoomApiKey;

        [ObservableProperty]
        private string _zelleHandle;

        [ObservableProperty]
        private string _cashAppCashtag;

        [ObservableProperty]
        private string _venmoUsername;

        [ObservableProperty]
        private string _stripeSecretKey;

        [ObservableProperty]
        private string _stripeReaderId;

        [ObservableProperty]
        private string _stripeConnectAccountId;

        [ObservableProperty]
        private bool _photoRoomRemoveBackground;

        [ObservableProperty]
        private bool _kickDrawer;

        [ObservableProperty]
        private bool _managerPinRequired;

        /// <summary>
        /// Stored as text rather than a number, so the bound value is whatever string the user
        /// typed.
        /// </summary>
        [ObservableProperty]
        private string _cashierDiscountCapText;

        [ObservableProperty]
        private bool _smsReceiptAsk;

        [ObservableProperty]
        private string _receiptCodeFormat;

        [ObservableProperty]
        private ImageSource? _receiptCodePreview;

        [ObservableProperty]
        private bool _backupEnabled;

        [ObservableProperty]
        private string _backupFolder;

        [ObservableProperty]
        private string _backupLastText;

        [ObservableProperty]
        private string _exportFormat;

        [ObservableProperty]
        private bool _importReplace;

        [ObservableProperty]
        private string _transferTarget;
    }
}
