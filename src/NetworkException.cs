/*
 * Declares a sealed, internal InvalidOperationException subtype whose only constructor takes a
 * message.
 */
namespace VelocityPDF;

internal sealed class NetworkException : InvalidOperationException
{
    public NetworkException(string message) : base(message) { }
}
