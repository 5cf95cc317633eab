/*
 * Holds the bindable state for the returns, camera, line editor, manual entry, customer and
 * hold/recall panels; it declares fields only and has no logic. The CommunityToolkit.Mvvm source
 * generator turns each [ObservableProperty] field into a public property that raises change
 * notification, named by dropping the underscore and capitalizing the next letter, so _receiptTo
 * is bound as ReceiptTo.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Models;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class SellViewModel : ViewModelBase
{
    // ---------- Returns ----------

    [ObservableProperty]
    private DateTime _receiptTo;

    /// <summary>
    /// Collections start as empty instances rather than null, so bindings can enumerate them at
    /// once. Adding or removing items notifies through ObservableCollection itself, while assigning
    /// a new collection notifies through the generated property.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<EmployeeTicketRow> _returnTickets = new();

    /// <summary>
    /// Text fields start as empty strings, so bound text is never null until something assigns
    /// null.
    /// </summary>
    [ObservableProperty]
    private string _returnLookupHint = "";

    [ObservableProperty]
    private ObservableCollection<SellReturnReasonRow> _returnReasonRows = new();

    // ---------- Camera ----------

    [ObservableProperty]
    private BitmapSource? _cameraPreview;

    [ObservableProperty]
    private bool _isScanLane;

    [ObservableProperty]
    private bool _isCameraOn;

    [ObservableProperty]
    private bool _hasCamera;

    [ObservableProperty]
    private bool _flashOn;

    [ObservableProperty]
    private string _cashierName = "";

    [ObservableProperty]
    private string _cameraStatus = "";

    [ObservableProperty]
    private bool _isSkuSearch;

    [ObservableProperty]
    private bool _isMatchingPhoto;

    // ---------- Line editor ----------

    [ObservableProperty]
    private string _editPriceText = "";

    [ObservableProperty]
    private bool _isLineEditorOpen;

    [ObservableProperty]
    private string _lastAddedName = "";

    // ---------- Manual entry ----------

    [ObservableProperty]
    private bool _isManualPanelOpen;

    [ObservableProperty]
    private string _manualName = "";

    [ObservableProperty]
    private string _manualSku = "";

    [ObservableProperty]
    private string _manualBarcode = "";

    [ObservableProperty]
    private string _manualNote = "";

    /// <summary>
    /// Price and quantity are stored as strings, so whatever is typed, including an empty box or a
    /// stray letter, is held exactly as entered and is not rejected by a numeric binding.
    /// </summary>
    [ObservableProperty]
    private string _manualPriceText = "";

    [ObservableProperty]
    private string _manualQtyText = "";

    [ObservableProperty]
    private bool _manualTaxable;

    [ObservableProperty]
    private ProductCategory _manualCategory;

    // ---------- Customer ----------

    [ObservableProperty]
    private bool _isCustomerPanelOpen;

    [ObservableProperty]
    private string _customerSearch = "";

    [ObservableProperty]
    private ObservableCollection<Customer> _customerMatches = new();

    [ObservableProperty]
    private Customer? _selectedCustomer;

    [ObservableProperty]
    private string _newCustomerPhone = "";

    // ---------- Hold / Recall ----------

    [ObservableProperty]
    private ObservableCollection<SaleOrder> _heldTickets = new();

    [ObservableProperty]
    private ObservableCollection<PausedSaleChip> _pausedSales = new();

    [ObservableProperty]
    private bool _showHeldList;

    /// <summary>
    /// Left null, no held ticket is selected, just as a null SelectedCustomer means no customer.
    /// </summary>
    [ObservableProperty]
    private SaleOrder? _selectedHeldTicket;
}
