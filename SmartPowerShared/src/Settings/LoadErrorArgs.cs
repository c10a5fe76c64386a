/*
 * Event data holding the text of one settings load error.
 */
using System;

namespace SmartPower.Shared.Settings
{
    public class LoadErrorArgs : EventArgs
    {
        public readonly string Message;

        public LoadErrorArgs(string message)
        {
            Message = message;
        }
    }
}
