/*
 * Display layer kinds: Image to Text take 0 to 4, and Other is 99.
 */
namespace BelreTo.Vision
{
    public enum LayerKind
    {
        Image,
        Region,
        Contour,
        Geometry,
        Text,
        Other = 99
    }
}
