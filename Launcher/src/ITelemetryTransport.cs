/*
 * Abstracts delivery of a TelemetryEvent; Send reports success as a bool.
 */
namespace PelbeTec
{
    internal interface ITelemetryTransport
    {
        bool Send(TelemetryEvent value);
    }
}
