/*
 * Defines the exception hierarchy for module I/O. ModuleGoneException covers a closed connection,
 * socket password problems, timeouts and a changed module. ModuleErrorException covers errors the
 * module reports, ACC NAKs, unsupported commands and protocol mismatches. OrderAbortedException
 * stands apart from both branches. All derive from EasykeyIOException, which can keep a copy of
 * the bytes involved and prints them in ToString.
 */
using System;
using OBRELIA.Util.Logging;

namespace OBRELIA.Easykey.Hybrid
{
    public abstract class EasykeyIOException : ApplicationException
    {
        public EasykeyIOException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public byte[] Buffer { get; private set; }

        /// <summary>
        /// Copies the given slice, so later changes to the caller's array don't show. It returns
        /// the same instance, so it can be chained onto a new exception in a throw.
        /// </summary>
        public EasykeyIOException WithBuffer(byte[] buffer, int offset, int length)
        {
            // A zero or negative length clears the buffer instead of copying; a slice past the
            // array's end makes Array.Copy throw.
            if (length > 0)
            {
                Buffer = new byte[length];
                Array.Copy(buffer, offset, Buffer, 0, length);
            }
            else
            {
                Buffer = null;
            }
            return this;
        }

        public override string ToString()
        {
            // The hex dump is appended only when a buffer is held, so exceptions without one print
            // as usual.
            return base.ToString() + (Buffer != null ? ", Buffer: " + LogHelper.BytesToHexString(Buffer) : "");
        }
    }

    public abstract class ModuleGoneException : EasykeyIOException
    {
        /// <summary>
        /// Catching this type handles every lost-module case together, for example the timeout that
        /// ACC reads log and rethrow.
        /// </summary>
        public ModuleGoneException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class ConnectionClosedException : ModuleGoneException
    {
        public ConnectionClosedException(Exception innerException = null) : base("Underlying connection closed",
            innerException)
        {
        }
    }

    public abstract class SocketPasswordException : ModuleGoneException
    {
        public SocketPasswordException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class SocketPasswordWrongException : SocketPasswordException
    {
        public SocketPasswordWrongException(Exception innerException = null) : base("Socket password not accepted",
            innerException)
        {
        }
    }

    public class SocketPasswordRequiredException : SocketPasswordException
    {
        public SocketPasswordRequiredException(Exception innerException = null) : base(
            "Socket password required but not configured", innerException)
        {
        }
    }

    public class NoSocketPasswortConfiguredException : SocketPasswordException
    {
        public NoSocketPasswortConfiguredException(Exception innerException = null) : base(
            "Socket password configured but not requested", innerException)
        {
        }
    }

    public class ResponseTimeoutException : ModuleGoneException
    {
        public ResponseTimeoutException(Exception innerException = null) : base("Timeout", innerException)
        {
        }
    }

    public class ModuleChangedException : ModuleGoneException
    {
        public ModuleChangedException() : base("Module changed during order execution")
        {
        }

        public ModuleChangedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Unlike ModuleGoneException, this branch means the module answered; AccConnection throws it
    /// with the module's own reply text as the message.
    /// </summary>
    public class ModuleErrorException : EasykeyIOException
    {
        public ModuleErrorException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class CommandNotSupportedException : ModuleErrorException
    {
        public CommandNotSupportedException(Exception innerException) : base("Command not supported", innerException)
        {
        }
    }

    public class SubModuleNotRespondingException : ModuleErrorException
    {
        public SubModuleNotRespondingException(string subModuleName, Exception innerException) : base(
            "Sub module not responding: " + subModuleName, innerException)
        {
        }
    }

    public class AccNAKException : ModuleErrorException
    {
        public AccNAKException() : base("ACC NAK")
        {
        }
    }

    public class EasykeyProtocolException : ModuleErrorException
    {
        /// <summary>
        /// The message is the enum value's name, and ExceptionType keeps the value itself for
        /// callers that branch on it.
        /// </summary>
        public EasykeyProtocolException(EasykeyProtocolExceptionType type)
            : base(type.ToString())
        {
            ExceptionType = type;
        }

        public EasykeyProtocolExceptionType ExceptionType { get; internal set; }
    }

    public class OrderAbortedException : EasykeyIOException
    {
        public OrderAbortedException() : base("Order has been aborted.", null)
        {
        }

        public OrderAbortedException(string reason) : base(reason, null)
        {
        }

        public OrderAbortedException(Exception innerException) : base("Order has been aborted.", innerException)
        {
        }
    }
}
