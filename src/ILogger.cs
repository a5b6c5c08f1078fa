/*
 * Declares the one logging contract: each call passes a single text message.
 */
namespace A3Bridge
{
    public interface ILogger
    {
        void Log(string mensaje);
    }
}
