using System;
using System.Windows;
using KuaishouUploader.Models;

namespace KuaishouUploader.Views;

public partial class DouyinLoginWindow : Window
{
    public DouyinShop? ResultShop { get; set; }
}
