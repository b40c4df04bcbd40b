using System;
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

public partial class BrowserWindow : Window
{
    public BrowserWindow(string cookieFilePath, string url, string title, bool bindOnly, string bindingKuaishouShopCookiePath, bool managed, string bindAppUid) { }
}
