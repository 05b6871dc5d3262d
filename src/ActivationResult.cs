/*
 * Holds an activation outcome as a success flag plus a message.
 */
namespace Renremex
{
    public sealed class ActivationResult
    {
        public bool Success {get;set;}
        public string Message {get;set;}
    }
}
