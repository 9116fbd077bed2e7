/*
 * Pairs a typed result with an error flag and a message.
 */
namespace Velverix.MediaSync.WpfClient40.Models
{
    public class OperationResult<T>
    {
        public T Data { get; private set; }

        public bool IsError { get; set; }

        public string Message { get; set; }
    }
}
