/*
 * Static helpers on the settings view model pick out active, named, root-level product categories
 * and return their names without surrounding whitespace.
 */
using dalsaNo.Models;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase, IDeskRefresh
    {
        /// <summary>
        /// A ParentId of null or 0 both count as having no parent.
        /// </summary>
        private static bool IsTopLevelCategory(ProductCategory category) =>
            category.IsActive
            && !string.IsNullOrWhiteSpace(category.Name)
            && (category.ParentId is null or 0);

        /// <summary>
        /// Name must not be null here; IsTopLevelCategory rejects null or blank names.
        /// </summary>
        private static string TrimmedCategoryName(ProductCategory category) => category.Name.Trim();
    }
}
