namespace VdiClient;

/// Настройка элемента прямо в выражении, где он создаётся.
internal static class FormExtensions
{
    /// <summary>
    /// Runs setup, then returns the same instance so calls can chain.
    /// </summary>
    public static T With<T>(this T element, Action<T> setup)
    {
        setup(element);
        return element;
    }
}
