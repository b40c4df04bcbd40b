using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KuaishouUploader.Views;
using ModernWpf.Controls;

namespace KuaishouUploader.Views;

public partial class SettingsPage
{
    public void InitializeComponent() => throw new NotImplementedException();
    internal TextBox AlipayAccountBox = new();
    internal TextBox AlipayCookieBox = new();
    internal RadioButton DedupeGlobal = new();
    internal RadioButton DedupeShop = new();
    internal NumberBox AutoStopCountBox = new();
    internal CheckBox AutoDedupOnImportCb = new();
    internal CheckBox PersistProductListCb = new();
    internal RadioButton AssignSingleShopRb = new();
    internal RadioButton AssignAllShopsRb = new();
    internal TextBox ZhipuApiKeyBox = new();
    internal TextBox NvidiaApiKeyBox = new();
    internal CheckBox BrandCheckEnabledCb = new();
    internal CheckBox AiTitleOptimizeCb = new();
    internal ComboBox BrandCheckModelCombo = new();
    internal ComboBox BrandCheckStrategyCombo = new();
    internal NumberBox BrandCheckTimeoutBox = new();
    internal NumberBox BrandCheckMaxRetriesBox = new();
    internal NumberBox BrandCheckCooldownBox = new();
    internal NumberBox BrandCheckFailureThresholdBox = new();
    internal NumberBox ConcurrencyBox = new();
    internal NumberBox PerProductTimeoutBox = new();
    internal CheckBox RetryOnFailCb = new();
    internal CheckBox SkipUploadedCb = new();
    internal CheckBox EnableThreeFourMainImageCb = new();
    internal NumberBox DropMainFirstBox = new();
    internal NumberBox DropMainLastBox = new();
    internal NumberBox DropDetailFirstBox = new();
    internal NumberBox DropDetailLastBox = new();
    internal TextBlock DropImageHint = new();
    internal CheckBox NoSevenDayReturnCb = new();
    internal CheckBox PriceTail99Cb = new();
    internal TextBox TitlePrefixBox = new();
    internal TextBox FilterKeywordsBox = new();
}
