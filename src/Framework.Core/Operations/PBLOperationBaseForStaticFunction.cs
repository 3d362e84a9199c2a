/*
 * Adds no members; it inherits PBLOperationBase restricted to framework request and response
 * types.
 */
namespace Framework.Core
{
    public class PBLOperationBaseForStaticFunction<T, R> : PBLOperationBase<T, R>
        where T : Framework.Definitions.RequestBase, new() where R : Framework.Definitions.ResponseBase, new()
    {
    }
}
