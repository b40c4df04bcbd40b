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

namespace KuaishouUploader.Models;

public partial class KuaishouAiVideoProductItem : ObservableObject
{
    public string ItemId { get; set; } = "";

    // Ticked rows are the ones CreateAiVideos_Click works on; the main window follows the change
    // to update its selected count.
    [ObservableProperty] private bool _isSelected;
}
