namespace PBL.HostsCommunicatorEngine
{
    /// <summary>A host for one request: a copy of the shared host whose variables (the API user and key) the
    /// request may set without touching the other requests to that host.</summary>
    public class HostsCommunicatorWithVariables : HostsCommunicator
    {
    }
}
