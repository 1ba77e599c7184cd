/*
 * Names two HRESULT values as int constants, negative because their high bit is set.
 */
namespace Monitor.Pipeline;

internal static class Win32HResults
{
    internal const int ErrorInvalidParameter = -2147024809; // 0x80070057 E_INVALIDARG
    internal const int ErrorInvalidFunction = -2147024895; // 0x80070001 HRESULT_FROM_WIN32(ERROR_INVALID_FUNCTION)
}
