/*
 * Declares a predicate that checks a ResponseData for an error.
 */
namespace AIDesktopTools.Interfaces
{
    public delegate bool RespHasError(AIDesktopTools.DataItems.ResponseData responseData);
}
