namespace Clients.General.HttpClient.Models
{
    /// <summary>
    /// How the Body of a <see cref="Request"/> is sent.
    /// </summary>
    public enum ContentType
    {
        NoBody,
        Json
    }
}
