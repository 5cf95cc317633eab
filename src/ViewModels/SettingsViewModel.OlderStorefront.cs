/*
 * Holds the editable settings for two areas: connection details for moving data in from another
 * store database (store login, SQL server, table names, SQLite file), and the public storefront
 * (fulfillment options, fees, slug and URL, publish status, customer-facing texts and theme). Each
 * field carries ObservableProperty, so the toolkit's source generator emits a public property with
 * change notification for it, which is why the class must stay partial. Fees, radius and
 * free-shipping values are kept as raw text, so they must be parsed and checked wherever they are
 * read.
 */
namespace dalsaNo.ViewModels
{
    public partial class SettingsViewModel : ViewModels.Base.ViewModelBase, ViewModels.Base.IDeskRefresh
    {
        /// <summary>
        /// The generated property drops the underscore and capitalizes the name, so this becomes
        /// TransferStoreId; the empty-string default means bindings start with text rather than
        /// null.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferStoreId = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferUsername = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferPhone = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferPasscode = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferSqlServer = "localhost";

        /// <summary>
        /// Port is text, not a number, defaulting to "3306" alongside server "localhost" and
        /// database "ralbelor_pos".
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferSqlPort = "3306";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferSqlDatabase = "ralbelor_pos";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferSqlUsername = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferSqlPassword = "";

        /// <summary>
        /// Stored as free text rather than an enum, so any string can be assigned; it starts at
        /// "Auto".
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferSqlAuthMode = "Auto";

        /// <summary>
        /// Default table names are "products" and "customers"; both can be edited.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferProductTable = "products";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferCustomerTable = "customers";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _transferSqlitePath = "";

        /// <summary>
        /// A bool field defaults to false, so the storefront starts disabled. Pickup and curbside
        /// start offered; shipping and delivery do not.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _storefrontEnabled;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _storefrontOfferPickup = true;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _storefrontOfferCurbside = true;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _storefrontOfferShip;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _storefrontShipFeeText = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _storefrontFreeShipText = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _storefrontOfferDelivery;

        /// <summary>
        /// Delivery fee text starts at "0", while the shipping fee and free-shipping texts start
        /// empty, so empty and zero can arrive as different inputs.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _storefrontDeliveryFeeText = "0";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _storefrontDeliveryRadiusText = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _storefrontSlug = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _storefrontPublicUrl = "";

        /// <summary>
        /// Vietnamese for "not published yet"; it is the placeholder status until a publish time
        /// replaces it.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _storefrontLastPublishText = "Chưa publish";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _storefrontPickupHint = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _customerBanner = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _customerPrivacy = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _customerReturnPolicy = "";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _customerHoursPreview = "";

        /// <summary>
        /// Kept as a "#RRGGBB" hex string, not a color type.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _storefrontThemeColor = "#FF8CB4";

        /// <summary>
        /// An int field, so it starts at 0.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private int _storefrontDisplayCount;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _slideStyle = "classic";
    }
}
