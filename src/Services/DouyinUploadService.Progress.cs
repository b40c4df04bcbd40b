using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

// Progress events of the Douyin upload, in the shapes of UploadService's events; the main window
// subscribes its OnDy* callbacks to them (InitializeDouyinData).
public partial class DouyinUploadService
{
    /// <summary>(current, total, product title) of the whole run.</summary>
    public event Action<int, int, string>? ProgressChanged;

    /// <summary>Percent done of one product.</summary>
    public event Action<Product, int>? ProductProgressChanged;

    /// <summary>Step text of one product.</summary>
    public event Action<Product, string>? ProductProgressTextChanged;
}
