/*
 * Three result codes with fixed integer values, zero meaning success.
 */
namespace CallbackFS
{
    internal enum CbFsEnumerationResult
    {
        erSuccess = 0,
        erNotFound = 1,
        erNoMoreFiles = 2,
    }
}
