namespace DorraRio.Http
{
    /// <summary>
    /// HTTP status codes, numbered like System.Net.HttpStatusCode so that a cast keeps the code.
    /// </summary>
    public enum DorraRioHttpStatusCode
    {
        OK = 200
    }
}
