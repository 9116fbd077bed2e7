using System;

namespace Velverix.MediaSync.WpfClient40.Code
{
    /// <summary>
    /// An update failure whose Code tells callers how to react, e.g. AUTHORIZATION means log in
    /// again and NOT_ACTIVE stops playback.
    /// </summary>
    internal class UpdateException : Exception
    {
        public UpdateExceptionCode Code { get; }

        public UpdateException(string message, UpdateExceptionCode code)
            : base(message)
        {
            Code = code;
        }
    }
}
