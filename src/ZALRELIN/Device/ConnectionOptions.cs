namespace ZALRELIN.Device
{
    /// <summary>
    /// Options a host passes along when it waits for a connection to become ready.
    /// </summary>
    public class ConnectionOptions
    {
    }
}
