/*
 * Single shared view model holding two product lists, a general one and a Douyin one, each with
 * bulk selection helpers and a selected count, plus a search text property.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using KuaishouUploader.Models;
using System.Linq;

namespace KuaishouUploader.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Created once when the type is first used and shared by every caller.
    /// </summary>
    public static MainViewModel Instance { get; } = new();

        [ObservableProperty]
        private ObservableCollection<Product> _products = new();

        public void SetProducts(List<Product> list)
        {
            // Replaces the whole collection instead of editing it, so the generated Products
            // setter raises a change notification and bound views switch to the new list.
            Products = new ObservableCollection<Product>(list);
        }

        public void SelectAll() { foreach (var p in Products) p.IsSelected = true; }
        public void DeselectAll() { foreach (var p in Products) p.IsSelected = false; }
        public void InvertSelection() { foreach (var p in Products) p.IsSelected = !p.IsSelected; }

        /// <summary>
        /// Recounted by scanning the list on every read; it has no change notification of its own.
        /// </summary>
        public int SelectedCount => Products.Count(p => p.IsSelected);

        [ObservableProperty]
        private ObservableCollection<Product> _douyinProducts = new();

        public void SetDouyinProducts(List<Product> list)
        {
            DouyinProducts = new ObservableCollection<Product>(list);
        }

        public void DouyinSelectAll() { foreach (var p in DouyinProducts) p.IsSelected = true; }
        public void DouyinDeselectAll() { foreach (var p in DouyinProducts) p.IsSelected = false; }
        public void DouyinInvertSelection() { foreach (var p in DouyinProducts) p.IsSelected = !p.IsSelected; }

        public int DouyinSelectedCount => DouyinProducts.Count(p => p.IsSelected);

        /// <summary>刷新列表预览价。</summary>
        public void RefreshDouyinPricePreview()
        {
            // Each product raises its own estimated-price change, so rows already bound to the
            // same objects update in place.
            foreach (var p in DouyinProducts)
                p.RaiseEstPrice();
        }


        [ObservableProperty]
        private string _searchText = "";
}
