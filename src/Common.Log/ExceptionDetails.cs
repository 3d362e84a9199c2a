namespace Common.Log
{
    /// <summary>The operations' exception record under the name the logging files give it.</summary>
    public class ExceptionDetails : global::Framework.Core.ExceptionDetails
    {
        public ExceptionDetails(System.Exception ex, string msg = null) : base(ex, msg)
        {
        }
    }
}
