/*
 * Int-backed drunkenness bands, declared from Critical at zero to Wasted at five.
 */
namespace DrunkAtWork.Workers
{
    public enum DrunkennessBand { Critical, Withdrawal, Functional, Tipsy, Drunk, Wasted }
}
