/*
 * Exception for settings failures, with the usual empty, message and message-plus-inner
 * constructors.
 */
using System;

namespace Infrastructure.SettingsManager
{
    public class SettingsException : Exception
    {
        public SettingsException() : base()
        {
        }

        public SettingsException(string msg) : base(msg)
        {
        }

        public SettingsException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
