namespace AlvoMex.PptAddIn.Bridge
{
    /// <summary>
    /// The lease that lets the 演示无界 task pane run: it stands for the signed-in account's active
    /// beta entitlement. The add-in is handed no such entitlement (the account service grants it to
    /// the shell's signed-in user, and nothing carries it into PowerPoint), so no lease is ever held
    /// here and every refresh is refused. The pane and the bridge treat that as "closed".
    /// </summary>
    internal sealed class BoundlessExperimentalEntitlementGate
    {
        public const string NoEntitlementFailure = "beta_entitlement_unavailable";

        public bool HasCurrentLease()
        {
            return false;
        }

        /// <summary>Without a current lease a refresh is always due.</summary>
        public bool ShouldRefreshLease()
        {
            return !HasCurrentLease();
        }

        public bool TryRefresh(out string failure)
        {
            failure = NoEntitlementFailure;
            return false;
        }
    }
}
