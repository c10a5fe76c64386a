/*
 * Carries one text message as event data, fixed at construction.
 */
using System;

namespace SmartPower.Service
{
	class DebugEventArgs : EventArgs
    {
        public readonly string Message;

        public DebugEventArgs(string message)
        {
            Message = message;
        }
    }
}
