using System;

namespace ZALRELIN
{
    /// <summary>
    /// An operation a device cannot do in its state; a non-zero error code is the HResult.
    /// </summary>
    public class MobileInvalidOperationException : InvalidOperationException
    {
        public MobileInvalidOperationException(string message, int errorCode)
            : base(message)
        {
            if (errorCode != 0)
            {
                this.HResult = errorCode;
            }
        }
    }
}
