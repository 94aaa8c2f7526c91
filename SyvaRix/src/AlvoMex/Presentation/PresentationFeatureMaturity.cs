/*
 * Classifies presentation features by maturity, from production-ready to test-only.
 */
namespace AlvoMex.Presentation;

public enum PresentationFeatureMaturity
{
    Production,
    Experimental,
    TestOnly
}
