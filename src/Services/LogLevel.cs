namespace KuaishouUploader.Services;

public enum LogLevel
{
    Info, Success, Warning, Error
}
