/*
 * Three maturity levels; Production has value 0, so it is the default.
 */
namespace AlvoMex.Presentation
{
    public enum PresentationFeatureMaturity
    {
        Production,
        Experimental,
        TestOnly
    }
}
