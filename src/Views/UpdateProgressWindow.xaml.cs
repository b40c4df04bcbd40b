/*
 * Window showing download progress as a bar and a whole-number percentage.
 */
using System.Windows;

namespace KuaishouUploader.Views;

public partial class UpdateProgressWindow : Window
{
    public UpdateProgressWindow()
    {
        InitializeComponent();
    }

    public void SetProgress(double percent)
    {
        DownloadProgress.Value = percent;
        // Format "0" rounds, so 42.6 shows 43%.
        ProgressText.Text = $"{percent:0}%";
    }
}
