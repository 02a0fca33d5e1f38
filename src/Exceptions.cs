/*
 * Exception types that callers tell apart by type alone. Most are built with the base constructor
 * and carry its default message. RegEntryMissingIniFileLocationException and
 * RegEntryNotFoundException also keep the key string passed to their constructor in a Key property
 * with a private setter.
 */
using System;
using System.Runtime.Serialization;

namespace weldavik.webupdate.client
{
    [Serializable()]
    public class WeldavikMainIniNotFoundException : Exception
    {
        public WeldavikMainIniNotFoundException()
            : base()
        {
        }
    }

    [Serializable()]
    public class ResourcesNotFoundException : Exception
    {
        public ResourcesNotFoundException()
            : base()
        {
        }
    }

    [Serializable()]
    public class WeldavikVerIniMissingException : Exception
    {
        public WeldavikVerIniMissingException()
            : base()
        {
        }
    }

    [Serializable()]
    public class NullLengthUpdateException : Exception
    {
        public NullLengthUpdateException()
            : base()
        {
        }
    }

    [Serializable()]
    public class InternServerConnectionException : Exception
    {
        public InternServerConnectionException()
            : base()
        {
        }
    }

    [Serializable()]
    public class AppExeNotFoundException : Exception
    {
        public AppExeNotFoundException()
            : base()
        {
        }
    }

    [Serializable()]
    public class InstallAbortedException : Exception
    {
        public InstallAbortedException()
            : base()
        {
        }
    }

    [Serializable()]
    public class ExitApplicationException : Exception
    {
        public ExitApplicationException()
            : base()
        {
        }
    }

    [Serializable]
    public class UpdateServerAbortException : Exception
    {
        public UpdateServerAbortException()
            : base()
        {
        }
    }

    [Serializable]
    public class RegEntryMissingIniFileLocationException : Exception
    {
        public string Key
        {
            get;
            private set;
        }

        /// <summary>
        /// Only Key is set here; the message stays the base default.
        /// </summary>
        public RegEntryMissingIniFileLocationException(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Rejects a null info with ArgumentNullException before handing serialization to the base
        /// class, which writes the standard exception fields.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            base.GetObjectData(info, context);
        }
    }

    [Serializable]
    public class RegEntryNotFoundException : Exception
    {
        public string Key
        {
            get;
            private set;
        }

        public RegEntryNotFoundException(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Same check as in RegEntryMissingIniFileLocationException: a null info throws, and the
        /// rest goes to the base class.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            base.GetObjectData(info, context);
        }
    }
}
