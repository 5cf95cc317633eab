/*
 * Builds the rows behind the settings screen: category banner rows made by merging the active
 * top-level categories with the saved banner JSON, pick choices for saved category keys, and
 * observable row types for slides, banners, hours, holidays, payment methods and return reasons.
 * LoadCategoryBannersAsync rebuilds CategoryBanners in place, restores the previous selection by
 * name and only then sets _categoryBannersLoaded. Slide and banner rows load a frozen preview
 * image whenever their path changes and raise notifications for the properties derived from that
 * path.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using dalsaNo.Data;
using dalsaNo.ViewModels.Base;
using dalsaNo.Models;
using dalsaNo.Services;
using dalsaNo.Services.Storefront;
namespace dalsaNo.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
    {
        private async Task LoadCategoryBannersAsync(dalsaNo.Models.SalonSettings settings)
        {
            var banners = CustomerAppProfile.ReadBanners(settings.CustomerCategoryBannersJson);
            IReadOnlyList<ProductCategory> roots;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the collection and
                // property updates that follow run on the same context as the caller.
                roots = await _categories.GetActiveAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // On failure the existing rows, selection and loaded flag are left unchanged.
                StatusMessage = ex.Message;
                return;
            }
            // The selected name is taken before Clear so it can be matched again after the rows
            // are rebuilt.
            var previous = SelectedCategoryBanner?.Name;
            CategoryBanners.Clear();
            // Keeps active, named, top-level categories (ParentId null or 0). Names that differ
            // only in case or surrounding spaces collapse to the one with the lowest SortOrder:
            // "Hair" at 3 and "hair " at 1 leave the one at 1. The result is ordered by SortOrder,
            // then by name.
            var categories = roots
                .Where(category => category.IsActive && !string.IsNullOrWhiteSpace(category.Name) && category.ParentId is null or 0)
                .GroupBy(category => category.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderBy(category => category.SortOrder).First())
                .OrderBy(category => category.SortOrder)
                .ThenBy(category => category.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var category in categories)
            {
                var name = category.Name.Trim();
                // Saved banners match on the trimmed name, ignoring case, and the first match
                // wins. A category with no saved banner gets an empty path.
                var banner = banners.FirstOrDefault(row => string.Equals(row.Category, name, StringComparison.OrdinalIgnoreCase));
                var desc = banner?.Description;
                // Label falls back to the name. A saved banner description takes precedence over
                // the category's own description.
                CategoryBanners.Add(new CategoryBannerRow
                {
                    Name = name,
                    Label = string.IsNullOrWhiteSpace(category.AssignLabel) ? name : category.AssignLabel.Trim(),
                    Path = banner?.Path ?? string.Empty,
                    Description = string.IsNullOrWhiteSpace(desc) ? category.Description?.Trim() ?? string.Empty : desc.Trim()
                });
            }
            // Falls back to the first row when the previous name is gone, and to null when there
            // are no rows.
            SelectedCategoryBanner = CategoryBanners.FirstOrDefault(row => string.Equals(row.Name, previous, StringComparison.OrdinalIgnoreCase))
                ?? CategoryBanners.FirstOrDefault();
            _categoryBannersLoaded = true;
        }

        /// <summary>
        /// Unlike the banner load, errors from GetActiveAsync propagate to the caller. Each key
        /// keeps its position in the list, and a key with no matching category becomes a
        /// placeholder choice titled with the key itself.
        /// </summary>
        private async Task<List<StorefrontPickChoice>> CategoryPickChoicesAsync(IReadOnlyList<string> keys)
        {
            var roots = await _categories.GetActiveAsync().ConfigureAwait(true);
            var items = new List<StorefrontPickChoice>();
            foreach (var key in keys)
            {
                var category = roots.FirstOrDefault(row => string.Equals(row.Name, key, StringComparison.OrdinalIgnoreCase));
                items.Add(category is not null ? CategoryPick(category) : new StorefrontPickChoice { Key = key, Title = key, Detail = "Saved category" });
            }
            return items;
        }
    }

    public partial class CustomerAppSlideRow : ObservableObject
    {
        [ObservableProperty]
        private string _path = string.Empty;

        [ObservableProperty]
        private string _caption = string.Empty;
        [ObservableProperty]
        private System.Windows.Media.ImageSource? _preview;
        /// <summary>
        /// Checks the disk on every read, so the value can change without a notification if the
        /// file is moved.
        /// </summary>
        public bool HasPhoto => !string.IsNullOrWhiteSpace(Path) && File.Exists(Path);
        public string FileName => HasPhoto ? System.IO.Path.GetFileName(Path) : "Photo";

        partial void OnPathChanged(string value)
        {
            // HasPhoto and FileName depend on Path, so they are raised explicitly here.
            Preview = LoadSlidePreview(value);
            OnPropertyChanged(nameof(HasPhoto));
            OnPropertyChanged(nameof(FileName));
        }

        private static System.Windows.Media.ImageSource? LoadSlidePreview(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards. Freeze makes the image read-only and usable from other threads.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                // A file that exists but cannot be decoded leaves the row without a preview.
                return null;
            }
        }
    }

    public partial class CategoryBannerRow : ObservableObject
    {
        [ObservableProperty]
        private string _path = string.Empty;
        [ObservableProperty]
        private string _description = string.Empty;
        [ObservableProperty]
        private System.Windows.Media.ImageSource? _preview;

        public string Name { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public bool HasPhoto => !string.IsNullOrWhiteSpace(Path) && File.Exists(Path);
        /// <summary>
        /// Status covers four cases: both present gives "Banner and description", photo only gives
        /// "Banner saved", description only gives "Description saved", and neither gives "No
        /// banner".
        /// </summary>
        public string Status => HasPhoto && !string.IsNullOrWhiteSpace(Description) ? "Banner and description" : !HasPhoto ? string.IsNullOrWhiteSpace(Description) ? "No banner" : "Description saved" : "Banner saved";
        public string FileName => !HasPhoto ? string.Empty : System.IO.Path.GetFileName(Path);

        partial void OnPathChanged(string value)
        {
            Preview = LoadPreview(value);
            OnPropertyChanged(nameof(HasPhoto));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(FileName));
        }

        /// <summary>
        /// A description change affects only Status, so no preview reload happens here.
        /// </summary>
        partial void OnDescriptionChanged(string value)
        {
            OnPropertyChanged(nameof(Status));
        }

        private static System.Windows.Media.ImageSource? LoadPreview(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
    public partial class SettingsHoursRow : ObservableObject
    {
        /// <summary>
        /// Day is a plain property and raises no change notification.
        /// </summary>
        public DayOfWeek Day { get; set; }
        [ObservableProperty]
        private string _dayLabel = string.Empty;
        [ObservableProperty]
        private bool _isOpen = true;
        /// <summary>
        /// The open and close times are held as display text; nothing here parses or validates
        /// them.
        /// </summary>
        [ObservableProperty]
        private string _openText = "9:00 AM";
        [ObservableProperty]
        private string _closeText = "7:00 PM";
    }

    public partial class SettingsHolidayRow : ObservableObject
    {
        /// <summary>
        /// Date and DateLabel do not notify, so they are expected to be set before the row is
        /// bound.
        /// </summary>
        public DateTime Date { get; set; }
        public string DateLabel { get; set; } = string.Empty;
        [ObservableProperty]
        private string _name = "Closed";
    }

    public partial class SettingsPaymentRow : ObservableObject
    {
        /// <summary>
        /// Method and Name are fixed at creation. Only IsEnabled is editable and observable.
        /// </summary>
        public PaymentMethod Method { get; init; }
        public string Name { get; init; } = string.Empty;
        [ObservableProperty]
        private bool _isEnabled = true;
    }

    public partial class SettingsReturnReasonRow : ObservableObject
    {
        public string Name { get; init; } = string.Empty;
        [ObservableProperty]
        private bool _isEnabled = true;
    }
}
