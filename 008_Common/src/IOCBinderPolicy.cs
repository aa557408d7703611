/*
 * Binding policies; ReuseInstance and Constructor alias the SINGLETON and FACTORY values.
 */
namespace Common {
    public enum IOCBinderPolicy {
        SINGLETON = 0,
        FACTORY   = 1,
        ReuseInstance = SINGLETON,
        Constructor   = FACTORY,
    }
}
