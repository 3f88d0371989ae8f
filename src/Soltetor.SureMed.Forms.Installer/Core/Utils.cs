namespace Soltetor.SureMed.Forms.Installer.Core;

public static class GeneralUtils
{
    // For safe unwrapping of nested objects
    public static TOut Then<TIn, TOut>(this TIn t, Func<TIn, TOut> f)
    {
        // Applies f to t, so a.Then(f) equals f(a); t is passed on even when null.
        return f(t);
    }
}
