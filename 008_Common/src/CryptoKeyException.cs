/*
 * Exception that takes only a message string, passed to the base.
 */
using System;

namespace Common
{
    public class CryptoKeyException : Exception
    {
        public CryptoKeyException(string errMessage)
            : base(errMessage)
        {

        }
    }
}
