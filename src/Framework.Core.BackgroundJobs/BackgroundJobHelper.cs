namespace Framework.Core.BackgroundJobs
{
    /// <summary>Helpers of the background jobs (the jobs import it; none is called yet).</summary>
    public static class BackgroundJobHelper
    {
    }
}
