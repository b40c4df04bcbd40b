namespace KuaishouUploader.Models;

/// <summary>Steps of the "动销" feature set, which is not provided.</summary>
public enum MotionTaskStep
{
    Payment, Completed, Failed
}
