namespace BelreTo.Camera.Images
{
    /// <summary>
    /// 相机图像（标定视觉接口只引用此类型）
    /// </summary>
    public class GenImage
    {
    }
}
