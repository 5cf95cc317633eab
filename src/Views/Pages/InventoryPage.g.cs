#pragma warning disable 1591

namespace dalsaNo.Views.Pages {
    
    
    /// <summary>
    /// InventoryPage
    /// </summary>
    public partial class InventoryPage : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        #pragma warning disable 1591
    
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.CheckBox KeyboardToggle;
        
        #line default
        #line hidden
        
        
        #line 86 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox ScanCodeBox;
        
        #line default
        #line hidden
        
        
        #line 121 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border InventoryCameraHost;
        
        #line default
        #line hidden
        
        
        #line 127 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border AdvancedCard;
        
        #line default
        #line hidden
        
        
        #line 131 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.RowDefinition CacheSectionRow;
        
        #line default
        #line hidden
        
        
        #line 132 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.RowDefinition AdvancedToolsRow;
        
        #line default
        #line hidden
        
        
        #line 133 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ScrollViewer AdvancedTools;
        
        #line default
        #line hidden
        
        
        #line 154 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Button CacheClose;
        
        #line default
        #line hidden
        
        
        #line 175 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox CatalogSearchBox;
        
        #line default
        #line hidden
        
        
        #line 215 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.RowDefinition CacheListRow;
        
        #line default
        #line hidden
        
        
        #line 216 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.RowDefinition ChangeLogRow;
        
        #line default
        #line hidden
        
        
        #line 246 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.ListBox CacheHitList;
        
        #line default
        #line hidden
        
        
        #line 268 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.DockPanel ChangeLogHost;
        
        #line default
        #line hidden
        
        
        #line 280 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid ScanOverlay;
        
        #line default
        #line hidden
        
        
        #line 289 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border ScanScrim;
        
        #line default
        #line hidden
        
        
        #line 333 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border ScanDrawer;
        
        #line default
        #line hidden
        
        
        #line 335 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Media.TranslateTransform ScanDrawerX;
        
        #line default
        #line hidden
        
        
        #line 344 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.TextBox DrawerScanBox;
        
        #line default
        #line hidden
        
        
        #line 350 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border DrawerCameraHost;
        
        #line default
        #line hidden
        
        
        #line 363 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Grid EditOverlay;
        
        #line default
        #line hidden
        
        
        #line 372 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border EditScrim;
        
        #line default
        #line hidden
        
        
        #line 401 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Controls.Border EditDrawer;
        
        #line default
        #line hidden
        
        
        #line 403 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Media.TranslateTransform EditDrawerX;
        
        #line default
        #line hidden
        
        
        #line 432 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal System.Windows.Media.RotateTransform InvCatalogSpin;
        
        #line default
        #line hidden
        
        
        #line 487 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        internal dalsaNo.Views.Controls.RegisterTouchKeyboard TouchKeyboard;
        
        #line default
        #line hidden
        
        #pragma warning restore 1591

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.14.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/dalsaNo;V1.0.39.1835;component/views/pages/inventorypage.xaml" +
                    "", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.14.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.14.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 20 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            ((dalsaNo.Views.Pages.InventoryPage)(target)).Unloaded += new System.Windows.RoutedEventHandler(this.OnUnloaded);
            
            #line default
            #line hidden
            
            #line 20 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            ((dalsaNo.Views.Pages.InventoryPage)(target)).Loaded += new System.Windows.RoutedEventHandler(this.OnLoaded);
            
            #line default
            #line hidden
            return;
            case 2:
            this.KeyboardToggle = ((System.Windows.Controls.CheckBox)(target));
            
            #line 80 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            this.KeyboardToggle.Checked += new System.Windows.RoutedEventHandler(this.OnKeyboardChecked);
            
            #line default
            #line hidden
            
            #line 80 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            this.KeyboardToggle.Unchecked += new System.Windows.RoutedEventHandler(this.OnKeyboardUnchecked);
            
            #line default
            #line hidden
            return;
            case 3:
            this.ScanCodeBox = ((System.Windows.Controls.TextBox)(target));
            
            #line 97 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            this.ScanCodeBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.OnScanKeyDown);
            
            #line default
            #line hidden
            return;
            case 4:
            
            #line 102 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnClearSkuClick);
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 114 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            ((System.Windows.Controls.ListBox)(target)).MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.OnProductActivate);
            
            #line default
            #line hidden
            return;
            case 6:
            this.InventoryCameraHost = ((System.Windows.Controls.Border)(target));
            return;
            case 7:
            this.AdvancedCard = ((System.Windows.Controls.Border)(target));
            return;
            case 8:
            this.CacheSectionRow = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 9:
            this.AdvancedToolsRow = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 10:
            this.AdvancedTools = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 11:
            this.CacheClose = ((System.Windows.Controls.Button)(target));
            
            #line 164 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            this.CacheClose.Click += new System.Windows.RoutedEventHandler(this.OnCacheCloseClick);
            
            #line default
            #line hidden
            return;
            case 12:
            this.CatalogSearchBox = ((System.Windows.Controls.TextBox)(target));
            
            #line 177 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            this.CatalogSearchBox.GotFocus += new System.Windows.RoutedEventHandler(this.OnCacheSearchFocus);
            
            #line default
            #line hidden
            return;
            case 13:
            this.CacheListRow = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 14:
            this.ChangeLogRow = ((System.Windows.Controls.RowDefinition)(target));
            return;
            case 15:
            this.CacheHitList = ((System.Windows.Controls.ListBox)(target));
            return;
            case 16:
            this.ChangeLogHost = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 17:
            this.ScanOverlay = ((System.Windows.Controls.Grid)(target));
            return;
            case 18:
            this.ScanScrim = ((System.Windows.Controls.Border)(target));
            
            #line 293 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            this.ScanScrim.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.OnScanScrimClick);
            
            #line default
            #line hidden
            return;
            case 19:
            this.ScanDrawer = ((System.Windows.Controls.Border)(target));
            return;
            case 20:
            this.ScanDrawerX = ((System.Windows.Media.TranslateTransform)(target));
            return;
            case 21:
            this.DrawerScanBox = ((System.Windows.Controls.TextBox)(target));
            
            #line 345 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            this.DrawerScanBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.OnScanKeyDown);
            
            #line default
            #line hidden
            return;
            case 22:
            this.DrawerCameraHost = ((System.Windows.Controls.Border)(target));
            return;
            case 23:
            this.EditOverlay = ((System.Windows.Controls.Grid)(target));
            return;
            case 24:
            this.EditScrim = ((System.Windows.Controls.Border)(target));
            
            #line 376 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            this.EditScrim.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.OnEditScrimClick);
            
            #line default
            #line hidden
            return;
            case 25:
            this.EditDrawer = ((System.Windows.Controls.Border)(target));
            return;
            case 26:
            this.EditDrawerX = ((System.Windows.Media.TranslateTransform)(target));
            return;
            case 27:
            
            #line 437 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            ((System.Windows.Controls.Button)(target)).PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnCommitEditorFields);
            
            #line default
            #line hidden
            
            #line 437 "..\..\..\..\..\..\Views\Pages\InventoryPage.xaml"
            ((System.Windows.Controls.Button)(target)).PreviewTouchDown += new System.EventHandler<System.Windows.Input.TouchEventArgs>(this.OnCommitEditorFields);
            
            #line default
            #line hidden
            return;
            case 28:
            this.InvCatalogSpin = ((System.Windows.Media.RotateTransform)(target));
            return;
            case 29:
            this.TouchKeyboard = ((dalsaNo.Views.Controls.RegisterTouchKeyboard)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
