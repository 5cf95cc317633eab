/*
 * Refreshes the sell screen from settings and the active categories and rebuilds the department
 * and subcategory pickers. It then loads the catalog, held tickets, live promotions and the last
 * payment in sequence, and recalculates last. With keepPlace, the earlier department and
 * subcategory ids are restored if they are still listed; otherwise the "All" entry is chosen.
 */
using System.Collections.ObjectModel;
using dalsaNo.Models;
using dalsaNo.Repositories;
using dalsaNo.ViewModels.Base;

namespace dalsaNo.ViewModels;

public partial class SellViewModel : ViewModelBase
{
    public async Task LoadAsync(bool keepPlace = false)
    {
        // Stamp the refresh before the awaits so it matches the data about to be shown.
        _sellRefreshedUtc = DateTime.UtcNow;

        // Ids are captured before the lists are replaced; 0 means there is no place to restore,
        // which matches the synthetic "All" entry.
        var keepDept = keepPlace ? (SelectedDepartment?.Id ?? 0) : 0;
        var keepSub = keepPlace ? (SelectedSubcategory?.Id ?? 0) : 0;

        var settings = await _settings.GetAsync();
        TaxRate = settings.TaxRatePercent;
        ChargeTax = settings.ChargeTax;
        ApplyStationIdentity(settings.CloudSalonId);
        ApplyPayMethods(settings);
        ApplyReturnReasons(settings);
        var cats = CategoryRepository.LabelAndSort(await _categories.GetActiveAsync());
        CategoriesList = new ObservableCollection<ProductCategory>(cats);
        DepartmentList = new ObservableCollection<ProductCategory>(
            new[] { new ProductCategory { Id = 0, Name = "All", DisplayName = "All" } }
                .Concat(cats.Where(c => c.ParentId is null or 0)));
        // Set only for the span of the selection rebuild below, then cleared before the dependent
        // notifications.
        _suppressCategory = true;
        SelectedDepartment = keepPlace && keepDept > 0
            ? DepartmentList.FirstOrDefault(d => d.Id == keepDept) ?? DepartmentList.FirstOrDefault()
            : DepartmentList.FirstOrDefault();
        var dept = SelectedDepartment;
        if (dept is not null && dept.Id > 0)
        {
            var subs = CategoriesList.Where(c => c.ParentId == dept.Id).ToList();
            SubcategoryList = new ObservableCollection<ProductCategory>(
                new[] { new ProductCategory { Id = 0, Name = "All", DisplayName = "All" } }.Concat(subs));
            // A remembered subcategory that is missing from the new list gives null, so the
            // coalesce falls back to "All".
            SelectedSubcategory = (keepPlace && keepSub > 0
                ? SubcategoryList.FirstOrDefault(s => s.Id == keepSub)
                : null) ?? SubcategoryList.FirstOrDefault();
        }
        else
        {
            SubcategoryList = new ObservableCollection<ProductCategory>();
            SelectedSubcategory = null;
        }
        _suppressCategory = false;
        // Raised by hand because these depend on the lists and selections just replaced.
        OnPropertyChanged(nameof(HasSubcategories));
        OnPropertyChanged(nameof(ShowSaleShelves));
        OnPropertyChanged(nameof(ManualCategories));
        await LoadCatalogAsync();
        await LoadHeldAsync();
        await LoadLivePromosAsync();
        await RememberLastPaidAsync();
        Recalc();
    }
}
