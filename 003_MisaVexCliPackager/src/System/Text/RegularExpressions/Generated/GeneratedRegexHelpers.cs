#pragma warning disable
namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.14.37416")]
    internal static class GeneratedRegexHelpers
    {
        /// <summary>Default timeout value set in <see cref="AppContext"/>, or <see cref="Regex.InfiniteMatchTimeout"/> if none set.</summary>
        internal static readonly TimeSpan s_defaultTimeout = AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;
        /// <summary>Whether a timeout was specified such that we should enable timeout logic.</summary>
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;
        internal static readonly SearchValues<char> s_asciiHexDigits = SearchValues.Create("0123456789ABCDEFabcdef");
        internal static readonly SearchValues<char> AsciiHexDigitsWithDash = SearchValues.Create("-0123456789ABCDEFabcdef");
        internal static readonly SearchValues<string> s_indexOfAnyStrings_OrdinalIgnoreCase_E236EB0633F939D618E6DAC3B97413AAF1D8A92619EA70B4E0FE343D87FAAEE8 = SearchValues.Create(new ReadOnlySpan<string>([":name", ":lang", ":video_ba", ":format"]), StringComparison.OrdinalIgnoreCase);
        internal static readonly SearchValues<string> s_indexOfString_2681E66F39A8B7964FC735A9BE3145D098828ECB3CE4F4C67C757ECDFCEE6833 = SearchValues.Create(new ReadOnlySpan<string>(["://"]), StringComparison.Ordinal);
        internal static readonly SearchValues<string> s_indexOfString_42FAF6FDB2C273239C838ED1B59CED383A348ED51C02D8EA3C1781D1CD5A96ED = SearchValues.Create(new ReadOnlySpan<string>(["=0"]), StringComparison.Ordinal);
        internal static readonly SearchValues<string> s_indexOfString_58ACD32DCCFB388A0578ADE981D46ECD833D9C53241EA751C18B58CAF3EAC02E = SearchValues.Create(new ReadOnlySpan<string>(["key="]), StringComparison.Ordinal);
        internal static readonly SearchValues<string> s_indexOfString_bearer_OrdinalIgnoreCase = SearchValues.Create(new ReadOnlySpan<string>(["bearer"]), StringComparison.OrdinalIgnoreCase);
        internal static readonly SearchValues<string> s_indexOfString_iv_OrdinalIgnoreCase = SearchValues.Create(new ReadOnlySpan<string>(["iv"]), StringComparison.OrdinalIgnoreCase);
        internal static readonly SearchValues<string> s_indexOfString_resolution_OrdinalIgnoreCase = SearchValues.Create(new ReadOnlySpan<string>(["resolution"]), StringComparison.OrdinalIgnoreCase);
        internal static readonly SearchValues<char> Base64UrlAlphabet = SearchValues.Create("+-./0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz~K");

        /// <summary>Push the specified argument onto the backtracking stack, resizing the stack if necessary.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void StackPush(ref int[] stack, ref int pos, int arg0)
        {
            if ((uint)pos < (uint)stack.Length)
            {
                stack[pos++] = arg0;
            }
            else
            {
                GrowAndPush(ref stack, ref pos, arg0);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void GrowAndPush(ref int[] stack, ref int pos, int arg0)
        {
            Array.Resize(ref stack, pos * 2);
            StackPush(ref stack, ref pos, arg0);
        }
    }
}
