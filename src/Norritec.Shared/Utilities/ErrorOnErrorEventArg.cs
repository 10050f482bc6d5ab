/*
 * Carries an error to event handlers: an id, a message, a subsystem name and the UTC time the
 * argument was created. The constructors that take no id or no subsystem fill in -1 and an empty
 * string.
 */
using System;

namespace Norritec.Shared.Utilities
{
    public class ErrorOnErrorEventArg : EventArgs
    {
        private DateTime _Timestamp;
        public int _ID;
        public string _Message;
        public string _Subsystem;

        public ErrorOnErrorEventArg(int id, string message, string subsystem)
        {
            // The timestamp records when the argument was constructed, in UTC, and only the
            // read-only property exposes it.
            _Timestamp = DateTime.UtcNow;
            _ID        = id;
            _Message   = message;
            _Subsystem = subsystem;
        }

        public ErrorOnErrorEventArg(string message, string subsystem)
        {
            _Timestamp = DateTime.UtcNow;
            // -1 marks an error that was reported without an id.
            _ID = -1;
            _Message = message;
            _Subsystem = subsystem;
        }

        public ErrorOnErrorEventArg(string message)
        {
            _Timestamp = DateTime.UtcNow;
            _ID = -1;
            _Message = message;
            _Subsystem = string.Empty;
        }

        public DateTime Timestamp
        {
            get
            {
                return _Timestamp;
            }
        }

        public int ID
        {
            get
            {
                return _ID;
            }
        }

        public string Message
        {
            get
            {
                return _Message;
            }
        }

        public string Subsystem
        {
            get
            {
                return _Subsystem;
            }
        }
    }
}
