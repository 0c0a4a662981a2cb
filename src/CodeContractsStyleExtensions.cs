using Foundation.Common.Diagnostics;

/// <summary>
/// Argument check in the code-contracts style, in the global namespace so that every namespace of
/// the library reaches it.
/// </summary>
internal static class CodeContractsStyleExtensions
{
    internal static T CodeContractsStyle<T>(this T argument, string parameterName) where T : class
    {
        return Protect.AgainstNullArgument(argument, parameterName);
    }
}
