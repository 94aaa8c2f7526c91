/*
 * Host identity; Unknown is 0, so it is the default value.
 */
namespace AlvoMex.Presentation
{
    public enum PresentationHostKind
    {
        Unknown,
        PowerPoint
    }
}
