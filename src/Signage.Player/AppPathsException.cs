namespace Signage.Player;

public sealed class AppPathsException : InvalidOperationException
{
    public AppPathsException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
