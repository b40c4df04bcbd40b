/*
 * Plain data holder for one Douyin shop certificate record: its type, number and image file path.
 */
namespace KuaishouUploader.Models
{
    /// <summary>
    /// 抖店商品的证件文件信息（营业执照或食品经营许可证）。
    /// </summary>
    public class DouyinCertCredential
    {
        public string CertType { get; set; } = "";
        public string CertNumber { get; set; } = "";
        public string ImagePath { get; set; } = "";
    }
}
