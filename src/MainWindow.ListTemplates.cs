/*
 * Builds, in code, the WPF item templates for the main window's grouped lists and the column sets
 * of its DataGrids and log view. Small static factories (FText, FButton, FCheck, FRow, FColumn,
 * FItems) compose FrameworkElementFactory trees, and Tpl wraps a tree into a DataTemplate. Grouped
 * lists render a header row above an indented ItemsControl bound to the group's child collection,
 * with a second template for each child. FButton and FRowContext bind Tag to the row's own
 * DataContext, which is how the click and right-click handlers find their item. Grids are first
 * reset by PlainGrid and then get their columns appended in display order.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using KuaishouUploader.Models;

namespace KuaishouUploader;

// Item templates of the lists that the code fills. They are built with FrameworkElementFactory
// because the row handlers (right-click menus, row buttons, checkboxes) must be attached in code:
// each handler reads its row from the element's Tag or DataContext.
public partial class MainWindow
{
    // ---------------- Kuaishou shops ----------------

    private DataTemplate BuildShopGroupTemplate()
    {
        // A DataTemplate instantiates this factory tree once per shop. The backend button's Tag is
        // that shop, and the online column turns the bool into one of two texts through BoolText.
        var shopRow = FRow(
            FCheck(nameof(Shop.IsSelected), KsShopCheck_Click),
            FText(nameof(Shop.ShopName), minWidth: 110),
            FText(nameof(Shop.IsOnline), converter: new BoolText("在线", "离线")),
            FText(nameof(Shop.TodayUploadedCount), "今日 {0}"),
            FText(nameof(Shop.BoundJstAccountName), gray: true),
            FButton("后台", OpenShopBackend_Click));
        // Shop_RightClick reads the shop from the row's Tag.
        FRowContext(shopRow, Shop_RightClick);

        // The count uses a plain string path because nameof yields only the last segment, so the
        // compiler will not catch a rename of Shops here.
        var header = FRow(
            FText(nameof(ShopGroup.GroupName), bold: true),
            FText("Shops.Count", "({0})", gray: true));
        // The group header gets the ShopGroup as its Tag, so ShopGroup_RightClick handles a click
        // on the group rather than on a single shop.
        FRowContext(header, ShopGroup_RightClick);

        // Header first, then the shops as an ItemsControl indented 14 units by FItems, each shop
        // drawn with shopRow.
        return Tpl(FColumn(header, FItems(nameof(ShopGroup.Shops), Tpl(shopRow))));
    }

    /// <summary>
    /// Right-click on the empty part of the Kuaishou shop list. A row or group header handles its
    /// own right-click first (and marks it handled), so this only opens off the rows.
    /// </summary>
    private void KsShopPanel_RightClick(object sender, MouseButtonEventArgs e)
    {
        // A new menu is built on every right-click and opened directly. It is never assigned to
        // the panel's ContextMenu property.
        var menu = new ContextMenu();
        // Each tuple pairs a menu text with its click handler, and the array order is the order of
        // the menu items.
        foreach (var (header, handler) in new (string, RoutedEventHandler)[]
                 {
                     ("添加店铺", LoginAccount_Click),
                     ("刷新状态", RefreshAccount_Click),
                     ("删除店铺", DeleteAccount_Click)
                 })
        {
            var item = new MenuItem { Header = header };
            item.Click += handler;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
        // Marking the event handled stops the right-button-up event from bubbling to outer
        // elements, which could otherwise react to the same click.
        e.Handled = true;
    }

    /// <summary>
    /// Click fires after the checkbox has toggled IsChecked. The PropertyChanged trigger set in
    /// FCheck has already written Shop.IsSelected by then, so the save and the label both see the
    /// new state.
    /// </summary>
    private void KsShopCheck_Click(object sender, RoutedEventArgs e)
    {
        // A shop ticked by hand is saved like the select-all buttons do, and the counts follow.
        _accountService.SaveShopsConfig();
        UpdateSelectionLabel();
    }

    // ---------------- Douyin shops ----------------

    private DataTemplate BuildDyShopGroupTemplate()
    {
        // Same layout as the Kuaishou shop row but without a backend button. The online column
        // uses the login wording instead.
        var shopRow = FRow(
            FCheck(nameof(DouyinShop.IsSelected), DyShopCheck_Click),
            FText(nameof(DouyinShop.DisplayText), minWidth: 110),
            FText(nameof(DouyinShop.IsOnline), converter: new BoolText("已登录", "未登录")),
            FText(nameof(DouyinShop.TodayUploadedCount), "今日 {0}"),
            FText(nameof(DouyinShop.FreightTemplateText), gray: true));
        FRowContext(shopRow, DyShop_RightClick);

        // The expander is a plain ToggleButton showing a fixed arrow. Its two-way binding writes
        // each click straight into the group's IsExpanded.
        var expander = new FrameworkElementFactory(typeof(ToggleButton));
        expander.SetValue(ContentControl.ContentProperty, "▾");
        expander.SetValue(FrameworkElement.WidthProperty, 20.0);
        expander.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(DyShopGroupView.IsExpanded)) { Mode = BindingMode.TwoWay });
        var header = FRow(
            expander,
            FText(nameof(DyShopGroupView.GroupName), bold: true),
            FText(nameof(DyShopGroupView.CountText), gray: true),
            FText(nameof(DyShopGroupView.PriceText), gray: true));
        FRowContext(header, DyShopGroup_RightClick);

        var shops = FItems(nameof(DyShopGroupView.Shops), Tpl(shopRow));
        // The nested list follows IsExpanded: false collapses it, so it takes no space, while the
        // header row stays visible and can reopen it.
        shops.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(DyShopGroupView.IsExpanded)) { Converter = new BooleanToVisibilityConverter() });
        return Tpl(FColumn(header, shops));
    }

    /// <summary>
    /// Unlike the Kuaishou shop checkbox, ticking a Douyin shop only refreshes the label here;
    /// nothing is saved.
    /// </summary>
    private void DyShopCheck_Click(object sender, RoutedEventArgs e)
    {
        UpdateDySelectionLabel();
    }

    // ---------------- JST accounts ----------------

    private DataTemplate BuildJstAccountTemplate()
    {
        // Each account is a card with only a one-unit light gray bottom border, which divides the
        // cards. FRowContext sees the Border type and sets Border.Background, making the whole
        // card answer right-clicks.
        var card = new FrameworkElementFactory(typeof(Border));
        card.SetValue(Border.BorderBrushProperty, Brushes.LightGray);
        card.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
        card.SetValue(Border.PaddingProperty, new Thickness(0, 3, 0, 3));
        FRowContext(card, JstAccount_RightClick);

        // A WrapPanel lets the six action buttons flow onto more lines in a narrow list. Every
        // button's Tag is the JstAccount, because the buttons inherit the card's DataContext.
        var buttons = new FrameworkElementFactory(typeof(WrapPanel));
        buttons.AppendChild(FButton("更新店铺", JstFetchShopsForAccount_Click));
        buttons.AppendChild(FButton("检测配额", JstCheckQuota_Click));
        buttons.AppendChild(FButton("清理配额", JstCleanupQuota_Click));
        buttons.AppendChild(FButton("后台", OpenJstBackend_Click));
        buttons.AppendChild(FButton("重新登录", JstRelogin_Click));
        buttons.AppendChild(FButton("删除", JstDeleteSingle_Click));

        // WPF resolves ShopName by name on each item at runtime, so one template serves both item
        // types.
        var shopName = FText(nameof(BoundShop.ShopName), gray: true);
        card.AppendChild(FColumn(
            FRow(FText(nameof(JstAccount.DisplayName), bold: true), FText(nameof(JstAccount.StatusText)), FText(nameof(JstAccount.ConcurrencyDisplay), gray: true)),
            FRow(FText(nameof(JstAccount.PhoneDisplay), gray: true), FText(nameof(JstAccount.QuotaDisplay))),
            buttons,
            FText(nameof(JstAccount.ShopsChannelText), gray: true),
            // DisplayShops holds BoundShop or DouyinShop items; both have ShopName.
            FItems(nameof(JstAccount.DisplayShops), Tpl(shopName))));
        return Tpl(card);
    }

    // ---------------- upload product grids ----------------

    private void ConfigureProductGrid(DataGrid grid, RoutedEventHandler checkChanged, bool douyin)
    {
        PlainGrid(grid);
        // The checkbox column must stay first: the Shift-range handlers only act on column 0.
        grid.Columns.Add(CheckColumn(nameof(Product.IsSelected), checkChanged));
        // Columns given no width (0) keep the DataGrid's default width. The widths passed below
        // are fixed sizes in device-independent units.
        grid.Columns.Add(TextColumn("#", nameof(Product.RowIndex)));
        grid.Columns.Add(TextColumn("标题", nameof(Product.TitleDisplay), 320));
        grid.Columns.Add(TextColumn("价格", nameof(Product.PriceDisplay)));
        // The estimate follows the ticked Douyin shop's markup (DyPricePreview), so only the Douyin list shows it.
        if (douyin) grid.Columns.Add(TextColumn("预估售价", nameof(Product.EstPriceText)));
        grid.Columns.Add(TextColumn("库存", nameof(Product.Stock)));
        grid.Columns.Add(TextColumn("来源", nameof(Product.SourceLabel)));
        grid.Columns.Add(TextColumn("状态", nameof(Product.StatusDisplay)));
        grid.Columns.Add(TextColumn("进度", nameof(Product.ProgressText), 160));
        grid.Columns.Add(TextColumn("品牌检测", nameof(Product.BrandCheckResult)));
        if (douyin)
        {
            grid.Columns.Add(TextColumn("抖店商品ID", nameof(Product.DouyinProductId)));
            grid.Columns.Add(TextColumn("价格核验", nameof(Product.PriceAuditNote)));
        }
        grid.Columns.Add(TextColumn("错误", nameof(Product.ErrorMessage), 160));
        grid.Columns.Add(TextColumn("耗时", nameof(Product.UploadDuration)));
        // The source button's Tag is the row's Product, which OpenSource_Click uses to find the
        // link.
        grid.Columns.Add(new DataGridTemplateColumn { Header = "货源", CellTemplate = Tpl(FButton("链接", OpenSource_Click)) });
    }

    // ---------------- Douyin orders ----------------

    private void ConfigureDyOrderGrid()
    {
        PlainGrid(DyOrderGrid);
        // Only one order can be selected at a time.
        DyOrderGrid.SelectionMode = DataGridSelectionMode.Single;
        // The action column comes first. Both buttons carry the DouyinOrder as Tag, so each
        // handler acts on the row whose button was pressed.
        DyOrderGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "操作",
            CellTemplate = Tpl(FRow(FButton("拍单", DyOrderRowPurchase_Click), FButton("以图搜款", DyOrderRowImageSearch_Click)))
        });
        DyOrderGrid.Columns.Add(TextColumn("店铺", nameof(DouyinOrder.ShopName)));
        DyOrderGrid.Columns.Add(TextColumn("订单号", nameof(DouyinOrder.OrderId)));
        DyOrderGrid.Columns.Add(TextColumn("下单时间", nameof(DouyinOrder.CreateTimeText)));
        DyOrderGrid.Columns.Add(TextColumn("商品", nameof(DouyinOrder.ProductName), 240));
        DyOrderGrid.Columns.Add(TextColumn("规格", nameof(DouyinOrder.SpecText)));
        DyOrderGrid.Columns.Add(TextColumn("数量", nameof(DouyinOrder.Quantity)));
        // The amount is shown with exactly two decimals: 12.5 is shown as "12.50", 3 as "3.00".
        DyOrderGrid.Columns.Add(TextColumn("实付", nameof(DouyinOrder.PayAmount), format: "{0:0.00}"));
        DyOrderGrid.Columns.Add(TextColumn("订单状态", nameof(DouyinOrder.StatusText)));
        DyOrderGrid.Columns.Add(TextColumn("拍单状态", nameof(DouyinOrder.PurchaseStatus)));
        DyOrderGrid.Columns.Add(TextColumn("拍单号", nameof(DouyinOrder.PurchaseOrderId)));
        DyOrderGrid.Columns.Add(TextColumn("收件人", nameof(DouyinOrder.ReceiverText), 200));
        DyOrderGrid.Columns.Add(TextColumn("货源", nameof(DouyinOrder.SourceText), 160));
    }

    // ---------------- seller orders and shipping ----------------

    private void ConfigureOrderGrids()
    {
        PlainGrid(SellerOrdersGrid);
        // A null handler means ticking only updates IsSelected through the two-way binding, with
        // no extra action.
        SellerOrdersGrid.Columns.Add(CheckColumn(nameof(SellerOrderItem.IsSelected), null));
        SellerOrdersGrid.Columns.Add(TextColumn("订单号", nameof(SellerOrderItem.OrderId)));
        SellerOrdersGrid.Columns.Add(TextColumn("商品", nameof(SellerOrderItem.ProductSummary), 280));
        SellerOrdersGrid.Columns.Add(TextColumn("数量", nameof(SellerOrderItem.Quantity)));
        SellerOrdersGrid.Columns.Add(TextColumn("收件人", nameof(SellerOrderItem.Receiver)));
        SellerOrdersGrid.Columns.Add(TextColumn("收货地址", nameof(SellerOrderItem.Address), 280));
        // The time shows year-month-day and hours:minutes in 24-hour form; seconds are dropped.
        SellerOrdersGrid.Columns.Add(TextColumn("下单时间", nameof(SellerOrderItem.CreateTime), format: "{0:yyyy-MM-dd HH:mm}"));

        PlainGrid(MotionShippingOrdersGrid);
        // This builds the same column that CheckColumn would, but with the group-check handler
        // attached.
        var check = new DataGridTemplateColumn { Header = "选择", CellTemplate = Tpl(FCheck(nameof(SellerShippingGroup.IsSelected), MotionShippingGroupCheck_Click)) };
        MotionShippingOrdersGrid.Columns.Add(check);
        MotionShippingOrdersGrid.Columns.Add(TextColumn("店铺", nameof(SellerShippingGroup.ShopName)));
        MotionShippingOrdersGrid.Columns.Add(TextColumn("收件人", nameof(SellerShippingGroup.Receiver)));
        MotionShippingOrdersGrid.Columns.Add(TextColumn("地址", nameof(SellerShippingGroup.Address), 260));
        MotionShippingOrdersGrid.Columns.Add(TextColumn("订单数", nameof(SellerShippingGroup.OrderCount)));
        MotionShippingOrdersGrid.Columns.Add(TextColumn("件数", nameof(SellerShippingGroup.TotalQuantity)));
        MotionShippingOrdersGrid.Columns.Add(TextColumn("快递单号", nameof(SellerShippingGroup.ExpressNo)));
        MotionShippingOrdersGrid.Columns.Add(TextColumn("快递", nameof(SellerShippingGroup.ExpressType)));
        MotionShippingOrdersGrid.Columns.Add(TextColumn("状态", nameof(SellerShippingGroup.Status), 160));
    }

    // ---------------- coupons, listed products, AI video ----------------

    private DataTemplate BuildCouponGroupTemplate()
    {
        // The coupon checkbox has no handler, so selection lives only in CouponItem.IsSelected
        // until other code reads it.
        var coupon = FRow(
            FCheck(nameof(CouponItem.IsSelected), null),
            FText(nameof(CouponItem.CouponName), minWidth: 140),
            FText(nameof(CouponItem.RuleText), minWidth: 100),
            FText(nameof(CouponItem.StatusText)),
            FText(nameof(CouponItem.Stock), "发行 {0}"),
            FText(nameof(CouponItem.ReceivedCount), "已领 {0}"),
            FText(nameof(CouponItem.ValidText), gray: true),
            FText(nameof(CouponItem.CouponId), gray: true));
        return Tpl(FColumn(
            FRow(FText(nameof(CouponShopGroup.ShopName), bold: true), FText(nameof(CouponShopGroup.Summary), gray: true)),
            FItems(nameof(CouponShopGroup.Coupons), Tpl(coupon))));
    }

    private DataTemplate BuildManagedProductGroupTemplate()
    {
        // OpenManagedProductImage_Click reads the product from the link's DataContext.
        var imageLink = FText(null, link: "查看大图");
        // A TextBlock has no Click event, so the left-button-up routed event serves as the click.
        imageLink.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OpenManagedProductImage_Click));
        var product = FRow(
            FCheck(nameof(KuaishouProductItem.IsSelected), null),
            FText(nameof(KuaishouProductItem.DisplayIndex), minWidth: 30),
            FText(nameof(KuaishouProductItem.Title), minWidth: 300),
            FText(nameof(KuaishouProductItem.ItemId), gray: true),
            FText(nameof(KuaishouProductItem.PriceText)),
            FText(nameof(KuaishouProductItem.Stock), "库存 {0}"),
            FText(nameof(KuaishouProductItem.CreateTime), gray: true),
            FText(nameof(KuaishouProductItem.IsOnSale), converter: new BoolText("在售", "未在售")),
            imageLink,
            FText(nameof(KuaishouProductItem.Message), gray: true));
        return Tpl(FColumn(
            FRow(FText(nameof(KuaishouProductShopGroup.ShopName), bold: true), FText(nameof(KuaishouProductShopGroup.Summary), gray: true)),
            FItems(nameof(KuaishouProductShopGroup.Products), Tpl(product))));
    }

    private DataTemplate BuildAiVideoGroupTemplate()
    {
        // AI video rows have only a checkbox and texts, with no buttons or right-click, so they
        // need no Tag.
        var product = FRow(
            FCheck(nameof(KuaishouAiVideoProductItem.IsSelected), null),
            FText(nameof(KuaishouAiVideoProductItem.Title), minWidth: 300),
            FText(nameof(KuaishouAiVideoProductItem.ItemId), gray: true),
            FText(nameof(KuaishouAiVideoProductItem.PriceText)),
            FText(nameof(KuaishouAiVideoProductItem.Status)));
        return Tpl(FColumn(
            FRow(FText(nameof(KuaishouAiVideoShopGroup.ShopName), bold: true), FText(nameof(KuaishouAiVideoShopGroup.Summary), gray: true)),
            FItems(nameof(KuaishouAiVideoShopGroup.Products), Tpl(product))));
    }

    // ---------------- logs ----------------

    private static GridView BuildLogGridView()
    {
        // The log view uses plain display bindings with fixed widths, and it needs no instance
        // members, which is why it is static.
        var view = new GridView();
        view.Columns.Add(new GridViewColumn { Header = "时间", DisplayMemberBinding = new Binding(nameof(Services.LogEntry.TimeText)), Width = 80 });
        view.Columns.Add(new GridViewColumn { Header = "级别", DisplayMemberBinding = new Binding(nameof(Services.LogEntry.LevelText)), Width = 70 });
        view.Columns.Add(new GridViewColumn { Header = "内容", DisplayMemberBinding = new Binding(nameof(Services.LogEntry.Message)), Width = 900 });
        return view;
    }

    /// <summary>
    /// A compact single-line version of the log entry. Level gets a 40-unit minimum width so
    /// messages start at roughly the same place.
    /// </summary>
    private static DataTemplate BuildLogLineTemplate() =>
        Tpl(FRow(FText(nameof(Services.LogEntry.TimeText), gray: true), FText(nameof(Services.LogEntry.LevelText), gray: true, minWidth: 40),
            FText(nameof(Services.LogEntry.Message))));

    // ---------------- factory helpers ----------------

    private static DataTemplate Tpl(FrameworkElementFactory root) => new() { VisualTree = root };

    /// <summary>
    /// A TextBlock bound to path (read only), or a fixed link-like text when link is given.
    /// </summary>
    private static FrameworkElementFactory FText(string? path, string? format = null, bool bold = false, bool gray = false,
        double minWidth = 0, IValueConverter? converter = null, string? link = null)
    {
        // In link mode, path, format and converter are ignored and the text is fixed.
        var f = new FrameworkElementFactory(typeof(TextBlock));
        if (link != null)
        {
            f.SetValue(TextBlock.TextProperty, link);
            f.SetValue(TextBlock.ForegroundProperty, Brushes.RoyalBlue);
            f.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        }
        else
        {
            // With a converter and a format both set, WPF applies the converter first and the
            // format to its result. No call here uses both.
            f.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay, StringFormat = format, Converter = converter });
        }
        f.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 1, 4, 1));
        f.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        if (bold) f.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        // Gray is set after the link colour, so a gray link would show gray.
        if (gray) f.SetValue(TextBlock.ForegroundProperty, Brushes.Gray);
        // The default minWidth of 0 leaves the text's width to its content.
        if (minWidth > 0) f.SetValue(FrameworkElement.MinWidthProperty, minWidth);
        return f;
    }

    /// <summary>
    /// A row button whose Tag is the row item, as the row handlers expect.
    /// </summary>
    private static FrameworkElementFactory FButton(string text, RoutedEventHandler click)
    {
        var f = new FrameworkElementFactory(typeof(Button));
        f.SetValue(ContentControl.ContentProperty, text);
        f.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1));
        f.SetValue(Control.PaddingProperty, new Thickness(6, 0, 6, 0));
        // A Binding with no path binds Tag to the whole DataContext, which is the row item the
        // handler casts back from the sender.
        f.SetBinding(FrameworkElement.TagProperty, new Binding());
        // AddHandler on the factory attaches the handler to every button the template creates.
        f.AddHandler(ButtonBase.ClickEvent, click);
        return f;
    }

    /// <summary>
    /// A checkbox bound two-way to path. The handler runs on Click, i.e. only for a change by the
    /// user, not when a row is created or the list rebinds.
    /// </summary>
    private static FrameworkElementFactory FCheck(string path, RoutedEventHandler? click)
    {
        var f = new FrameworkElementFactory(typeof(CheckBox));
        // The PropertyChanged trigger pushes a toggle to the source at once, before Click handlers
        // run, and TwoWay lets source changes (such as select-all) tick the box.
        f.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        f.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        f.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 1, 2, 1));
        if (click != null) f.AddHandler(ButtonBase.ClickEvent, click);
        return f;
    }

    private static FrameworkElementFactory FRow(params FrameworkElementFactory[] children)
    {
        // FRow lays children left to right, while FColumn stacks vertically with 2 units above and
        // 4 below each group.
        var f = new FrameworkElementFactory(typeof(StackPanel));
        f.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        foreach (var child in children) f.AppendChild(child);
        return f;
    }

    private static FrameworkElementFactory FColumn(params FrameworkElementFactory[] children)
    {
        var f = new FrameworkElementFactory(typeof(StackPanel));
        f.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 4));
        foreach (var child in children) f.AppendChild(child);
        return f;
    }

    private static FrameworkElementFactory FItems(string path, DataTemplate itemTemplate)
    {
        var f = new FrameworkElementFactory(typeof(ItemsControl));
        f.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(path));
        f.SetValue(ItemsControl.ItemTemplateProperty, itemTemplate);
        // The 14-unit left margin indents child items under their group header.
        f.SetValue(FrameworkElement.MarginProperty, new Thickness(14, 0, 0, 0));
        return f;
    }

    /// <summary>
    /// Gives a row its item as Tag and a right-click handler. The transparent background makes the
    /// whole row hit-testable, not only its texts.
    /// </summary>
    private static void FRowContext(FrameworkElementFactory row, MouseButtonEventHandler rightClick)
    {
        // Tag gets the row item, as in FButton, so the right-click handler can read it from the
        // sender.
        row.SetBinding(FrameworkElement.TagProperty, new Binding());
        // Border and Panel have separate Background properties, so setting the Panel one on a
        // Border would not apply. A null background would leave the gaps between texts outside hit
        // testing.
        row.SetValue(row.Type == typeof(Border) ? Border.BackgroundProperty : Panel.BackgroundProperty, Brushes.Transparent);
        // The handler runs on button release, and it sits on the row, so a right-click inside a
        // row reaches it before the surrounding panel's handler.
        row.AddHandler(UIElement.MouseRightButtonUpEvent, rightClick);
    }

    private static void PlainGrid(DataGrid grid)
    {
        grid.AutoGenerateColumns = false;
        grid.CanUserAddRows = false;
        grid.CanUserDeleteRows = false;
        // Read-only stops cell editing. The checkboxes sit in CellTemplate rather than an editing
        // template, so they stay clickable.
        grid.IsReadOnly = true;
        // Only column headers are shown; rows have no header cell.
        grid.HeadersVisibility = DataGridHeadersVisibility.Column;
    }

    private static DataGridTemplateColumn CheckColumn(string path, RoutedEventHandler? click) =>
        new() { Header = "选择", CellTemplate = Tpl(FCheck(path, click)) };

    private static DataGridTextColumn TextColumn(string header, string path, double width = 0, string? format = null)
    {
        // One-way binding, because display columns never write back to the item.
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { Mode = BindingMode.OneWay, StringFormat = format }
        };
        if (width > 0) column.Width = width;
        return column;
    }

    /// <summary>
    /// Shows one of two texts for a bool member (e.g. 在线 / 离线).
    /// </summary>
    private sealed class BoolText : IValueConverter
    {
        /// <summary>
        /// The texts are fixed at construction, so one converter instance always maps the same
        /// pair.
        /// </summary>
        private readonly string _whenTrue;
        private readonly string _whenFalse;

        public BoolText(string whenTrue, string whenFalse)
        {
            _whenTrue = whenTrue;
            _whenFalse = whenFalse;
        }

        /// <summary>
        /// Only a boxed true gives the first text. false, null or any non-bool value gives the
        /// second, so a null IsOnline shows 离线.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is true ? _whenTrue : _whenFalse;

        /// <summary>
        /// ConvertBack returns DoNothing, so nothing is ever written back. The bindings that use
        /// this converter are one-way anyway.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }
}
