using System.Windows;
using System.Windows.Media;

namespace KuaishouUploader.Views;

public partial class DouyinProductManageView
{
    /// <summary>The nearest ancestor of type T in the visual tree (a click's cell or row), or null.</summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        var current = child;
        while (current != null)
        {
            if (current is T hit) return hit;
            // Text runs inside a cell are content elements, not visuals; their logical parent leads on.
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
